/*
 * Drives a lighting controller by handing text commands, such as @00RW{}, to the read and send
 * helpers of BoardLibrary. ReadParameter must run first. It confirms the link by reading the
 * firmware version, retrying once, then probes the protocol version and stores the outcome in
 * _newProtocol. Many methods choose their command code from that flag, so until ReadParameter has
 * run they use the older codes. Master-level commands carry address 00, while per-channel reads
 * put the channel in the address as two digits. Setters check their ranges and send nothing for a
 * value outside them.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace FenreNor
{
    public class LC21 : BoardLibrary
    {
        /// <summary>
        /// Returned by ReadDLLVersion as it stands, with no exchange with the board.
        /// </summary>
        private const string DllVersion = "1.0.0.0";
        /// <summary>
        /// The Preview constants are passed as the third argument of the shared read helpers. The
        /// slave version is used by the per-channel firmware read, and the motorized-lens ones by
        /// the lens value, limit and status reads.
        /// </summary>
        private const string PreviewFirmwareVersion = "1.0.0.0";
        private const string PreviewProtocolVersion = "1.0.0.0";
        private const string PreviewSlaveFirmwareVersion = "1.8.0.1";
        private const int PreviewMotorizedLensValue = 1000;
        private const int PreviewMotorizedLensMinValue = 0;
        private const int PreviewMotorizedLensMaxValue = 1000;
        /// <summary>
        /// Counterpart for the hex reads, whose result is a ushort rather than an int.
        /// </summary>
        private const ushort PreviewMotorizedLensHexValue = 0;

        private bool _newProtocol;

        /// <summary>
        /// Sets only NeedNewLine and leaves Preview as BoardLibrary sets it, unlike LC21RSLL, whose
        /// constructor clears it.
        /// </summary>
        public LC21()
        {
            NeedNewLine = true;
        }

        public override BoardError ReadDLLVersion(ref string version)
        {
            version = DllVersion;
            return BoardError.OK;
        }

        public override BoardError ReadFirmwareVersion(ref string version)
        {
            // As with every read here, the helper gets both the bare code and the full command
            // with its brace-wrapped argument, which is empty here.
            return ReadStringCommand("@00RV", "@00RV{}", PreviewFirmwareVersion, ref version, 0);
        }

        public BoardError ReadProtocolVersion(ref string version)
        {
            return ReadStringCommand("@00CV", "@00CV{}", PreviewProtocolVersion, ref version, 0);
        }

        public override BoardError ReadParameter()
        {
            string version = "";
            BoardError error = ReadFirmwareVersion(ref version);
            // A failed first read is retried once. Only two failures in a row make ReadParameter
            // report CONNECTION_FAILED, and in that case _newProtocol keeps whatever value it had
            // before.
            if (error != BoardError.OK)
            {
                error = ReadFirmwareVersion(ref version);
                if (error != BoardError.OK)
                {
                    return BoardError.CONNECTION_FAILED;
                }
            }

            // Reset so that the value tested below comes from the protocol read and not from the
            // firmware reply.
            version = "";
            error = ReadProtocolVersion(ref version);
            // A failed protocol read, or an ERR reply in any letter case, leaves the older
            // protocol selected. Neither makes ReadParameter fail, so OK only says that a firmware
            // read succeeded.
            _newProtocol = error == BoardError.OK && !string.Equals(version, "ERR", StringComparison.OrdinalIgnoreCase);

            return BoardError.OK;
        }

        public BoardError ReadOutputWidth(ref int width)
        {
            // The new protocol reads the width with @00RH and the old one with @00RW.
            // SetOutputWidth pairs SH with SW on the same flag, so reads and writes always use the
            // same code family.
            string cmd = _newProtocol ? "@00RH" : "@00RW";
            return ReadIntCommand(cmd, cmd + "{}", 100, ref width, 0);
        }

        public void SetOutputWidth(int width)
        {
            // Values outside 0..9999, the four-digit limit most setters here share, are dropped
            // without a command or an error. The void return gives the caller no sign that nothing
            // was sent.
            if (width < 0 || width > 9999)
            {
                return;
            }

            string cmd = _newProtocol ? "@00SH" : "@00SW";
            // A width of 250 sends @00SH{250} under the new protocol and @00SW{250} under the old
            // one.
            SendCommand(string.Concat(cmd, "{", width.ToString(), "}"));
        }

        public BoardError ReadOutputDelay(ref int delay)
        {
            // The output delay uses RY under the new protocol and RD under the old one, with SY
            // and SD as the matching setters below.
            string cmd = _newProtocol ? "@00RY" : "@00RD";
            return ReadIntCommand(cmd, cmd + "{}", 100, ref delay, 0);
        }

        public void SetOutputDelay(int delay)
        {
            if (delay < 0 || delay > 9999)
            {
                return;
            }

            string cmd = _newProtocol ? "@00SY" : "@00SD";
            SendCommand(string.Concat(cmd, "{", delay.ToString(), "}"));
        }

        public void EnableOutput()
        {
            SendCommand("@00MO{}");
        }

        public void DisableOutput()
        {
            SendCommand("@00MF{}");
        }

        public BoardError ReadFrameCount(ref int count)
        {
            // The frame count has a single code under both protocols.
            return ReadIntCommand("@00RF", "@00RF{}", 5, ref count, 0);
        }

        public void SetFrameCount(int count)
        {
            if (count < 0 || count > 9999)
            {
                return;
            }

            SendCommand(string.Concat("@00SF{", count.ToString(), "}"));
        }

        public BoardError ReadFrameDelay(ref int delay)
        {
            return ReadIntCommand("@00RO", "@00RO{}", 100, ref delay, 0);
        }

        public void SetFrameDelay(int delay)
        {
            if (delay < 0 || delay > 9999)
            {
                return;
            }

            SendCommand(string.Concat("@00SO{", delay.ToString(), "}"));
        }

        public BoardError ReadFrameWidth(int frame, ref int value)
        {
            // The frame index goes inside the braces, so frame 3 is read with @00RZ{3}.
            return ReadIntCommand("@00RZ", string.Concat("@00RZ{", frame.ToString(), "}"), 100, ref value, 0);
        }

        public void SetFrameWidth(int ch, int width)
        {
            if (width < 0 || width > 9999)
            {
                return;
            }

            // Channel and width are joined with no separator, so channel 2 with width 150 sends
            // @00SZ{2150}.
            SendCommand(string.Concat("@00SZ{", ch.ToString(), width.ToString(), "}"));
        }

        public BoardError ReadSequenceCount(ref int count)
        {
            return ReadIntCommand("@00RC", "@00RC{}", 0, ref count, 0);
        }

        public void ResetSequenceCount()
        {
            // Resetting is done by sending the set code SC with an empty argument.
            SendCommand("@00SC{}");
        }

        public BoardError ReadSequenceResetTimer(ref int count)
        {
            return ReadIntCommand("@00RR", "@00RR{}", 10, ref count, 0);
        }

        public void SetSequenceResetTimer(int timer)
        {
            if (timer < 0 || timer > 9999)
            {
                return;
            }

            SendCommand(string.Concat("@00SR{", timer.ToString(), "}"));
        }

        public BoardError ReadMaxBoards(ref int boards)
        {
            return ReadIntCommand("@00RB", "@00RB{}", 1, ref boards, 0);
        }

        public BoardError ReadMaxChannelsPerBoard(ref int channels)
        {
            return ReadIntCommand("@00RN", "@00RN{}", 26, ref channels, 0);
        }

        public BoardError ReadSettings(ref int value)
        {
            return ReadIntCommand("@00RS", "@00RS{}", 0, ref value, 0);
        }

        public void SetSettings(int value)
        {
            // There is no range check, so any int, including a negative one, is sent in decimal.
            SendCommand(string.Concat("@00SS{", value.ToString(), "}"));
        }

        public BoardError ReadErrorFlags(ref int flags)
        {
            // Error flags are read with @00EF under the new protocol and @00RY under the old one.
            // ResetError pairs @00CF with @00SY the same way.
            string cmd = _newProtocol ? "@00EF" : "@00RY";
            return ReadIntCommand(cmd, cmd + "{}", 0, ref flags, 0);
        }

        public void ResetError()
        {
            string cmd = _newProtocol ? "@00CF" : "@00SY";
            SendCommand(cmd + "{}");
        }

        public void ClearStrobe()
        {
            SendCommand("@00CS{}");
        }

        public void TurnAllOn()
        {
            SendCommand("@00TO{}");
        }

        public void TurnAllOff()
        {
            SendCommand("@00TF{}");
        }

        public BoardError ReadSlaveFirmwareVersion(int ch, ref string version)
        {
            // For a channel that IsValidChannel rejects, the per-channel reads send nothing and
            // return FAILED_TO_WRITE, whereas the per-channel setters simply return.
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            // D2 pads the channel to at least two digits, so channel 5 reads its slave firmware
            // with @05RV{} and channel 123 would use @123RV{}.
            string cmd = "@" + ch.ToString("D2") + "RV";
            return ReadStringCommand(cmd, cmd + "{}", PreviewSlaveFirmwareVersion, ref version, 0);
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

        public void SetMode(int ch, int mode)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            // Only modes 0 and 1 are accepted here, whereas LC21RSLL accepts 0 to 2.
            if (mode < 0 || mode > 1)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SM", mode.ToString()));
        }

        public BoardError ReadMultiplier(int ch, ref int multiplier)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            // The multiplier code is RR under the new protocol and RU under the old one. Channel 4
            // under the new protocol reads with @04RR{}.
            string code = _newProtocol ? "RR" : "RU";
            string cmd = "@" + ch.ToString("D2") + code;
            return ReadIntCommand(cmd, cmd + "{}", 1, ref multiplier, 0);
        }

        public void SetMultiplier(int ch, int multiplier)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            // The accepted range is 1 to 10, so a multiplier of 0 is dropped as well.
            if (multiplier < 1 || multiplier > 10)
            {
                return;
            }

            string code = _newProtocol ? "SR" : "SU";
            SendCommand(ChannelCommand(ch, code, multiplier.ToString()));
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

        public void SetIntensity(int ch, int intensity)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            // Intensity is limited to one byte, 0 to 255, matching the 255 that ReadIntensity
            // passes as its third argument.
            if (intensity < 0 || intensity > 255)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SI", intensity.ToString()));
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

        public BoardError ReadStrobeDelay(int ch, ref int delay)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            string cmd = "@" + ch.ToString("D2") + "RD";
            return ReadIntCommand(cmd, cmd + "{}", 10, ref delay, 0);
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

        public BoardError ReadSequence(int ch, ref int sequence)
        {
            if (!IsValidChannel(ch))
            {
                return BoardError.FAILED_TO_WRITE;
            }

            string cmd = "@" + ch.ToString("D2") + "RA";
            // The third argument follows the channel's last decimal digit: channel 12 passes 2 and
            // channel 7 passes 7.
            return ReadIntCommand(cmd, cmd + "{}", ch % 10, ref sequence, 0);
        }

        public void SetSequence(int ch, int sequence)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            if (sequence < 0 || sequence > 9999)
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "SA", sequence.ToString()));
        }

        public void StrobeLighting(int ch)
        {
            // This is the only method here checked with IsValidChannelOrMaster instead of
            // IsValidChannel. The ST code is sent with an empty argument.
            if (!IsValidChannelOrMaster(ch))
            {
                return;
            }

            SendCommand(ChannelCommand(ch, "ST", ""));
        }

        public void SaveMasterEEPROM()
        {
            // The save code is EE under the new protocol and SE under the old one, giving @00EE{}
            // or @00SE{} for the master.
            string cmd = _newProtocol ? "EE" : "SE";
            SendCommand("@00" + cmd + "{}");
        }

        public void SaveSlaveEEPROM(int ch)
        {
            if (!IsValidChannel(ch))
            {
                return;
            }

            string cmd = _newProtocol ? "EE" : "SE";
            // Uses the same save code as the master, addressed to the channel through
            // ChannelCommand.
            SendCommand(ChannelCommand(ch, cmd, ""));
        }

        public BoardError ConnectLens(ref bool success)
        {
            string cmd = _newProtocol ? "@00LI" : "@00CL";
            // Connecting the lens sends @00LI{} under the new protocol and @00CL{} under the old
            // one. ReadBoolCommand gets true as its third argument and 100 as its last.
            return ReadBoolCommand(cmd, cmd + "{}", true, ref success, 100);
        }

        public BoardError ReadLensCurrent(ref int current)
        {
            // Under the new protocol, reading and setting both use LC and differ only in the
            // argument. The old protocol reads with RA and sets with SA.
            string cmd = _newProtocol ? "@00LC" : "@00RA";
            return ReadIntCommand(cmd, cmd + "{}", 100, ref current, 0);
        }

        public void SetLensCurrent(int current)
        {
            // The current is limited to 0..1023, so 512 sends @00LC{512} under the new protocol
            // and @00SA{512} under the old one.
            if (current < 0 || current > 1023)
            {
                return;
            }

            string cmd = _newProtocol ? "@00LC" : "@00SA";
            SendCommand(string.Concat(cmd, "{", current.ToString(), "}"));
        }

        public BoardError ReadPWMIntensity(ref int intensity)
        {
            // This is a master-level read at address 00, distinct from the per-channel RI reads
            // such as @03RI{}.
            return ReadIntCommand("@00RI", "@00RI{}", 50, ref intensity, 0);
        }

        public void SetPWMIntensity(int intensity)
        {
            if (intensity < 0 || intensity > 255)
            {
                return;
            }

            SendCommand(string.Concat("@00SI{", intensity.ToString(), "}"));
        }

        private BoardError ReadMotorizedLimit(string cmd, int index, int previewValue, ref int value)
        {
            // The index in braces selects the quantity, as the wrappers below pass it: 0
            // temperature, 1 zoom, 2 focus, 3 iris, 4 optical. For example, the maximum focus is
            // read with @00MX{2}.
            return ReadIntCommand(cmd, cmd + "{" + index.ToString() + "}", previewValue, ref value, 0);
        }

        public BoardError ConnectMotorizedLens(ref bool success)
        {
            // Step one asks the board to connect the lens. An error is returned as it came, and a
            // false answer becomes CONNECTION_FAILED; both leave success false.
            BoardError error = ReadBoolCommand("@00MI", "@00MI{}", true, ref success, 1000);
            if (error != BoardError.OK)
            {
                success = false;
                return error;
            }

            if (!success)
            {
                return BoardError.CONNECTION_FAILED;
            }

            ushort status = 0;
            // Step two polls the @00MA status until it reads 0. The 15-second limit is measured
            // from before the first poll, so command time counts toward it, and at most about 150
            // polls of 100 ms happen. The whole loop blocks the calling thread.
            DateTime start = DateTime.Now;
            while (true)
            {
                error = ReadMotorizedLensStatus2(ref status);
                if (error != BoardError.OK)
                {
                    success = false;
                    return error;
                }

                // Only a status of exactly 0 counts as ready; any nonzero bit pattern keeps the
                // loop polling.
                if (status == 0)
                {
                    success = true;
                    return BoardError.OK;
                }

                if ((DateTime.Now - start).TotalSeconds >= 15)
                {
                    success = false;
                    return BoardError.CONNECTION_FAILED;
                }

                Thread.Sleep(100);
            }
        }

        private BoardError ReadMotorizedLensValue(string cmd, ref int value)
        {
            // Sends the code with empty braces, for example @00MZ{} for the zoom.
            return ReadIntCommand(cmd, cmd + "{}", PreviewMotorizedLensValue, ref value, 0);
        }

        private BoardError SetMotorizedLensValue(string cmd, int value)
        {
            // Unlike the void setters above, this has no range check and returns the BoardError
            // from SendCommand. A zoom of 500 sends @00MZ{500}.
            return SendCommand(cmd + "{" + value.ToString() + "}");
        }

        public BoardError ReadMotorizedLensTemp(ref int temp)
        {
            return ReadMotorizedLensValue("@00MT", ref temp);
        }

        public BoardError ReadMotorizedLensZoom(ref int zoom)
        {
            return ReadMotorizedLensValue("@00MZ", ref zoom);
        }

        public BoardError SetMotorizedLensZoom(int zoom)
        {
            return SetMotorizedLensValue("@00MZ", zoom);
        }

        public BoardError ReadMotorizedLensFocus(ref int focus)
        {
            return ReadMotorizedLensValue("@00MF", ref focus);
        }

        public BoardError SetMotorizedLensFocus(int focus)
        {
            return SetMotorizedLensValue("@00MF", focus);
        }

        public BoardError ReadMotorizedLensIris(ref int iris)
        {
            return ReadMotorizedLensValue("@00MR", ref iris);
        }

        public BoardError SetMotorizedLensIris(int iris)
        {
            return SetMotorizedLensValue("@00MR", iris);
        }

        public BoardError ReadMotorizedLensOptical(ref int optical)
        {
            return ReadMotorizedLensValue("@00MO", ref optical);
        }

        public BoardError SetMotorizedLensOptical(int optical)
        {
            return SetMotorizedLensValue("@00MO", optical);
        }

        public BoardError ReadMotorizedLensCapability(ref ushort capability)
        {
            // The capability and both status reads are hex reads. ConnectMotorizedLens waits on
            // the @00MA status, not on @00MS.
            return ReadHexCommand("@00MC", "@00MC{}", PreviewMotorizedLensHexValue, ref capability);
        }

        public BoardError ReadMotorizedLensStatus(ref ushort status)
        {
            return ReadHexCommand("@00MS", "@00MS{}", PreviewMotorizedLensHexValue, ref status);
        }

        public BoardError ReadMotorizedLensStatus2(ref ushort status)
        {
            return ReadHexCommand("@00MA", "@00MA{}", PreviewMotorizedLensHexValue, ref status);
        }

        public BoardError ReadMotorizedLensMaxTemp(ref int temp)
        {
            return ReadMotorizedLimit("@00MX", 0, PreviewMotorizedLensMaxValue, ref temp);
        }

        public BoardError ReadMotorizedLensMaxZoom(ref int zoom)
        {
            return ReadMotorizedLimit("@00MX", 1, PreviewMotorizedLensMaxValue, ref zoom);
        }

        public BoardError ReadMotorizedLensMaxFocus(ref int focus)
        {
            return ReadMotorizedLimit("@00MX", 2, PreviewMotorizedLensMaxValue, ref focus);
        }

        public BoardError ReadMotorizedLensMaxIris(ref int iris)
        {
            return ReadMotorizedLimit("@00MX", 3, PreviewMotorizedLensMaxValue, ref iris);
        }

        public BoardError ReadMotorizedLensMaxOptical(ref int optical)
        {
            return ReadMotorizedLimit("@00MX", 4, PreviewMotorizedLensMaxValue, ref optical);
        }

        public BoardError ReadMotorizedLensMinTemp(ref int temp)
        {
            // The minimum limits mirror the maximum ones, using @00MN with the same indices, so
            // the minimum iris is read with @00MN{3}.
            return ReadMotorizedLimit("@00MN", 0, PreviewMotorizedLensMinValue, ref temp);
        }

        public BoardError ReadMotorizedLensMinZoom(ref int zoom)
        {
            return ReadMotorizedLimit("@00MN", 1, PreviewMotorizedLensMinValue, ref zoom);
        }

        public BoardError ReadMotorizedLensMinFocus(ref int focus)
        {
            return ReadMotorizedLimit("@00MN", 2, PreviewMotorizedLensMinValue, ref focus);
        }

        public BoardError ReadMotorizedLensMinIris(ref int iris)
        {
            return ReadMotorizedLimit("@00MN", 3, PreviewMotorizedLensMinValue, ref iris);
        }

        public BoardError ReadMotorizedLensMinOptical(ref int optical)
        {
            return ReadMotorizedLimit("@00MN", 4, PreviewMotorizedLensMinValue, ref optical);
        }
    }
}
