/*
 * Drives a single-channel board through the base command layer. NeedNewLine is off, so commands go
 * out without CRLF and replies end at the closing brace. ReadParameter, run as the connect
 * handshake, reads the firmware version and then probes the protocol version to set _newProtocol.
 * Each read and set method uses _newProtocol to pick between two command sets. Read methods return
 * a BoardError and use fixed preview values in Preview mode; set methods check a range, do nothing
 * when it is outside, and send without reading a reply or returning the send result.
 */
using System;

namespace FenreNor
{
    public class DRV1CH : BoardLibrary
    {
        private const string DllVersion = "1.0.0.0";
        private const string PreviewFirmwareVersion = "1.0.0.0";
        private const string PreviewProtocolVersion = "1.0.0.0";

        /// <summary>
        /// false = Eski protokol: @00RW, @00SW, @00RD, @00SD, @00RM, @00SM, @00RI ...
        /// true  = Yeni protokol: @00RH, @00SH, @00RY, @00SY, @01RM, @01SM, @01RI ...
        ///
        /// ReadParameter ile tespit edilir.
        /// </summary>
        private bool _newProtocol = false;

        public DRV1CH()
        {
            NeedNewLine = false;
        }

        public override BoardError ReadDLLVersion(ref string version)
        {
            version = DllVersion;
            return BoardError.OK;
        }

        public override BoardError ReadFirmwareVersion(ref string version)
        {
            // Örn: @00RV{1.2.0}
            return ReadStringCommand("@00RV", "@00RV{}", PreviewFirmwareVersion, ref version);
        }

        public BoardError ReadProtocolVersion(ref string version)
        {
            // Yeni protokol: @00CV{1.2.0}
            return ReadStringCommand("@00CV", "@00CV{}", PreviewProtocolVersion, ref version);
        }

        public override BoardError ReadParameter()
        {
            string fwResponse = "";
            BoardError firstResult = ReadFirmwareVersion(ref fwResponse);

            // İlk okuma başarısız olursa bir kez daha denenir.
            if (firstResult != BoardError.OK)
            {
                firstResult = ReadFirmwareVersion(ref fwResponse);
                if (firstResult != BoardError.OK)
                    return BoardError.CONNECTION_FAILED;
            }

            // Firmware sürümü alındıktan sonra protokol sürümü sorulur.
            string protocolResponse = "";
            BoardError protocolResult = ReadProtocolVersion(ref protocolResponse);
            _newProtocol = protocolResult == BoardError.OK && !string.Equals(protocolResponse, "ERR", StringComparison.OrdinalIgnoreCase);

            // Protokol sürümü okunamasa bile bağlantı hata sayılmaz.
            return BoardError.OK;
        }

        /* Output */

        public BoardError ReadOutputWidth(ref int width)
        {
            // Under the old set this is @00RW, the same request ReadStrobeWidth sends there; under
            // the new set the two differ as @00RH and @01RW. The preview answer is 100.
            string cmd = _newProtocol ? "@00RH" : "@00RW";
            return ReadIntCommand(cmd, cmd + "{}", 100, ref width);
        }

        public void SetOutputWidth(int width)
        {
            // Widths outside 0..9999 are dropped with no error; 12000, for example, sends nothing.
            if (width < 0 || width > 9999)
                return;

            string cmd = _newProtocol ? "@00SH" : "@00SW";
            SendCommand(cmd + "{" + width + "}");
        }

        public BoardError ReadOutputDelay(ref int delay)
        {
            // Under the old set @00RD is also the request ReadStrobeDelay sends.
            string cmd = _newProtocol ? "@00RY" : "@00RD";
            return ReadIntCommand(cmd, cmd + "{}", 100, ref delay);
        }

        public void SetOutputDelay(int delay)
        {
            if (delay < 0 || delay > 9999)
                return;

            string cmd = _newProtocol ? "@00SY" : "@00SD";
            SendCommand(cmd + "{" + delay + "}");
        }

        public BoardError ReadMode(ref int mode)
        {
            // Mode, intensity and strobe commands move from prefix @00 to @01 under the new set.
            string cmd = _newProtocol ? "@01RM" : "@00RM";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref mode);
        }

