using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenreNor
{
    //Specifies your LC18 model.
    public class LC18
    {
        /// <summary>
        /// Values of connection; send_cmd and read_cmd route by them.
        /// </summary>
        const byte COM = 0x00;
        const byte TCPIP = 0x01;



        SerialPort comport = new SerialPort();
        bool error = false;
        byte address;    //Address of the controller.

        Socket newsock;         //TCP/IP socket.
        Socket client;             //Accepted socket.
        readonly object socketLock = new object();
        /// <summary>
        /// Shared by send draining and reads, so both use it only under socketLock.
        /// </summary>
        readonly byte[] receiveBuffer = new byte[4096];

        public byte connection;         //Describes if the connection is by "COM"(0x00) or by "ETHERNET" (0x01).

        bool testconnect = false;       //Validate connection even after overused port.



        #region Communication

        // Write function for serial communication
        private void rs232_write(char[] str)
        {
            if (comport.IsOpen)
            {
                comport.DiscardInBuffer();
                comport.Write(str, offset: 0, count: str.Length);
            }
        }

        //Read function for serial communication
        private byte[] rs232_read()
        {
            var rs232_receive = new List<byte>();
            // A controller silent for ReadTimeout ends the read with what arrived, which the
            // callers take as a failed reply.
            try
            {
                while (true)
                {
                    var theByte = comport.ReadByte();
                    if (theByte != -1)
                    {
                        rs232_receive.Add((byte)theByte);         //-1 means end of string.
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

        //Connecting function for Ethernet
        private byte tcpip_connect(string ip_address, int port)
        {
            newsock = new Socket(
            AddressFamily.InterNetwork,
            SocketType.Stream,
            ProtocolType.Tcp);
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(ip_address), port);

            if (newsock.Connected == false)
            {
                // Connect runs asynchronously; the result is judged only after a fixed wait.
                newsock.BeginConnect(iep, new AsyncCallback(Connected), newsock);
            }

            // 100 ms wait; a connect slower than this reports 1 even if it later succeeds.
            Thread.Sleep(100);

            return newsock.Connected ? (byte)0 : (byte)1;
        }

        //Async callback for connecting over Ethernet
        private void Connected(IAsyncResult iar)
        {
            error = false;
            // Runs on a callback thread and resets error, which ComportConnect also uses.
            client = (Socket)iar.AsyncState;
            try
            {
                client.EndConnect(iar);
            }
            catch (SocketException)
            {
                error = true;
            }
        }

        //Send function for Ethernet
        private void tcpip_send(char[] str)
        {
            lock (socketLock)
            {
                if (!newsock.Connected)
                {
                    return;
                }

                // Drain any pending bytes while keeping thread safety.
                while (newsock.Available > 0)
                {
                    newsock.Receive(receiveBuffer, 0, Math.Min(receiveBuffer.Length, newsock.Available), SocketFlags.None);
                }

                byte[] sdata = Encoding.ASCII.GetBytes(str);
                newsock.Send(sdata);
            }
        }

        //Receive function for Ethernet
        private byte[] tcpip_read(int timeout = 500)
        {
            lock (socketLock)
            {
                var result = new List<byte>();
                // A closed socket, as after TCPIPDisconnect, reads nothing.
                if (!newsock.Connected)
                {
                    return result.ToArray();
                }
                // Each Receive waits at most this many milliseconds; on timeout what arrived is
                // returned, which the Read methods take as a failed reply.
                newsock.ReceiveTimeout = timeout;

                try
                {
                    while (true)
                    {
                        var bytesReceived = newsock.Receive(receiveBuffer);
                        // Zero means the peer closed, so a partial frame without '}' is returned.
                        if (bytesReceived <= 0)
                        {
                            break;
                        }

                        for (var i = 0; i < bytesReceived; i++)
                        {
                            var value = receiveBuffer[i];
                            result.Add(value);
                            // Bytes after the first '}' in the same chunk are left in receiveBuffer
                            // and dropped.
                            if (value == 0x7D)
                            {
                                return result.ToArray();
                            }
                        }
                    }
                }
                catch (SocketException)
                {
                }

                return result.ToArray();
            }
        }

        //Selection of send function for COM and ETHERNET
        private void send_cmd(char[] str)
        {
            // Any other connection value sends nothing.
            switch (connection)
            {
                case COM:
                    rs232_write(str: str);
                    break;
                case TCPIP:
                    tcpip_send(str: str);
                    break;
            }
        }

        // Read function for COM and ETHERNET
        private byte[] read_cmd()
        {
            switch (connection)
            {
                case COM:
                    return rs232_read();
                case TCPIP:
                    return tcpip_read();
                default:
                    // Unknown connection yields five zero bytes, which fails the '@' check, so
                    // reads return their error value.
                    return new byte[5];
            }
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
                // Serial probe, same as the LC16 check: fixed address '0', channel '1', version
                // query.
                char[] test = new char[7] { '@', '0', '1', 'R', 'V', '{', '}' };
                rs232_write(str: test);
                var read = rs232_read();
                //Checking support - "@" at the beginning, "}" at the end.

                try
                {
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

        public byte TCPIPConnect(string sIP)
        {
            // Always TCP port 80.
            var result = tcpip_connect(sIP, 80);
            if (result == 0x00)
            {
                // Only a successful connect switches commands to Ethernet; otherwise the previous
                // connection stays.
                connection = TCPIP;
            }

            return result;
        }

        public void TCPIPDisconnect()
        {
            // Closes the socket but leaves connection on TCPIP; later commands reach the closed
            // socket, which sends and reads nothing.
            if (newsock != null)
            {
                newsock.Close();
            }
        }
        #endregion



        #region Controlling

        //Select operatig mode (switch/follow) of channel (ch=<0,3>)
        public void SetMode(int ch, int mode)
        {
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
                if (ret[0] == str[0] && ret[5] == 0x7B && ret[8] == 0x7D)
                {
                    return (ret[6] - 0x30) * 10 + (ret[7] - 0x30);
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

        //Read FW version of Master
        public string ReadMasterFWVersion()
        {
            // The master query has no address or channel, so '{' is at index 4 and the version
            // digits at 5 to 8.
            char[] str = new char[6]
            { '@', 'M', 'R', 'V', '{', '}' };

            send_cmd(str: str);
            var ret = read_cmd();
            try
            {
                // Reply is "@MRV{", four digits, "}", so '}' is at index 9.
                if (ret[0] == str[0] && ret[4] == 0x7B && ret[9] == 0x7D)
                {
                    return Convert.ToChar(ret[5]) + "." + Convert.ToChar(ret[6]) + "." + Convert.ToChar(ret[7]) + "." + Convert.ToChar(ret[8]);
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
