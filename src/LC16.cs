using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;

namespace FenreNor
{
    //Specifies your LC16 model.
    public class LC16
    {
        const byte COM = 0x00;



        SerialPort comport = new SerialPort();
        bool error = false;
        byte address;    //Address of the controller.


        public byte connection;         //Describes if the connection is by "COM"(0x00).

        bool testconnect = false;       //Validate connection even after overused port.



        #region Communication

        // Write function for serial communication
        private void rs232_write(char[] str)
        {
            if (comport.IsOpen)
            {
                // Stale bytes are discarded before each write so the next read sees only this
                // command's reply.
                comport.DiscardInBuffer();
                comport.Write(str, offset: 0, count: str.Length);
            }
        }

        //Read function for serial communication
        private byte[] rs232_read()
        {
            var rs232_receive = new List<byte>();
            // Reads until a '}' arrives. A controller silent for ReadTimeout ends the read with
            // what arrived, which the callers take as a failed reply.
            try
            {
                while (true)
                {
                    var theByte = comport.ReadByte();
                    if (theByte != -1)
                    {
                        rs232_receive.Add((byte)theByte);         //-1 means end of string.
                        // Every reply ends with '}', so it marks the end of one frame.
                        if (theByte == 0x7D)                    //0x7D = '}'. Final sign of withoud error message.
                        {
                            break;
                        }
                    }
                }
            }
            catch (TimeoutException)
            {
            }
            return rs232_receive.ToArray();
        }

        //Send function for COM
        private void send_cmd(char[] str)
        {
            rs232_write(str: str);
        }

        // Read function for COM
        private byte[] read_cmd()
        {
            return rs232_read();
        }

        #endregion



        #region Connection

        [SuppressMessage("Microsoft.Reliability", "CA2000:DisposeObjectsBeforeLosingScope")]
        public byte ComportConnect(int portnum)
        {
            error = false;

            //Handling exception when opening port (PortConnect)
            try
            {
                if (comport.IsOpen)
                {
                    comport.Close();
                }

                //Parameters needed for RS-232 communication
                comport.BaudRate = 115200;
                comport.DataBits = 8;
                comport.StopBits = StopBits.One;
                comport.Parity = Parity.None;
                comport.PortName = "COM" + portnum.ToString();
                comport.ReadTimeout = 500;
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

            if (error == false)
            {
                testconnect = false;
                comport.DiscardInBuffer();
                // Probe uses fixed address '0' and channel '1', not the selected address, asking
                // for the firmware version.
                char[] test = new char[7] { '@', '0', '1', 'R', 'V', '{', '}' };
                rs232_write(str: test);
                var read = rs232_read();
                //Checking support - "@" at the beginning, "}" at the end.

                try
                {
                    // A version reply is 11 bytes, "@", address, channel, "RV", "{", four digits,
                    // "}", so '{' sits at 5 and '}' at 10; a shorter reply throws and counts as
                    // failure.
                    if (read[0] == test[0] && read[5] == 0x7B && read[10] == 0x7D)      // 0x7B = {    0x7D = }
                    {
                        testconnect = true;
                    }
                    else
                    {
                        testconnect = false;
                    }
                }
                catch (Exception)
                {
                    testconnect = false;
                }

                if (testconnect)
                {
                    connection = COM;
                    // 0x00 means connected and the probe answered; 0x01 covers both a port that
                    // failed to open and a wrong reply.
                    return 0x00;
                }
                else
                {
                    // A port without a controller is not kept open.
                    comport.Close();
                    return 0x01;
                }
            }
            else
            {
                return 0x01;
            }
        }

        public void ComportDisconnect()
        {
            comport.Close();
        }
        #endregion



        #region Controlling

        //Select operatig mode (switch/follow) of channel (ch=<0,3>)
        public void SetMode(int ch, int mode)
        {
            // Channel and mode are sent as one ASCII digit, so only 0 to 9 encode correctly; ch 2
            // becomes '2'.
            char[] cmd = new char[] 
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'M', '{', Convert.ToChar(mode + 48), '}' };

            //(ch + 48)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)
            //(mode + 048)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)
            send_cmd(str: cmd);
        }

        //Set multiplication value x0.1 - x9.9 = <10, 99> of channel (ch=<0,3>)
        public void SetMultiplier(int ch, int value)
        {
            char[] cmd = new char[]
            { '@',Convert.ToChar(address) , Convert.ToChar(ch + 48), 'S', 'R', '{',Convert.ToChar(value / 10 + 48) ,Convert.ToChar(value % 10 + 48), '}' };
            send_cmd(str: cmd);
        }

