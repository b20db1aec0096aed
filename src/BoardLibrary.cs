/*
 * Provides the transport and command layer for boards driven by '@' text commands over a serial
 * port or a TCP socket, with a preview mode that only logs simulated traffic. A connect method
 * closes any open transport, opens the requested one, records which kind it is and then calls the
 * subclass's ReadParameter. ReadParameter works through Exchange and the typed Read*Command
 * helpers down to Write and Read. Real I/O and connection changes take one shared lock; C# locks
 * are re-entrant, so Read and Write can run inside a connect call on the same thread. String
 * writes and received replies are raised through the CommandLog event, and exceptions from
 * subscribers are swallowed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO.Ports;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace FenreNor
{
    /// <summary>
    /// Subclasses supply ReadParameter, which the connect methods use as a handshake: if it fails,
    /// the transport is closed and its error code is returned to the caller.
    /// </summary>
    public abstract class BoardLibrary : IDisposable
    {
        #region Communication Layer

        /// <summary>
        /// Created once in the constructor and reused across reconnects; it is only disposed and
        /// set to null in Dispose.
        /// </summary>
        private SerialPort _comPort;
        /// <summary>
        /// Null whenever no TCP link exists; CloseSocketNoThrow always resets it, so each
        /// TCPIPConnect builds a fresh socket.
        /// </summary>
        private Socket _socket;
        /// <summary>
        /// Selects the branch taken by Write and Read. A connect sets it before ReadParameter runs,
        /// because the handshake already goes through those paths.
        /// </summary>
        private CommunicationType _communicationType = CommunicationType.Serial;

        /// <summary>
        /// Only becomes true after ReadParameter succeeds. Write and Read do not check it, which
        /// lets the handshake itself talk to the board.
        /// </summary>
        private bool _connected;
        private bool _disposed;
        private bool _previewMode;

        /// <summary>
        /// Guards the port, the socket and the connection state; a nested Write or Read inside a
        /// connect on the same thread re-enters it without deadlock.
        /// </summary>
        private readonly object _communicationLock = new object();

        // Fake command log için tekrar önleyici bellek
        private string _previousFakeWrite = "";
        /// <summary>
        /// Last simulated request and reply; FakeWrite and FakeRead skip logging when the same text
        /// comes again, until ResetFakeCommandLog clears both.
        /// </summary>
        private string _previousFakeRead = "";

        #endregion

        #region Events

        public event EventHandler<CommandLogEventArgs> CommandLog;

        #endregion

        #region Constructor / Destructor

        internal BoardLibrary()
        {
            _comPort = new SerialPort();
        }

        internal virtual void OnCommandLog(CommandLogType type, string command = "", bool isSimulated = false)
        {
            try
            {
                // Boş komutları ve @00RC cevaplarını loga basma.
                if (type != CommandLogType.CLEAR)
                {
                    if (string.IsNullOrEmpty(command))
                        return;

                    if (command.StartsWith("@00RC", StringComparison.Ordinal))
                        return;
                }

                var handler = CommandLog;
                if (handler == null)
                    return;

                var args = new CommandLogEventArgs(type, command, isSimulated);

                // Each subscriber is called on its own, so an exception in one neither reaches the
                // caller nor stops later subscribers from getting the entry.
                foreach (Delegate d in handler.GetInvocationList())
                {
                    try
                    {
                        ((EventHandler<CommandLogEventArgs>)d).Invoke(this, args);
                    }
                    catch
                    {
                        // Log aboneleri iletişim akışını bozmamalı.
                    }
                }
            }
            catch
            {
                // Log yayınlamak ölçüm/cihaz komutu kadar kritik değil.
            }
        }

        #endregion

        #region Command Protocol Helpers

        /// <summary>
        /// Accepts channels 1 through 40 inclusive.
        /// </summary>
        internal static bool IsValidChannel(int ch)
        {
            return ch >= 1 && ch <= 40;
        }

        /// <summary>
        /// Same as IsValidChannel but also admits 0, so 0 through 40.
        /// </summary>
        internal static bool IsValidChannelOrMaster(int ch)
        {
            return ch >= 0 && ch <= 40;
        }

        internal static string ChannelCommand(int ch, string cmd, string value)
        {
            return "@" + ch.ToString("D2") + cmd + "{" + value + "}";
        }

        internal static bool IsErrorResponse(string data, string cmd)
        {
            if (string.IsNullOrWhiteSpace(data))
                return true;

            string compact = data.Trim();
            return compact == cmd + "{ERR}" || compact == "@00CMD{ERR}";
        }

        /// <summary>
        /// Takes the first cmd{...} found anywhere in data, with cmd matched literally via
        /// Regex.Escape, and returns the trimmed text inside the braces. Empty braces yield an
        /// empty value and true; data without the command yields false.
        /// </summary>
        internal static bool TryGetResponseValue(string data, string cmd, out string value)
        {
            value = "";

            if (string.IsNullOrWhiteSpace(data))
                return false;

            // Örn: @00RM{1} -> 1
            //      @00RV{1.2.0} -> 1.2.0
            var match = Regex.Match(data, Regex.Escape(cmd) + @"\{([^}]*)\}");
            if (!match.Success)
                return false;

            value = match.Groups[1].Value.Trim();
            return true;
        }

        /// <summary>
        /// In preview nothing is sent and FakeWrite only logs; otherwise CRLF is appended only when
        /// NeedNewLine is set. No reply is read.
        /// </summary>
        internal BoardError SendCommand(string command)
        {
            bool sent = Preview ? FakeWrite(command, true) : Write(command, NeedNewLine);
            return sent ? BoardError.OK : BoardError.FAILED_TO_WRITE;
        }

        /// <summary>
        /// In preview the request is logged and previewResponse comes back as data, as if the board
        /// had answered. Otherwise the request is written, the thread waits delayMs when positive,
        /// and one reply up to the terminator is read. On any failure data stays empty.
        /// </summary>
        internal BoardError Exchange(string request, string previewResponse, out string data, int delayMs = 0)
        {
            data = "";

            if (Preview)
            {
                if (!FakeWrite(request, true))
                    return BoardError.FAILED_TO_WRITE;

                if (!FakeRead(previewResponse))
                    return BoardError.FAILED_TO_READ;

                data = previewResponse;
                return BoardError.OK;
            }

            if (!Write(request, NeedNewLine))
                return BoardError.FAILED_TO_WRITE;

            if (delayMs > 0)
                Thread.Sleep(delayMs);

            if (!Read(ref data))
                return BoardError.FAILED_TO_READ;

            return BoardError.OK;
        }

        internal BoardError ReadStringCommand(string cmd, string request, string previewValue, ref string value, int delayMs = 0)
        {
            string data;
            BoardError result = Exchange(request, cmd + "{" + previewValue + "}", out data, delayMs);
            if (result != BoardError.OK)
                return result;

            if (IsErrorResponse(data, cmd))
                return BoardError.FAILED_TO_READ;

            string extracted;
            if (!TryGetResponseValue(data, cmd, out extracted))
                return BoardError.FAILED_TO_READ;

            value = extracted;
            return BoardError.OK;
        }

        internal BoardError ReadIntCommand(string cmd, string request, int previewValue, ref int value, int delayMs = 0)
        {
            string data;
            BoardError result = Exchange(request, cmd + "{" + previewValue.ToString() + "}", out data, delayMs);
            if (result != BoardError.OK)
                return result;

            if (IsErrorResponse(data, cmd))
                return BoardError.FAILED_TO_READ;

            string extracted;
            if (!TryGetResponseValue(data, cmd, out extracted))
                return BoardError.FAILED_TO_READ;

            // int.TryParse writes into value even when it fails, so an unparsable reply such as
            // {abc} sets the caller's value to 0 while FAILED_TO_READ is returned.
            if (!int.TryParse(extracted, out value))
                return BoardError.FAILED_TO_READ;

            return BoardError.OK;
        }

        /// <summary>
        /// Only a reply of exactly 1 gives true; 0, 2 or any other integer gives false.
        /// </summary>
        internal BoardError ReadBoolCommand(string cmd, string request, bool previewValue, ref bool value, int delayMs = 0)
        {
            int raw = 0;
            BoardError result = ReadIntCommand(cmd, request, previewValue ? 1 : 0, ref raw, delayMs);
            if (result != BoardError.OK)
                return result;

            value = raw == 1;
            return BoardError.OK;
        }

        /// <summary>
        /// The preview value is formatted as four hex digits, so 255 becomes cmd{00FF}.
        /// </summary>
        internal BoardError ReadHexCommand(string cmd, string request, ushort previewValue, ref ushort value)
        {
            string data;
            BoardError result = Exchange(request, cmd + "{" + previewValue.ToString("X4") + "}", out data, 0);
            if (result != BoardError.OK)
                return result;

            if (IsErrorResponse(data, cmd))
                return BoardError.FAILED_TO_READ;

            string extracted;
            if (!TryGetResponseValue(data, cmd, out extracted))
                return BoardError.FAILED_TO_READ;

            try
            {
                // Parses base 16. Text that is not hex or exceeds FFFF, such as 1FFFF, throws and
                // is reported as FAILED_TO_READ with value untouched.
                value = Convert.ToUInt16(extracted, 16);
                return BoardError.OK;
            }
            catch
            {
                return BoardError.FAILED_TO_READ;
            }
        }

        public abstract BoardError ReadParameter();
        public abstract BoardError ReadFirmwareVersion(ref string version);
        public abstract BoardError ReadDLLVersion(ref string version);

        #endregion

        #region Connection

        /// <summary>
        /// A disposed object or bad arguments return CONNECTION_FAILED without touching the current
        /// link. Past that point any open serial or TCP link is closed first, so only one transport
        /// is active at a time.
        /// </summary>
        public virtual BoardError ComportConnect(int portNum, int baudRate = 115200)
        {
            if (_disposed)
                return BoardError.CONNECTION_FAILED;

            if (portNum <= 0 || baudRate <= 0)
                return BoardError.CONNECTION_FAILED;

            lock (_communicationLock)
            {
                try
                {
                    _connected = false;

                    CloseSocketNoThrow();
                    CloseComPortNoThrow();

                    // Eight data bits, no parity and one stop bit at the given rate; port 3
                    // becomes COM3. The 1000 ms timeouts bound a blocked ReadByte or Write.
                    _comPort.BaudRate = baudRate;
                    _comPort.DataBits = 8;
                    _comPort.StopBits = StopBits.One;
                    _comPort.Parity = Parity.None;
                    _comPort.PortName = "COM" + portNum;
                    _comPort.ReadTimeout = 1000;
                    _comPort.WriteTimeout = 1000;

                    _comPort.Open();

                    if (!_comPort.IsOpen)
                        return BoardError.CONNECTION_FAILED;

                    // Drops bytes left from before opening, so the handshake reply is not mixed
                    // with stale data.
                    _comPort.DiscardInBuffer();
                    _comPort.DiscardOutBuffer();

                    _communicationType = CommunicationType.Serial;

                    // A new connection clears the duplicate memory and raises a CLEAR log entry
                    // before any handshake traffic.
                    ResetFakeCommandLog();
                    OnCommandLog(CommandLogType.CLEAR, "", false);

                    // The handshake runs over the just-opened port, or through the simulated path
                    // when Preview is on. On failure the port is closed and the subclass's own
                    // error code is returned.
                    BoardError parameterResult = ReadParameter();
                    if (parameterResult != BoardError.OK)
                    {
                        CloseComPortNoThrow();
                        _connected = false;
                        return parameterResult;
                    }

                    _connected = true;
                    return BoardError.OK;
                }
                catch
                {
                    // Any exception, such as an unknown or busy port, ends as CONNECTION_FAILED
                    // with the port closed.
                    _connected = false;
                    CloseComPortNoThrow();
                    return BoardError.CONNECTION_FAILED;
                }
            }
        }

        /// <summary>
        /// Only a literal IP address is accepted, not a host name. The socket is IPv4, so a parsed
        /// IPv6 address makes Connect throw and ends as CONNECTION_FAILED. A port of 0 or above
        /// 65535 is rejected before anything is closed.
        /// </summary>
        public virtual BoardError TCPIPConnect(string ip, int port = 110)
        {
            if (_disposed)
                return BoardError.CONNECTION_FAILED;

            if (string.IsNullOrWhiteSpace(ip))
                return BoardError.CONNECTION_FAILED;

            if (port <= 0 || port > 65535)
                return BoardError.CONNECTION_FAILED;

            lock (_communicationLock)
            {
                try
                {
                    _connected = false;

                    CloseComPortNoThrow();
                    CloseSocketNoThrow();

                    IPAddress address;
                    if (!IPAddress.TryParse(ip, out address))
                        return BoardError.CONNECTION_FAILED;

                    _socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
                    _socket.ReceiveTimeout = 1000;
                    _socket.SendTimeout = 1000;
                    // NoDelay turns off Nagle batching, so each short command leaves at once. The
                    // 1000 ms timeouts bound each blocking Send and Receive.
                    _socket.NoDelay = true;

                    IPEndPoint endPoint = new IPEndPoint(address, port);
                    // Blocking connect kullanılır.
                    _socket.Connect(endPoint);

                    if (!_socket.Connected)
                    {
                        CloseSocketNoThrow();
                        return BoardError.CONNECTION_FAILED;
                    }

                    _communicationType = CommunicationType.TcpIp;

                    ResetFakeCommandLog();
                    OnCommandLog(CommandLogType.CLEAR, "", false);

                    // Same handshake as the serial path; on failure the socket is closed and the
                    // subclass's error is returned.
                    BoardError parameterResult = ReadParameter();
                    if (parameterResult != BoardError.OK)
                    {
                        CloseSocketNoThrow();
                        _connected = false;
                        return parameterResult;
                    }

                    _connected = true;
                    return BoardError.OK;
                }
                catch
                {
                    _connected = false;
                    CloseSocketNoThrow();
                    return BoardError.CONNECTION_FAILED;
                }
            }
        }

        /// <summary>
        /// Closes both transports, whichever is open, and always returns OK. The SerialPort object
        /// is kept for a later ComportConnect.
        /// </summary>
        public BoardError Disconnect()
        {
            lock (_communicationLock)
            {
                CloseComPortNoThrow();
                CloseSocketNoThrow();

                _connected = false;

                ResetFakeCommandLog();

                return BoardError.OK;
            }
        }

        #endregion

        #region Low Level Communication

        /// <summary>
        /// The text logged is str without the line ending, and only after the whole send has
        /// succeeded. A null or empty str, a closed transport or any exception gives false.
        /// </summary>
        internal bool Write(string str, bool newLine = true)
        {
            if (_disposed || string.IsNullOrEmpty(str))
                return false;

            lock (_communicationLock)
            {
                try
                {
                    string data = str + (newLine ? "\r\n" : "");

                    if (_communicationType == CommunicationType.Serial)
                    {
                        if (_comPort == null || !_comPort.IsOpen)
                            return false;

                        // Waits 10 ms before each send, then discards unread serial input, so a
                        // late reply to an earlier command is not read as this one's answer.
                        Thread.Sleep(10);

                        _comPort.DiscardInBuffer();
                        _comPort.Write(data);
                    }
                    else
                    {
                        if (_socket == null || !_socket.Connected)
                            return false;

                        Thread.Sleep(10);

                        // As on the serial port, pending input is drained so an old reply is not
                        // read as the answer to this command.
                        while (_socket.Available > 0)
                            _socket.Receive(new byte[_socket.Available]);

                        // ASCII encoding turns any non-ASCII character into '?'. Send may take
                        // only part of the buffer, so the loop resumes from the offset until every
                        // byte is out; a send of zero bytes counts as failure.
                        byte[] buffer = Encoding.ASCII.GetBytes(data);

                        int total = 0;
                        while (total < buffer.Length)
                        {
                            int sent = _socket.Send(buffer, total, buffer.Length - total, SocketFlags.None);
                            if (sent <= 0)
                                return false;

                            total += sent;
                        }
                    }

                    OnCommandLog(CommandLogType.TX, str, false);
                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        internal bool Write(byte by)
        {
            return Write(new byte[] { by });
        }

        /// <summary>
        /// This path takes the same lock as the string overload but writes no log entry.
        /// </summary>
        internal bool Write(byte[] bytes)
        {
            // Sends the bytes unchanged, with no newline and no input drain; on TCP a single Send
            // call is used.
            lock (_communicationLock)
            {
                try
                {
                    if (_communicationType == CommunicationType.Serial)
                    {
                        if (!_comPort.IsOpen)
                            return false;

                        _comPort.Write(bytes, 0, bytes.Length);
                    }
                    else
                    {
                        _socket.Send(bytes);
                    }

                    return true;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Logs str as simulated TX after a 10 ms pause. When str equals the previous simulated
        /// write, it returns true without logging, so repeated polling appears once until a
        /// different command or ResetFakeCommandLog.
        /// </summary>
        internal bool FakeWrite(string str, bool newLine = true)
        {
            if (_disposed || string.IsNullOrEmpty(str))
                return false;

            try
            {
                // Aynı fake write tekrar tekrar basılmasın.
                if (_previousFakeWrite == str)
                    return true;

                _previousFakeWrite = str;

                Thread.Sleep(10);

                OnCommandLog(CommandLogType.TX, str, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Collects bytes one at a time until the terminator arrives and returns the text including
        /// it. timeoutMs covers the whole reply, not the gap between bytes, and zero or negative
        /// falls back to 1000 ms. On timeout, disconnection or an exception, data is empty, partial
        /// bytes are dropped and false is returned.
        /// </summary>
        internal bool Read(ref string data, int timeoutMs = 1000)
        {
            data = "";

            if (_disposed)
                return false;

            if (timeoutMs <= 0)
                timeoutMs = 1000;

            lock (_communicationLock)
            {
                try
                {
                    if (_communicationType == CommunicationType.Serial)
                    {
                        if (_comPort == null || !_comPort.IsOpen)
                            return false;
                    }
                    else
                    {
                        if (_socket == null || !_socket.Connected)
                            return false;
                    }

                    // With NeedNewLine the reply ends at line feed, so a preceding CR stays in
                    // data; otherwise @00RM{1} ends right after the brace.
                    byte terminator = NeedNewLine ? (byte)'\n' : (byte)0x7D; // 0x7D = '}'
                    var received = new List<byte>();
                    byte[] one = new byte[1];

                    Stopwatch sw = Stopwatch.StartNew();

                    while (sw.ElapsedMilliseconds < timeoutMs)
                    {
                        int b = -1;

                        if (_communicationType == CommunicationType.Serial)
                        {
                            if (!_comPort.IsOpen)
                                return false;

                            // ReadByte is only called when a byte is waiting, so it does not
                            // block; an empty poll sleeps 1 ms and loops until the deadline.
                            if (_comPort.BytesToRead > 0)
                                b = _comPort.ReadByte();
                        }
                        else
                        {
                            if (!_socket.Connected)
                                return false;

                            if (_socket.Available > 0)
                            {
                                int r = _socket.Receive(one, 0, 1, SocketFlags.None);
                                if (r <= 0)
                                    return false;

                                b = one[0];
                            }
                        }

                        if (b < 0)
                        {
                            Thread.Sleep(1);
                            continue;
                        }

                        received.Add((byte)b);

                        if (b == terminator)
                        {
                            // Received bytes are decoded as UTF-8, while Write encodes outgoing
                            // text as ASCII.
                            data = Encoding.UTF8.GetString(received.ToArray());
                            OnCommandLog(CommandLogType.RX, data, false);
                            return true;
                        }
                    }

                    data = "";
                    return false;
                }
                catch
                {
                    data = "";
                    return false;
                }
            }
        }

        /// <summary>
        /// Logs data as simulated RX after timeSleep ms, 35 by default. A reply equal to the
        /// previous one returns true with neither a log entry nor a delay.
        /// </summary>
        internal bool FakeRead(string data, int timeSleep = 35)
        {
            if (_disposed || string.IsNullOrEmpty(data))
                return false;

            try
            {
                // Aynı fake response tekrar tekrar basılmasın.
                if (_previousFakeRead == data)
                    return true;

                _previousFakeRead = data;

                if (timeSleep > 0)
                    Thread.Sleep(timeSleep);

                OnCommandLog(CommandLogType.RX, data, true);
                return true;
            }
            catch
            {
                return false;
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Needs both the _connected flag from a successful handshake and an open transport. For
        /// TCP, Poll reporting the socket readable with zero bytes available means the peer has
        /// closed, so that case returns false.
        /// </summary>
        public bool IsConnected()
        {
            if (_disposed || !_connected)
                return false;

            try
            {
                if (_communicationType == CommunicationType.Serial)
                    return _comPort != null && _comPort.IsOpen;

                if (_socket == null || !_socket.Connected)
                    return false;

                // Soket bağlantı durumu kontrolü.
                return !(_socket.Poll(0, SelectMode.SelectRead) && _socket.Available == 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears both duplicate memories, so the next simulated request and reply are logged even
        /// if they match the last ones. Connect, Disconnect and a change of Preview call it.
        /// </summary>
        public void ResetFakeCommandLog()
        {
            _previousFakeWrite = "";
            _previousFakeRead = "";
        }

        /// <summary>
        /// Discards both buffers before closing and swallows each failure; unlike the socket, the
        /// SerialPort object is kept.
        /// </summary>
        private void CloseComPortNoThrow()
        {
            if (_comPort == null)
                return;

            try
            {
                if (_comPort.IsOpen)
                {
                    try { _comPort.DiscardInBuffer(); } catch { }
                    try { _comPort.DiscardOutBuffer(); } catch { }
                    _comPort.Close();
                }
            }
            catch
            {
                // Kapatma hatası ölümcül değil.
            }
        }

        /// <summary>
        /// Shuts down both directions if still connected, then closes and disposes. The finally
        /// sets _socket to null even if one of these threw.
        /// </summary>
        private void CloseSocketNoThrow()
        {
            if (_socket == null)
                return;

            try
            {
                if (_socket.Connected)
                {
                    try { _socket.Shutdown(SocketShutdown.Both); } catch { }
                }

                try { _socket.Close(); } catch { }
                try { _socket.Dispose(); } catch { }
            }
            finally
            {
                _socket = null;
            }
        }

        enum CommunicationType
        {
            Serial = 0,
            TcpIp = 1
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs once; later calls do nothing. With disposing it disconnects and disposes the port.
        /// Afterwards Write(string), Read, the fake I/O methods and both connect methods fail,
        /// since they check _disposed.
        /// </summary>
        internal virtual void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            if (disposing)
            {
                Disconnect();

                if (_comPort != null)
                {
                    try { _comPort.Dispose(); } catch { }
                    _comPort = null;
                }
            }

            _disposed = true;
        }

        #endregion
        /// <summary>
        /// Controls both sides of framing: SendCommand and Exchange append CRLF when true, and Read
        /// stops at line feed when true or at the closing brace when false.
        /// </summary>
        internal bool NeedNewLine { get; set; }
        /// <summary>
        /// Switches SendCommand and Exchange between the real transport and the logged simulation;
        /// the connect methods and Disconnect still touch the real port or socket. Setting the
        /// current value again leaves the duplicate memory as it is.
        /// </summary>
        public bool Preview
        {
            get
            {
                return _previewMode;
            }
            set
            {
                if (_previewMode == value)
                    return;

                _previewMode = value;
                ResetFakeCommandLog();
            }
        }

        internal SerialPort ComPort { get { return _comPort; } }
        internal bool Connected { get { return _connected; } }
    }
}
