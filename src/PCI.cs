/*
 * Talks to a controller over a single serial port held in comport. Each command method builds a
 * short ASCII frame of '@', an address and a code, then a brace-wrapped argument. It writes the
 * frame and stores the reply it reads back in returnmsg, which the caller fetches with
 * GetReturnMsg before the next command overwrites it. While the port is closed, writes and reads
 * do nothing, so a command sent before a successful ComportConnect leaves an empty reply. The file
 * also declares the BoardError codes that LC21 and LC21RSLL return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;
using System.Threading;

namespace FenreNor
{
    public enum CommandLogType
    {
        TX = 0,
        RX,
        CLEAR,
    }

    public enum OperationMode
    {
        POWER_OFF = 0,
        CONSTANT,
        TESTING,
        STROBE,
        INVALID
    }
    /// <summary>
    /// The numbering follows declaration order from OK = 0. Inserting a member shifts the numbers
    /// of every member after it.
    /// </summary>
    public enum BoardError
    {
        OK = 0,
        CONNECTION_FAILED,
        COMPORT_NOT_OPEN,
        FAILED_TO_WRITE,
        FAILED_TO_READ,
        FAILED_TO_INIT,
        LENGTH_OUT_OF_RANGE,
        OUT_OF_RANGE,
        INVALID_BOARD_ADDRESS,
        INVALID_SPEED,
        INVALID_ACCL_SPEED,
        INVALID_POSITION,
    }

    public class PCI
    {
        const byte COM = 0x0;
        const byte USB = 0x1;

        /// <summary>
        /// Every method here writes and reads through this one port, and each connect closes it
        /// before reopening it.
        /// </summary>
        SerialPort comport = new SerialPort();

        /// <summary>
        /// Works like ComportConnect but with caller-chosen settings. The stop bits and parity are
        /// cast straight to the enums, and an unsupported value raises an ArgumentException
        /// subtype, which is caught and reported as 1.
        /// </summary>
        private byte rs232_connect(int baudrate, byte databits, byte stopbits, byte parity, byte portnum)
        {
            error = false;

            try
            {
                if (comport.IsOpen) comport.Close();

                comport.BaudRate = baudrate;
                comport.DataBits = databits;
                comport.StopBits = (StopBits)stopbits;
                comport.Parity = (Parity)parity;
                comport.PortName = "COM" + portnum.ToString();

                comport.Open();
            }
            catch (UnauthorizedAccessException)
            {
                error = true;
            }
            catch (System.IO.IOException)
            {
                error = true;
            }
            catch (ArgumentException)
            {
                error = true;
            }

            // Returns 1 after a caught failure and 0 once the port is open. Exception types other
            // than the three caught here propagate to the caller.
            return (byte)(error == true ? 1 : 0);
        }

        private void rs232_disconnect()
        {
            comport.Close();
        }

        private void rs232_write(char[] str)
        {
            // Silently skipped when the port is closed.
            if (comport.IsOpen == false) return;
            comport.Write(str, 0, str.Length);
        }

        byte[] rec_data = new byte[11];

        // reads the reply to the command just sent
        private char[] rs232_read()
        {
            // Waits up to about 200 ms for the reply's closing '}', as LC20 does, so returnmsg
            // holds this command's whole reply. Whatever arrived is returned if none comes, and
            // nothing if the port is not open.
            List<char> list = new List<char>();
            if (comport.IsOpen == false) return list.ToArray();
            // t counts only the idle 1 ms waits, so time spent reading bytes does not count toward
            // the 200 limit. The closing '}' is kept in the result.
            int t = 0;
            while (t < 200)
            {
                if (comport.BytesToRead > 0)
                {
                    char c = (char)comport.ReadChar();
                    list.Add(c);
                    if (c == '}')
                    {
                        break;
                    }
                    continue;
                }
                Thread.Sleep(1);
                t++;
            }
            return list.ToArray();
        }

        /// <summary>
        /// Shared by both connect methods and set to false at the start of each attempt.
        /// </summary>
        bool error;
        public byte ComportConnect(int portnum)
        {
            error = false;

            try
            {
                if (comport.IsOpen) comport.Close();

                comport.BaudRate = 115200;
                comport.DataBits = 8;
                comport.StopBits = StopBits.One;
                comport.Parity = Parity.None;
                // Port number 3 opens COM3.
                comport.PortName = "COM" + portnum.ToString();

                comport.Open();
            }
            catch (UnauthorizedAccessException)
            {
                error = true;
            }
            catch (System.IO.IOException)
            {
                error = true;
            }
            catch (ArgumentException)
            {
                error = true;
            }

            return (byte)(error == true ? 1 : 0);
        }

        public void ComportDisconnect()
        {
            comport.Close();
        }

        public void SetMode(int ch, int mode)
        {
            // The channel digit is ch + 0x30, so channels 0 to 9 give '0' to '9'. Channel 2 with
            // mode 1 sends @2WM{1}.
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'W', 'M', '{', Convert.ToChar(mode + 0x30), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        /// <summary>
        /// Maps 0..15 to one uppercase hex digit. Any value above 15 gives '0', and a negative
        /// value falls into the first branch and yields a character below '0'.
        /// </summary>
        char convIntToHex(int value)
        {
            if (value <= 9)
            {
                return Convert.ToChar(value + 0x30);
            }
            if (value == 10) return 'A';
            else if (value == 11) return 'B';
            else if (value == 12) return 'C';
            else if (value == 13) return 'D';
            else if (value == 14) return 'E';
            else if (value == 15) return 'F';

            return '0';
        }
        public void SetStrobeIntensity(int ch, int value)
        {
            // The value is sent as two hex digits, high nibble first. For channel 1, a value of
            // 200 splits into 12 and 8 and sends @1WS{C8}, while 256 splits into 16 and 0 and is
            // sent as 00.
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'W', 'S', '{', convIntToHex(value / 16), convIntToHex(value % 16), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void SetConstIntensity(int ch, int value)
        {
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'W', 'C', '{', convIntToHex(value / 16), convIntToHex(value % 16), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void SetStrobeConstIntensity(int ch, int value)
        {
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'C', 'S', '{', convIntToHex(value / 16), convIntToHex(value % 16), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void SetStrobeDelay(int ch, int value)
        {
            // The value is sent as four decimal digits, thousands first, so 250 gives {0250}. From
            // 10000 up the first character is no longer a digit; 12000, for example, yields '<'.
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'M', 'L', '{', Convert.ToChar((value / 1000) + 0x30), Convert.ToChar(((value % 1000) / 100) + 0x30), Convert.ToChar(((value % 100) / 10) + 0x30), Convert.ToChar((value % 10) + 0x30), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void SetStrobeWidth(int ch, int value)
        {
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'M', 'D', '{', Convert.ToChar((value / 1000) + 0x30), Convert.ToChar(((value % 1000) / 100) + 0x30), Convert.ToChar(((value % 100) / 10) + 0x30), Convert.ToChar((value % 10) + 0x30), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void SetOutputDelay(int ch, int value)
        {
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'M', 'T', '{', Convert.ToChar((value / 1000) + 0x30), Convert.ToChar(((value % 1000) / 100) + 0x30), Convert.ToChar(((value % 100) / 10) + 0x30), Convert.ToChar((value % 10) + 0x30), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void SetOutputWidth(int ch, int value)
        {
            // Zero is raised to 1 before encoding, so a width of 0 is sent as {0001}.
            if (value == 0) value = 1;
            char[] txData = new char[] { '@', Convert.ToChar(ch + 0x30), 'M', 'O', '{', Convert.ToChar((value / 1000) + 0x30), Convert.ToChar(((value % 1000) / 100) + 0x30), Convert.ToChar(((value % 100) / 10) + 0x30), Convert.ToChar((value % 10) + 0x30), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        public void Strobe(int ch)
        {
            // Here the channel goes inside the braces as one hex digit, so channel 12 sends
            // @ST{C}.
            char[] txData = new char[] { '@', 'S', 'T', '{', convIntToHex(ch), '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }

        /// <summary>
        /// Holds the last reply. It is null until the first command, is replaced by each command,
        /// and is empty if nothing arrived.
        /// </summary>
        string returnmsg;
        public string GetReturnMsg()
        {
            return returnmsg;
        }

        public void GetVer()
        {
            char[] txData = new char[] { '@', 'V', 'E', 'R', '{', '}' };
            rs232_write(txData);

            returnmsg = new string(rs232_read());
        }
    }
}