        //Set intensity in percents 0% - 100% = <0, 100> of channel (ch=<0,3>)
        public void SetConstIntensity(int ch, int value)
        {
            char[] cmd = new char[]
            {'@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'I', '{',Convert.ToChar(value / 100 + 48) ,Convert.ToChar((value % 100) / 10 + 48),Convert.ToChar(value % 10 + 48), '}' };
            send_cmd(str: cmd);
        }

        //Set delay between 'follow strobe' signal and start od powering the LED in us = <0us, 9999us> of channel (ch=<0,3>)
        public void SetStrobeDelay(int ch, int value)
        {
            char[] cmd = new char[]
            {'@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'D', '{',Convert.ToChar(value / 1000 + 48) ,Convert.ToChar((value % 1000) / 100 + 48), Convert.ToChar((value % 100) / 10 + 48), Convert.ToChar(value % 10 + 48), '}' };
            send_cmd(str: cmd);
        }

        //Set pulse width of intput strobe signal in us = <0us, 9999us> of channel (ch=<0,3>)
        public void SetStrobeWidth(int ch, int value)
        {
            char[] cmd = new char[]
            {'@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'W', '{', Convert.ToChar(value / 1000 + 48), Convert.ToChar((value % 1000) / 100 + 48), Convert.ToChar((value % 100) / 10 + 48), Convert.ToChar(value % 10 + 48), '}' };
            send_cmd(str: cmd);
        }

        //Set output delay between 'strobe' signal and start od powering the LED in us = <0us, 9999us> of channel (ch=<0,3>)
        public void SetOutputDelay(int ch, int value)
        {
            char[] cmd = new char[]
            {'@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'Y', '{',Convert.ToChar(value / 1000 + 48) ,Convert.ToChar((value % 1000) / 100 + 48), Convert.ToChar((value % 100) / 10 + 48), Convert.ToChar(value % 10 + 48), '}' };
            send_cmd(str: cmd);
        }

        //Set output width of LED in us = <0us, 9999us> of channel (ch=<0,3>)
        public void SetOutputWidth(int ch, int value)
        {
            char[] cmd = new char[]
            {'@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'H', '{',Convert.ToChar(value / 1000 + 48) ,Convert.ToChar((value % 1000) / 100 + 48), Convert.ToChar((value % 100) / 10 + 48), Convert.ToChar(value % 10 + 48), '}' };
            send_cmd(str: cmd);
        }

        //Send the strobe pulse (start powering the LED)
        public void Strobe(int ch)
        {
            char[] cmd = new char[] { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'S', 'T', '{', '}' };
            send_cmd(str: cmd);
        }

        //Select individual address for controlling multiple LC devices on one bus
        public void SelectAddress(byte addr)
        {
            // Stores the ASCII character, not the number: 0 to 9 become '0' to '9', 10 to 15
            // become 'A' to 'F', and any other byte is kept as given.
            address = addr;
            if (address <= 9)  //decimal address
            {
                address += 0x30;
            }
            else if (address >= 10 && address <= 15)  //addresses A to F
            {
                address += 0x37;
            }
        }

        //Save settings to EEPROM
        public void SaveEEPROM()
        {
            char[] cmd = new char[]
            { '@', Convert.ToChar(address), '1', 'E', 'E', '{', '}' };
            send_cmd(str: cmd);
        }

        #endregion



        #region Reading

        //Read multiplication value of channel (ch=<0,3>)
        public int ReadMultiplier(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'R', '{', '}' };
            //(ch + 48) if you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                // Reply is "@", address, channel, "RR", "{", two digits, "}", so '}' is at index
                // 8.
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[8] == 0x7D)
                {
                    return (ret[6] - 0x30) * 10 + (ret[7] - 0x30);
                }
                else
                {
                    // 10000 is the failure value for every read, outside all valid ranges
                    // including 9999.
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read operating mode of channel (ch=<0,3>)
        public int ReadMode(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'M', '{', '}' };
            //(ch + 48) If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                // Mode reply carries one digit, so '}' is at index 7.
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[7] == 0x7D)
                {
                    return ret[6] - 0x30;
                }
                else
                {
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read set intensity of channel (ch=<0,3>)
        public int ReadConstIntensity(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'I', '{', '}' };
            //(ch + 48)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                // Intensity reply carries three digits, so '}' is at index 9.
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[9] == 0x7D)
                {
                    return (ret[6] - 0x30) * 100 + (ret[7] - 0x30) * 10 + (ret[8] - 0x30);
                }
                else
                {
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read independent delay of channel (ch=<0,3>)
        public int ReadStrobeDelay(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'D', '{', '}' };
            //(ch + 48)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[10] == 0x7D)
                {
                    // Four digits weighted 1000, 100, 10, 1; "0250" gives 250.
                    return (ret[6] - 0x30) * 1000 + (ret[7] - 0x30) * 100 + (ret[8] - 0x30) * 10 + (ret[9] - 0x30);
                }
                else
                {
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read independent width of channel (ch=<0,3>)
        public int ReadStrobeWidth(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'W', '{', '}' };
            //(ch + 48)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[10] == 0x7D)
                {
                    return (ret[6] - 0x30) * 1000 + (ret[7] - 0x30) * 100 + (ret[8] - 0x30) * 10 + (ret[9] - 0x30);
                }
                else
                {
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read output delay of channel (ch=<0,3>)
        public int ReadOutputDelay(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'Y', '{', '}' };
            //(ch + 48)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[10] == 0x7D)
                {
                    return (ret[6] - 0x30) * 1000 + (ret[7] - 0x30) * 100 + (ret[8] - 0x30) * 10 + (ret[9] - 0x30);
                }
                else
                {
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read output width of channel (ch=<0,3>)
        public int ReadOutputWidth(int ch)
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), Convert.ToChar(ch + 48), 'R', 'H', '{', '}' };
            //(ch + 48)If you send 0 =,0x00 (NULL) so It's converted to '0' (0x30)

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[10] == 0x7D)
                {
                    return (ret[6] - 0x30) * 1000 + (ret[7] - 0x30) * 100 + (ret[8] - 0x30) * 10 + (ret[9] - 0x30);
                }
                else
                {
                    return 10000;
                }
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        //Read FW version of controller
        public string ReadFWVersion()
        {
            char[] str = new char[]
            { '@', Convert.ToChar(address), '1', 'R', 'V', '{', '}' };

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[10] == 0x7D)
                {
                    // Each of the four digits becomes one dotted part, so "1203" reads as 1.2.0.3.
                    return Convert.ToChar(ret[6]) + "." + Convert.ToChar(ret[7]) + "." + Convert.ToChar(ret[8]) + "." + Convert.ToChar(ret[9]);
                }
                else
                {
                    return "ERR";
                }
            }
            catch (Exception)
            {
                return "ERR";
            }
        }

        #endregion
    }
}