        public void SetMode(int mode)
        {
            // Only modes 0 and 1 are sent.
            if (mode < 0 || mode > 1)
                return;

            string cmd = _newProtocol ? "@01SM" : "@00SM";
            SendCommand(cmd + "{" + mode + "}");
        }

        public BoardError ReadConstIntensity(ref int intensity)
        {
            string cmd = _newProtocol ? "@01RI" : "@00RI";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref intensity);
        }

        public void SetConstIntensity(int intensity)
        {
            // The accepted range is 0..4095, the same limit used for max and strobe intensity.
            if (intensity < 0 || intensity > 4095)
                return;

            string cmd = _newProtocol ? "@01SI" : "@00SI";
            SendCommand(cmd + "{" + intensity + "}");
        }

        public BoardError ReadMaxIntensity(ref int intensity)
        {
            string cmd = _newProtocol ? "@01RX" : "@00RX";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref intensity);
        }

        public void SetMaxIntensity(int intensity)
        {
            if (intensity < 0 || intensity > 4095)
                return;

            string cmd = _newProtocol ? "@01SX" : "@00SX";
            SendCommand(cmd + "{" + intensity + "}");
        }

        public BoardError ReadStrobeIntensity(ref int intensity)
        {
            string cmd = _newProtocol ? "@01RS" : "@00RS";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref intensity);
        }

        public void SetStrobeIntensity(int intensity)
        {
            if (intensity < 0 || intensity > 4095)
                return;

            string cmd = _newProtocol ? "@01SS" : "@00SS";
            SendCommand(cmd + "{" + intensity + "}");
        }

        public BoardError ReadStrobeDelay(ref int delay)
        {
            string cmd = _newProtocol ? "@01RD" : "@00RD";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref delay);
        }

        public void SetStrobeDelay(int delay)
        {
            // Under the old set @00SD is also what SetOutputDelay sends.
            if (delay < 0 || delay > 9999)
                return;

            string cmd = _newProtocol ? "@01SD" : "@00SD";
            SendCommand(cmd + "{" + delay + "}");
        }

        public BoardError ReadStrobeWidth(ref int width)
        {
            string cmd = _newProtocol ? "@01RW" : "@00RW";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref width);
        }

        public void SetStrobeWidth(int width)
        {
            if (width < 0 || width > 9999)
                return;

            string cmd = _newProtocol ? "@01SW" : "@00SW";
            SendCommand(cmd + "{" + width + "}");
        }

        public BoardError ReadStrobeOff(ref int value)
        {
            string cmd = _newProtocol ? "@01RF" : "@00RF";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref value);
        }

        public void SetStrobeOff(int value)
        {
            if (value < 0 || value > 9999)
                return;

            string cmd = _newProtocol ? "@01SF" : "@00SF";
            SendCommand(cmd + "{" + value + "}");
        }

        public void StrobeLighting()
        {
            // The same @00ST{} is sent under both command sets, and no reply is read.
            SendCommand("@00ST{}");
        }

        public void Login()
        {
            // A fixed command is sent regardless of protocol; the caller gets no result.
            SendCommand("@00LL{249320}");
        }

        public void SaveEEPROM()
        {
            // The same @00SE{} is sent under both sets; the caller cannot tell whether the write
            // reached the board.
            SendCommand("@00SE{}");
        }

        public BoardError ConnectLens(ref bool success)
        {
            string cmd = _newProtocol ? "@00LI" : "@00CL";
            // Waits 100 ms between request and reply; success is true only when the board answers
            // 1, and in Preview it reports true.
            return ReadBoolCommand(cmd, cmd + "{}", true, ref success, 100);
        }

        public BoardError ReadLensCurrent(ref int current)
        {
            // Under the new set reading and setting share @00LC, with empty braces for a read;
            // under the old set they are @00RA and @00SA.
            string cmd = _newProtocol ? "@00LC" : "@00RA";
            return ReadIntCommand(cmd, cmd + "{}", 100, ref current);
        }

        public void SetLensCurrent(int current)
        {
            // Currents outside 0..1023 are ignored.
            if (current < 0 || current > 1023)
                return;

            string cmd = _newProtocol ? "@00LC" : "@00SA";
            SendCommand(cmd + "{" + current + "}");
        }
    }
}
