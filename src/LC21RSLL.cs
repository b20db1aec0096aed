/*
 * Controls a lighting board through the command helpers of BoardLibrary, using a single fixed
 * command set and no protocol probe. ReadParameter only checks the link, by reading the firmware
 * version with one retry. Master commands use address 00, and per-channel commands go through
 * ChannelCommand or a two-digit address. Setters drop out-of-range values without sending
 * anything.
 */
using System.IO.Ports;
using System.Linq;
using System.Windows.Forms;

namespace FenreNor
{
    public class LC21RSLL : BoardLibrary
    {
        private const string DllVersion = "1.0.0.0";
        private const string PreviewFirmwareVersion = "1.0.0.0";

        public LC21RSLL()
        {
            // Preview is cleared explicitly here, which the LC21 constructor does not do.
            Preview = false;
            NeedNewLine = true;
        }

        public override BoardError ReadDLLVersion(ref string version)
        {
            version = DllVersion;
            return BoardError.OK;
        }

        public override BoardError ReadFirmwareVersion(ref string version)
        {
            return ReadStringCommand("@00RV", "@00RV{}", PreviewFirmwareVersion, ref version, 0);
        }

        public override BoardError ReadParameter()
        {
            string version = "";
            // Two failed firmware reads in a row give CONNECTION_FAILED. No other state is
            // recorded, so OK means only that one of the two reads worked.
            if (ReadFirmwareVersion(ref version) != BoardError.OK)
            {
                if (ReadFirmwareVersion(ref version) != BoardError.OK)
                {
                    return BoardError.CONNECTION_FAILED;
                }
            }

            return BoardError.OK;
        }

        public BoardError ConnectLens(ref bool success)
        {
            // Always sends @00LI{}, the code LC21 uses only under its newer protocol.
            return ReadBoolCommand("@00LI", "@00LI{}", true, ref success, 100);
        }

        public BoardError ReadLensCurrent(ref int current)
        {
            return ReadIntCommand("@00LC", "@00LC{}", 100, ref current, 0);
        }

        public void SetLensCurrent(int current)
        {
            // The accepted range is 0..1023, so 700 sends @00LC{700}.
            if (current < 0 || current > 1023)
            {
                return;
            }

            SendCommand(string.Concat("@00LC{", current.ToString(), "}"));
        }

        public BoardError ReadSystemMode(ref int mode)
        {
            // This is the master-level mode at address 00. The per-channel ReadMode below puts the
            // channel in the address, so channel 5 reads with @05RM{}.
            return ReadIntCommand("@00RM", "@00RM{}", 0, ref mode, 0);
        }

        public void EnableOutput()
        {
            SendCommand("@00MO{}");
        }

        public void DisableOutput()
        {
            SendCommand("@00MF{}");
        }

        public void SetMode(int ch, int mode)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            // Modes 0 to 2 are accepted here, one more than LC21 allows.
            if (mode < 0 || mode > 2)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SM", mode.ToString()));
        }

        public void SetIntensity(int ch, int intensity)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            // Intensity runs from 0 to 1023 here, while ReadIntensity passes 255 as its third
            // argument.
            if (intensity < 0 || intensity > 1023)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SI", intensity.ToString()));
        }

        public void SetStrobeWidth(int ch, int width)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            if (width < 0 || width > 9999)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SW", width.ToString()));
        }

        public void SetStrobeDelay(int ch, int delay)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            if (delay < 0 || delay > 9999)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SD", delay.ToString()));
        }

        public void StrobeLighting(int ch)
        {
            // Unlike LC21, the strobe is checked with IsValidChannel, so any channel that check
            // rejects is dropped.
            if (!IsValidChannel(ch))
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "ST", ""));
        }

        public BoardError ReadMode(int ch, ref int mode)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            string cmd = "@" + ch.ToString("D2") + "RM";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref mode, 0);
        }

        public BoardError ReadIntensity(int ch, ref int intensity)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            string cmd = "@" + ch.ToString("D2") + "RI";
            return ReadIntCommand(cmd, cmd + "{}", 255, ref intensity, 0);
        }

        public BoardError ReadStrobeWidth(int ch, ref int width)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            string cmd = "@" + ch.ToString("D2") + "RW";
            return ReadIntCommand(cmd, cmd + "{}", 10, ref width, 0);
        }

        public BoardError ReadStrobeDelay(int ch, ref int delay)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            string cmd = "@" + ch.ToString("D2") + "RD";
            return ReadIntCommand(cmd, cmd + "{}", 10, ref delay, 0);
        }

        public void SaveEEPROM()
        {
            // Always sends @00SE{}; this class has no per-channel save.
            SendCommand("@00SE{}");
        }
    }
}
