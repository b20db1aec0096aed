/*
 * Sends ASCII command frames to a device over either a serial port or a TCP socket and reads back
 * its replies. Each public Set or Read method builds a frame of '@', an address character, a
 * channel character, two command letters and a payload in braces, then hands it to send_cmd, which
 * routes it by the connection field to the serial or socket writer. Read methods then call
 * read_cmd, which collects bytes up to the closing '}', and take digits from fixed positions in
 * the reply, returning 10000 (or "ERR") when the frame does not fit. A connect method has to
 * succeed first: ComportConnect sets connection to COM after a version handshake, and TCPIPConnect
 * sets it to TCPIP. SelectAddress sets the address character that every frame except the serial
 * handshake carries.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO.Ports;

using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace FenreNor
{
    public class LC19
    {
        /// <summary>
        /// Created once and reconfigured on each ComportConnect; rs232_write and rs232_read only
        /// use it, and ComportDisconnect or a failed handshake closes it.
        /// </summary>
        SerialPort comport = new SerialPort();

        /// <summary>
        /// Values of connection: COM routes frames through the serial port and TCPIP through the
        /// socket; any other value makes send_cmd do nothing and read_cmd return five zero bytes.
        /// </summary>
        private const byte COM = 0;
        private const byte TCPIP = 1;

        /// <summary>
        /// Set to true by ComportConnect when opening the port throws, and by the Connected
        /// callback when EndConnect fails; ComportConnect reads it to decide whether to try the
        /// handshake.
        /// </summary>
        private bool error;
        /// <summary>
        /// Holds the character code written at position 1 of a frame, as produced by SelectAddress,
        /// not the number passed to it.
        /// </summary>
        private byte address;

        /// <summary>
        /// Written by ComportConnect and TCPIPConnect on success; the disconnect methods leave it
        /// unchanged, so later calls still go to the closed transport.
        /// </summary>
        public byte connection;

        /// <summary>
        /// Outcome of the reply check in ComportConnect's version handshake.
        /// </summary>
        private bool testconnect;

        /// <summary>
        /// newsock carries every send and read; client is set by the Connected callback to the
        /// socket passed as the async state, which is newsock.
        /// </summary>
        Socket newsock;
        Socket client;

        /// <summary>
        /// socketLock keeps a send and a read from using newsock and the shared receiveBuffer at
        /// the same time.
        /// </summary>
        private readonly object socketLock = new object();
        private readonly byte[] receiveBuffer = new byte[4096];

        #region send & read
        private void rs232_write(char[] str)
        {
            // When the port is closed the frame is dropped without error, and a following
            // rs232_read just runs into the read timeout.
            if (comport.IsOpen)
            {
                // Clearing unread input first means the next read sees only the reply to this
                // frame, not leftovers from an earlier exchange.
                comport.DiscardInBuffer();
                comport.Write(str, 0, str.Length);
            }
        }

        /// <summary>
        /// This loop has no timeout of its own and returns after a '}' arrives. If the device
        /// never answers, the port's read timeout makes ReadByte throw, and what arrived is
        /// returned.
        /// </summary>
        private byte[] rs232_read()
        {
            List<byte> list = new List<byte>();

            try
            {
                while (true)
                {
                    // Bytes that arrive after the '}' stay in the port's input buffer until the
                    // next rs232_write discards them.
                    int b = comport.ReadByte();
                    if (b != -1)
                    {
                        list.Add((byte)b);
                        if (b == '}') break;
                    }
                }
            }
            catch (TimeoutException)
            { }
            return list.ToArray();
        }

        /// <summary>
        /// Starts an asynchronous connect and gives it about 100 ms: returns 0 if the socket
        /// reports connected after the sleep and 1 otherwise, even if the connect finishes later.
        /// Each call replaces newsock with a fresh socket. IPAddress.Parse throws FormatException
        /// on a malformed address string, and this method does not catch it.
        /// </summary>
        private byte tcpip_connect(string ip_address, int port)
        {
            //Create Socket
            newsock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);

            //Connect Socket
            IPEndPoint iep = new IPEndPoint(IPAddress.Parse(ip_address), port);
            if (!newsock.Connected)
                newsock.BeginConnect(iep, new AsyncCallback(Connected), newsock);

            Thread.Sleep(100);
            if (newsock.Connected) return 0;
            else return 1;
        }

        /// <summary>
        /// Completion callback of BeginConnect, run on a thread-pool thread; EndConnect throws
        /// SocketException when the connect failed, which becomes error = true.
        /// </summary>
        void Connected(IAsyncResult iar)
        {
            error = false;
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

        private void tcpip_send(char[] str)
        {
            lock (socketLock)
            {
                // A send on an unconnected socket returns without writing anything.
                if (!newsock.Connected)
                    return;

                // Draining bytes already waiting does on the socket what DiscardInBuffer does on
                // the serial port, so a stale reply is not taken as the answer to this frame.
                while (newsock.Available > 0)
                    newsock.Receive(receiveBuffer, 0, Math.Min(receiveBuffer.Length, newsock.Available), SocketFlags.None);

                // Encoding.ASCII writes '?' for any character above 127.
                byte[] sdata = Encoding.ASCII.GetBytes(str);
                newsock.Send(sdata);
            }
        }

        /// <summary>
        /// Collects bytes up to and including the first '}'. Bytes after it in the same chunk are
        /// dropped. A return of 0 from Receive means the peer closed, and whatever was collected is
        /// returned, as on a timeout. A closed socket, as after TCPIPDisconnect, reads nothing.
        /// </summary>
        private byte[] tcpip_read(int timeout = 500)
        {
            lock (socketLock)
            {
                List<byte> list = new List<byte>();
                if (!newsock.Connected)
                    return list.ToArray();
                // The timeout applies to each Receive call; when one call waits past it, a
                // SocketException is thrown and caught below, and the bytes collected so far are
                // returned.
                newsock.ReceiveTimeout = timeout;

                try
                {
                    while (true)
                    {
                        int received = newsock.Receive(receiveBuffer);
                        if (received <= 0)
                            break;

                        for (int i = 0; i < received; i++)
                        {
                            byte b = receiveBuffer[i];
                            list.Add(b);
                            if (b == '}')
                                return list.ToArray();
                        }
                    }
                }
                catch (SocketException)
                { }

                return list.ToArray();
            }
        }
        #endregion

        #region send & read selector
        /// <summary>
        /// Frames go nowhere when connection holds neither COM nor TCPIP.
        /// </summary>
        private void send_cmd(char[] str)
        {
            switch (connection)
            {
                case COM: rs232_write(str); break;
                case TCPIP: tcpip_send(str); break;
            }
        }

        private byte[] read_cmd()
        {
            switch (connection)
            {
                case COM: return rs232_read();
                case TCPIP: return tcpip_read();
                // Index 0 of this array is 0, not '@', so every reply check fails and the read
                // methods return their error value instead of throwing.
                default: return new byte[5];
            }
        }
        #endregion

        #region Connect & Disconnect
        /// <summary>
        /// Opens COM followed by portnum at 115200 baud, 8 data bits, no parity and one stop bit,
        /// then checks that a device answers a version request. Returns 0 and sets connection to
        /// COM on success; returns 1 if opening throws or the reply does not fit, closing the port
        /// in the latter case.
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
                // rs232_read relies on this 500 ms timeout to stop when no '}' arrives.
                comport.ReadTimeout = 500;
                comport.Open();
            }
            catch (UnauthorizedAccessException)
            { error = true; }
            catch (System.IO.IOException)
            { error = true; }
            catch (ArgumentException)
            { error = true; }

            if(!error)
            {
                testconnect = false;
                comport.DiscardInBuffer();
                // The handshake frame carries '0' and '1' as its address and channel characters
                // and does not use the address set by SelectAddress.
                char[] cmd = { '@', '0', '1', 'R', 'V', '{', '}' };
                rs232_write(cmd);
                byte[] hexstr = rs232_read();

                try
                {
                    // A valid reply has '@' at index 0, '{' at 5 and '}' at 10, so four characters
                    // between the braces; a shorter reply throws IndexOutOfRangeException, which
                    // the catch turns into a failed handshake.
                    if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[10] == '}')
                        testconnect = true;
                    else
                        testconnect = false;
                }
                catch (Exception)
                { testconnect = false; }

                if (testconnect)
                {
                    connection = COM;
                    return 0;
                }
                else
                {
                    // A port without a controller is not kept open.
                    comport.Close();
                    return 1;
                }
            }
            else
                return 1;
        }

        /// <summary>
        /// Only closes the port; connection keeps its value.
        /// </summary>
        public void ComportDisconnect()
        {
            comport.Close();
        }

        /// <summary>
        /// Connects to TCP port 110 at the given IPv4 address; connection becomes TCPIP only when
        /// tcpip_connect returns 0, otherwise it keeps its previous value.
        /// </summary>
        public byte TCPIPConnect(string sIP)
        {
            byte lbStatus = tcpip_connect(sIP, 110);
            if(lbStatus == 0)
                connection = TCPIP;
            return lbStatus;
        }

        /// <summary>
        /// The null check covers the case where TCPIPConnect was never called.
        /// </summary>
        public void TCPIPDisconnect()
        {
            if (newsock != null)
                newsock.Close();
        }
        #endregion

        /// <summary>
        /// ch and mode each become one character by adding 48, the code of '0', so 0 to 9 map to
        /// '0' to '9'; for example ch 2 and mode 1 give a payload of "{1}" after the channel
        /// character '2'.
        /// </summary>
        public void SetMode(int ch, int mode)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','M','{', Convert.ToChar(mode + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// value is sent as two digits, tens then ones: 47 gives '4','7'. Values from 0 to 99 fit;
        /// a larger value puts a character beyond '9' in the first place.
        /// </summary>
        public void SetMultiplier(int ch, int value)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','R','{',
                            Convert.ToChar((value/10)+48),
                            Convert.ToChar((value%10)+48),
                            '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Three digits, hundreds, tens and ones: 250 gives '2','5','0', and 7 gives '0','0','7';
        /// values 0 to 999 fit.
        /// </summary>
        public void SetConstIntensity(int ch, int value)
        {
            char[] cmd = { '@', Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','I','{',
                            Convert.ToChar((value / 100) + 48),
                            Convert.ToChar(((value%100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),
                            '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Four digits from thousands down: 1234 gives '1','2','3','4'; values 0 to 9999 fit.
        /// SetStrobeWidth, SetOutputDelay and SetOutputWidth build the same layout with their own
        /// command letters.
        /// </summary>
        public void SetStrobeDelay(int ch, int value)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','D','{',
                            Convert.ToChar((value / 1000) + 48),
                            Convert.ToChar(((value % 1000)/100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        public void SetStrobeWidth(int ch, int value)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','W','{',
                            Convert.ToChar((value / 1000) + 48),
                            Convert.ToChar(((value % 1000)/100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        public void SetOutputDelay(int ch, int value)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','Y','{',
                            Convert.ToChar((value / 1000) + 48),
                            Convert.ToChar(((value % 1000) / 100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        public void SetOutputWidth(int ch, int value)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','H','{',
                            Convert.ToChar((value / 1000) + 48),
                            Convert.ToChar(((value % 1000) / 100) + 48),
                            Convert.ToChar(((value % 100) / 10) + 48),
                            Convert.ToChar((value % 10) + 48),'}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Triggers with an empty payload, so the frame ends "ST{}".
        /// </summary>
        public void Strobe(int ch)
        {
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'S','T','{','}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// 0 to 9 gain 48 and become '0' to '9'; 10 to 15 gain 55, so 10 becomes 65, 'A', up to
        /// 'F'. Any value above 15 is stored unchanged and later sent as that raw character code.
        /// </summary>
        public void SelectAddress(byte addr)
        {
            address = addr;

            if (address <= 9)
            {
                address += 48;
            }
            else if (address >= 10 && address <= 15)
            {
                address += 55;
            }
        }

        public void SaveEEPROM()
        {
            // The channel character is fixed at '1' for this command.
            char[] cmd = { '@', Convert.ToChar(address), '1', 'E', 'E', '{', '}' };
            send_cmd(cmd);
        }

        /// <summary>
        /// Expects two digits at indices 6 and 7 with '}' at 8: a payload "{35}" yields 3*10 + 5 =
        /// 35. A mismatch, a short reply or any exception gives 10000, which no two-digit value
        /// reaches.
        /// </summary>
        public int ReadMultiplier(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','R','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[8] == '}')
                {
                    return ((hexstr[6] - 48) * 10) + (hexstr[7] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        /// <summary>
        /// One digit at index 6 and '}' at 7; a payload "{4}" returns 4, otherwise 10000.
        /// </summary>
        public int ReadMode(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','M','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[7] == '}')
                {
                    return (hexstr[6] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        /// <summary>
        /// Three digits at indices 6 to 8 with '}' at 9: "{250}" gives 2*100 + 5*10 + 0 = 250.
        /// </summary>
        public int ReadConstIntensity(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','I','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[9] == '}')
                {
                    return ((hexstr[6] - 48) * 100) + ((hexstr[7] - 48) * 10) + (hexstr[8] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        /// <summary>
        /// Four digits at indices 6 to 9 with '}' at 10: "{0120}" gives 0 + 100 + 20 + 0 = 120.
        /// ReadStrobeWidth, ReadOutputDelay and ReadOutputWidth parse the same layout; 10000 lies
        /// just above the largest four-digit value, 9999.
        /// </summary>
        public int ReadStrobeDelay(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','D','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[10] == '}')
                {
                    return ((hexstr[6] - 48) * 1000) + ((hexstr[7] - 48) * 100) + ((hexstr[8] - 48) * 10) + (hexstr[9] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        public int ReadStrobeWidth(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','W','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[10] == '}')
                {
                    return ((hexstr[6] - 48) * 1000) + ((hexstr[7] - 48) * 100) + ((hexstr[8] - 48) * 10) + (hexstr[9] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        public int ReadOutputDelay(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','Y','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[10] == '}')
                {
                    return ((hexstr[6] - 48) * 1000) + ((hexstr[7] - 48) * 100) + ((hexstr[8] - 48) * 10) + (hexstr[9] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        public int ReadOutputWidth(int ch)
        {
            byte[] hexstr;
            char[] cmd = { '@',
                            Convert.ToChar(address),
                            Convert.ToChar(ch + 48),
                            'R','H','{','}' };
            send_cmd(cmd);
            hexstr = read_cmd();
            try
            {
                if (hexstr[0] == cmd[0] && hexstr[5] == '{' && hexstr[10] == '}')
                {
                    return ((hexstr[6] - 48) * 1000) + ((hexstr[7] - 48) * 100) + ((hexstr[8] - 48) * 10) + (hexstr[9] - 48);
                }
                return 10000;
            }
            catch (Exception)
            {
                return 10000;
            }
        }

        public string ReadFWVersion()
        {
            byte[] hexstr;
            char[] cmd = { '@', Convert.ToChar(address), '1', 'R', 'V', '{', '}' };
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
