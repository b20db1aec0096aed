/*
 * Sends ASCII command frames to a device over a serial port and reads its replies. Every frame is
 * '@', two channel characters, two command letters and a payload in braces; per-channel commands
 * give the channel as two decimal digits, and settings for the whole unit use "00". Set methods
 * encode each value as fixed-width decimal digits and write the frame; Read methods write a
 * request, collect the reply up to '}' by polling the port, and take digits from fixed positions,
 * returning 999999 when the reply does not fit. ComportConnect opens the port and checks the
 * device with a version request, and writes made while the port is closed are dropped.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;

namespace FenreNor
{
    public class LC20
    {
        /// <summary>
        /// Reconfigured and opened by ComportConnect; closed by ComportDisconnect, including when
        /// the handshake fails.
        /// </summary>
        SerialPort comport = new SerialPort();

        private const byte COM = 0;
        /// <summary>
        /// Only ComportConnect reads and writes this, to skip the handshake when opening the port
        /// threw.
        /// </summary>
        private bool error;

        public byte connection;

        #region send & read
        private void rs232_write(char[] str)
        {
            if (comport.IsOpen)
            {
                // Clearing unread input first keeps leftovers from an earlier exchange out of the
                // next reply.
                comport.DiscardInBuffer();
                comport.Write(str, 0, str.Length);
            }
        }

        /// <summary>
        /// Polls instead of blocking: each pass with no byte waiting sleeps 1 ms and counts one
        /// tick, while each byte read skips both through continue. The 200-tick budget therefore
        /// counts only idle polls, and a steady stream of bytes keeps the loop running until '}'.
        /// When the budget runs out, whatever arrived, possibly nothing, is returned.
        /// </summary>
        private byte[] rs232_read()
        {
            List<byte> list = new List<byte>();

            // Wait max 200 x 1 msec
            int timeout = 200;
            int t = 0;
            while (t < timeout)
            {
                if (comport.BytesToRead > 0)
                {
                    int b = comport.ReadByte();
                    if (b >= 0)
                    {
                        list.Add((byte)b);
                        if (b == '}')
                        {
                            // Bytes after the '}' stay in the input buffer until the next
                            // rs232_write discards them.
                            break;
                        }
                        continue;
                    }
                }
                Thread.Sleep(1);
                t++;
            }
            return list.ToArray();
        }
        #endregion
        #region send & read selector
        /// <summary>
        /// With only a serial transport, both selectors pass straight through to the serial
        /// methods.
        /// </summary>
        private void send_cmd(char[] str)
        {
            rs232_write(str);
        }

        private byte[] read_cmd()
        {
            return rs232_read();
        }
        #endregion
        #region Connect & Disconnect
        /// <summary>
        /// Opens COM followed by portnum at 115200 baud, 8 data bits, no parity and one stop bit.
        /// No read timeout is set, because rs232_read polls BytesToRead instead of blocking.
        /// Returns 0 when ReadFWVersion gets a valid reply; returns 1 when opening throws or the
        /// version reply is "ERR", closing the port in the latter case.
        /// </summary>
        public byte ComportConnect(int portnum)
        {
            error = false;

            try
            {
                if (comport.IsOpen)
                    comport.Close();
                comport.BaudRate = 115200;
                comport.DataBits = 8;
                comport.StopBits = StopBits.One;
                comport.Parity = Parity.None;
                comport.PortName = "COM" + portnum.ToString();
                comport.Open();
            }
            catch (UnauthorizedAccessException)
            { error = true; }
            catch (System.IO.IOException)
            { error = true; }
            catch (System.ArgumentException)
            { error = true; }

            if (!error)
            {
                if (ReadFWVersion() == "ERR")
                {
                    ComportDisconnect();
                    return 1;
                }

                return 0;
            }
            else
                return 1;
        }

        public void ComportDisconnect()
        {
            comport.Close();
        }
        #endregion

        /// <summary>
        /// Unit-wide setting sent with channel "00"; mode becomes one digit by adding 48, so 0 to 9
        /// fit.
        /// </summary>
        public void SetMode(int mode)
        {
            char[] cmd = { '@', '0', '0', 'S', 'M', '{', Convert.ToChar(mode + 48), '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// ToString("D2") pads the channel to two digits, so channel 3 is sent as '0','3'. value
        /// goes out as two digits, tens then ones.
        /// </summary>
        public void SetMultiplier(int ch, int value)
        {
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'S','R','{',
                            Convert.ToChar((value/10)+48),
                            Convert.ToChar((value%10)+48),
                            '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Three digits, hundreds down: 75 gives '0','7','5'; values 0 to 999 fit.
        /// </summary>
        public void SetConstIntensity(int ch, int value)
        {
            String s = ch.ToString("D2");
            char[] cmd = { '@', s[0], s[1],'S','I','{',
                            Convert.ToChar((value / 100) + 48),
                            Convert.ToChar(((value%100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),
                            '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Same three-digit layout as SetConstIntensity with the letters "SS".
        /// </summary>
        public void SetStrobeIntensity(int ch, int value)
        {
            String s = ch.ToString("D2");
            char[] cmd = { '@', s[0], s[1],'S','S','{',
                            Convert.ToChar((value / 100) + 48),
                            Convert.ToChar(((value%100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),
                            '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Five digits from ten-thousands down: 12345 gives '1','2','3','4','5'; values 0 to 99999
        /// fit. value % 10000 / 1000 is evaluated left to right and picks the thousands digit.
        /// </summary>
        public void SetStrobeWidth(int ch, int value)
        {
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'S','W','{',
                            Convert.ToChar((value / 10000) + 48),
                            Convert.ToChar((value % 10000 / 1000) + 48),
                            Convert.ToChar(((value % 1000) / 100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Same five-digit layout as SetStrobeWidth with the letters "SD".
        /// </summary>
        public void SetStrobeDelay(int ch, int value)
        {
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'S','D','{',
                            Convert.ToChar((value / 10000) + 48),
                            Convert.ToChar((value % 10000 / 1000) + 48),
                            Convert.ToChar(((value % 1000)/100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Unit-wide five-digit value under channel "00"; 250 is sent as '0','0','2','5','0'.
        /// </summary>
        public void SetOutputDelay(int value)
        {
            char[] cmd = { '@',
                            '0','0','S','Y','{',
                            Convert.ToChar((value / 10000) + 48),
                            Convert.ToChar((value % 10000 / 1000) + 48),
                            Convert.ToChar(((value % 1000) / 100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Unit-wide five-digit value with the letters "SH".
        /// </summary>
        public void SetOutputWidth(int value)
        {
            char[] cmd = { '@',
                            '0','0',
                            'S','H','{',
                            Convert.ToChar((value / 10000) + 48),
                            Convert.ToChar((value % 10000 / 1000) + 48),
                            Convert.ToChar(((value % 1000) / 100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Unit-wide trigger with an empty payload.
        /// </summary>
        public void Strobe()
        {
            char[] cmd = { '@', '0', '0', 'S', 'T', '{', '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Two digits, tens then ones; values 0 to 99 fit.
        /// </summary>
        public void SetNoOfFrame(int value)
        {
            char[] cmd = { '@',
                            '0','0',
                            'S','F','{',
                            Convert.ToChar((value / 10) + 48),
                            Convert.ToChar((value % 10) + 48),
                            '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Unit-wide five-digit value with the letters "SE".
        /// </summary>
        public void SetFrameWidth(int value)
        {
            char[] cmd = { '@',
                            '0','0',
                            'S','E','{',
                            Convert.ToChar((value / 10000) + 48),
                            Convert.ToChar((value % 10000/1000) + 48),
                            Convert.ToChar(((value % 1000) / 100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Formats with padding instead of arithmetic: ch 4 becomes "04" and value 42 becomes
        /// "00042". Padding guarantees at least two and five characters, so indexing the strings
        /// does not go out of range.
        /// </summary>
        public void SetFrame(int ch, int value)
        {
            String s = ch.ToString("D2");
            String s2 = value.ToString("D5");
            char[] cmd = { '@', s[0], s[1], 'S', 'A', '{',
                           s2[0],s2[1],s2[2],s2[3],s2[4],'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Unit-wide command with an empty payload.
        /// </summary>
        public void SaveEEPROM()
        {
            char[] cmd = { '@', '0', '0', 'E', 'E', '{', '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// One digit at index 6 and '}' at 7; a mismatch, a short reply or any exception gives
        /// 999999.
        /// </summary>
        public int ReadMode()
        {
            byte[] hexstr;
            char[] cmd = { '@', '0', '0', 'R', 'M', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[7] == '}')
                {
                    return (hexstr[6] - 48);
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Two digits at indices 6 and 7 with '}' at 8: "{07}" gives 0*10 + 7 = 7.
        /// </summary>
        public int ReadMultiplier(int ch)
        {
            byte[] hexstr;
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'R','R','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[8] == '}')
                {
                    return ((hexstr[6] - 48) * 10) + (hexstr[7] - 48);
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Three digits at indices 6 to 8 with '}' at 9: "{120}" gives 120.
        /// </summary>
        public int ReadConstIntensity(int ch)
        {
            byte[] hexstr;
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'R','I','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[9] == '}')
                {
                    return ((hexstr[6] - 48) * 100) + ((hexstr[7] - 48) * 10) + (hexstr[8] - 48);
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Same three-digit parse as ReadConstIntensity for the letters "RS".
        /// </summary>
        public int ReadStrobeIntensity(int ch)
        {
            byte[] hexstr;
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'R','S','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[9] == '}')
                {
                    return ((hexstr[6] - 48) * 100) + ((hexstr[7] - 48) * 10) + (hexstr[8] - 48);
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Five digits at indices 6 to 10 with '}' at 11: "{01500}" gives 0 + 1000 + 500 + 0 + 0 =
        /// 1500. Five digits reach at most 99999, so 999999 cannot be a real reading.
        /// </summary>
        public int ReadStrobeWidth(int ch)
        {
            byte[] hexstr;
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'R','W','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[11] == '}')
                {
                    return (((hexstr[6] - 48) * 10000) + ((hexstr[7] - 48) * 1000)
                        + ((hexstr[8] - 48) * 100) + ((hexstr[9] - 48) * 10) + (hexstr[10] - 48));
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Same five-digit parse as ReadStrobeWidth for the letters "RD".
        /// </summary>
        public int ReadStrobeDelay(int ch)
        {
            byte[] hexstr;
            String s = ch.ToString("D2");
            char[] cmd = { '@',
                            s[0],
                            s[1],
                            'R','D','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[11] == '}')
                {
                    return (((hexstr[6] - 48) * 10000) + ((hexstr[7] - 48) * 1000)
                        + ((hexstr[8] - 48) * 100) + ((hexstr[9] - 48) * 10) + (hexstr[10] - 48));
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Unit-wide read of a five-digit value with '}' at 11.
        /// </summary>
        public int ReadOutputDelay()
        {
            byte[] hexstr;
            char[] cmd = { '@', '0', '0', 'R', 'Y', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[11] == '}')
                {
                    return (((hexstr[6] - 48) * 10000) + ((hexstr[7] - 48) * 1000)
                        + ((hexstr[8] - 48) * 100) + ((hexstr[9] - 48) * 10) + (hexstr[10] - 48));
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Unit-wide read of a five-digit value with the letters "RH".
        /// </summary>
        public int ReadOutputWidth()
        {
            byte[] hexstr;
            char[] cmd = { '@', '0', '0', 'R', 'H', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[11] == '}')
                {
                    return (((hexstr[6] - 48) * 10000) + ((hexstr[7] - 48) * 1000)
                        + ((hexstr[8] - 48) * 100) + ((hexstr[9] - 48) * 10) + (hexstr[10] - 48));
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Two digits at indices 6 and 7 with '}' at 8; 999999 on failure.
        /// </summary>
        public int ReadNoOfFrame()
        {
            byte[] hexstr;
            char[] cmd = { '@', '0', '0', 'R', 'F', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[8] == '}')
                {
                    return ((hexstr[6] - 48) * 10) + (hexstr[7] - 48);
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Unit-wide five-digit read with the letters "RE".
        /// </summary>
        public int ReadFrameWidth()
        {
            byte[] hexstr;
            char[] cmd = { '@', '0', '0', 'R', 'E', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[11] == '}')
                {
                    return (((hexstr[6] - 48) * 10000) + ((hexstr[7] - 48) * 1000)
                        + ((hexstr[8] - 48) * 100) + ((hexstr[9] - 48) * 10) + (hexstr[10] - 48));
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        /// <summary>
        /// Per-channel five-digit read with the letters "RA", the counterpart of SetFrame.
        /// </summary>
        public int ReadFrame(int ch)
        {
            byte[] hexstr;
            String s = ch.ToString("D2");
            char[] cmd = { '@', s[0], s[1], 'R', 'A', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[11] == '}')
                {
                    return (((hexstr[6] - 48) * 10000) + ((hexstr[7] - 48) * 1000)
                        + ((hexstr[8] - 48) * 100) + ((hexstr[9] - 48) * 10) + (hexstr[10] - 48));
                }
                return 999999;
            }
            catch (Exception)
            {
                return 999999;
            }
        }

        public string ReadFWVersion()
        {
            byte[] hexstr;
            char[] cmd = { '@', '0', '0', 'R', 'V', '{', '}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[10] == '}')
                {
                    return Convert.ToChar(hexstr[6]).ToString() + "." +
                        Convert.ToChar(hexstr[7]).ToString() + "." +
                        Convert.ToChar(hexstr[8]).ToString() + "." +
                        Convert.ToChar(hexstr[9]).ToString();
                }
                return "ERR";
            }
            catch (Exception)
            {
                return "ERR";
            }
        }
    }
}
