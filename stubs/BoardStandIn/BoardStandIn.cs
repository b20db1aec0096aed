// Stand-in for a lighting controller board, for tests and the example only: it drives no lights.
// It listens on 127.0.0.1 and answers the drivers' "@NAME{PAYLOAD}" frames from a register map,
// so the drivers in src/ can run without a board. A serial driver reaches it through socat.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace FenreNor.StandIn
{
    /// <summary>
    /// Frames are "@" NAME "{" PAYLOAD "}", answered "@NAME{VALUE}" plus "\r\n" when the request
    /// ended with one. A name whose third character is R and fourth a letter (00RW, 03RI) reads
    /// its register, 0 when never set; S and a letter stores the payload under the R name (an
    /// empty payload resets it to 0); an LC21 limit read @00MX{i} reads register "00MXi"; any
    /// other frame reads its register when the payload is empty, else stores the payload. Sets and
    /// actions answer OK; a register holding ERR answers ERR to every frame of its name, and one
    /// holding SILENT leaves them unanswered, as a board that misses a reply. After @sfb{ come
    /// 25,600 raw bytes, after @sfbf{ 3,200, after @dat{ raw bytes up to "}\r\n".
    /// </summary>
    public sealed class BoardStandIn : IDisposable
    {
        private readonly object _lock = new object();
        private readonly Dictionary<string, string> _registers = new Dictionary<string, string>();
        private readonly Dictionary<string, byte[]> _payloads = new Dictionary<string, byte[]>();
        private readonly List<string> _frames = new List<string>();
        private readonly List<TcpClient> _clients = new List<TcpClient>();
        private TcpListener _listener;

        public BoardStandIn()
        {
            // Power-on values for what the drivers read before they set it.
            string[] powerOn =
            {
                "01RV=1203", "00RV=1203", "MRV=1203", "VER=1203", "00CV=1.0.0.0",
                "firmware=1.0.0.0", "opmode=3", "mode=0", "maxframe=10", "sendframe=0",
                "temp1=25", "temp2=25", "volt1=0FA0", "autostate=0", "input=0", "notebook=0000",
                "current=2", "startupcurrent=0", "normalduration=100", "testimage=0",
                "strobewidth=10", "strobedelay=10", "outputwidth=100", "outputdelay=100",
                "sdstatus=0", "readlens=0", "connectlens=1",
                "00EF=0", "00LI=1", "00CL=1", "00MI=1", "00MA=0000", "00MS=0000", "00MC=001F",
                "00MT=30", "00MZ=0", "00MF=0", "00MR=0", "00MO=0", "00MX0=80", "00MX1=1000", "00MX2=1000", "00MX3=1000",
                "00MX4=1000", "00MN0=0", "00MN1=0", "00MN2=0", "00MN3=0", "00MN4=0",
            };
            foreach (string entry in powerOn)
            {
                Set(entry);
            }
        }

        public int Port { get; private set; }

        /// <summary>Listens on 127.0.0.1 at the port; 0 picks a free one, read back from Port.</summary>
        public void Start(int port)
        {
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            if (_listener != null)
            {
                _listener.Stop();
            }
            lock (_lock)
            {
                foreach (TcpClient client in _clients)
                {
                    client.Close();
                }
                _clients.Clear();
            }
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>Changes one register, given as NAME=VALUE.</summary>
        public void Set(string entry)
        {
            int split = entry.IndexOf('=');
            lock (_lock)
            {
                _registers[entry.Substring(0, split)] = entry.Substring(split + 1);
            }
        }

        public string Get(string name)
        {
            lock (_lock)
            {
                string value;
                return _registers.TryGetValue(name, out value) ? value : null;
            }
        }

        /// <summary>Every frame received, as NAME{PAYLOAD}; binary payloads show their length.</summary>
        public string[] Frames
        {
            get
            {
                lock (_lock)
                {
                    return _frames.ToArray();
                }
            }
        }

        /// <summary>The last raw payload received for sfb, sfbf or dat.</summary>
        public byte[] Payload(string name)
        {
            lock (_lock)
            {
                byte[] payload;
                return _payloads.TryGetValue(name, out payload) ? payload : null;
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Answers go out at once rather than wait to be joined with later ones.
                    client.NoDelay = true;
                    lock (_lock)
                    {
                        _clients.Add(client);
                    }
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private void Serve(TcpClient client)
        {
            try
            {
                using (client)
                {
                    var input = new FrameInput(client.Client);
                    while (true)
                    {
                        // Line endings between frames are skipped.
                        if (input.ReadByte() != '@')
                        {
                            continue;
                        }

                        string name = input.ReadUntil('{');
                        byte[] payload;
                        if (name == "sfb" || name == "sfbf")
                        {
                            payload = input.ReadExactly(name == "sfb" ? 25600 : 3200);
                            input.ReadUntil('}');
                        }
                        else if (name == "dat")
                        {
                            payload = input.ReadData();
                        }
                        else
                        {
                            payload = Latin1.GetBytes(input.ReadUntil('}'));
                        }
                        bool newLine = name == "dat" || input.SkipLineEnd();

                        string answer = Answer(name, payload);
                        if (answer != null)
                        {
                            client.Client.Send(Latin1.GetBytes("@" + name + "{" + answer + "}" + (newLine ? "\r\n" : "")));
                        }
                    }
                }
            }
            catch (Exception)
            {
                // The driver closed the connection or the stand-in was stopped.
            }
        }

        private string Answer(string name, byte[] raw)
        {
            bool binary = name == "sfb" || name == "sfbf" || name == "dat";
            string payload = binary ? "<" + raw.Length + " bytes>" : Latin1.GetString(raw);
            Console.WriteLine("@" + name + "{" + payload + "}");

            lock (_lock)
            {
                _frames.Add(name + "{" + payload + "}");
                if (binary)
                {
                    _payloads[name] = raw;
                    return "OK";
                }

                string value;
                if (_registers.TryGetValue(name, out value) && value == "ERR")
                {
                    return "ERR";
                }
                if (value == "SILENT")
                {
                    return null;
                }

                bool code = name.Length == 4 && char.IsLetter(name[3]);
                if (code && name[2] == 'R')
                {
                    return _registers.TryGetValue(name, out value) ? value : "0";
                }
                if (code && name[2] == 'S')
                {
                    _registers[name.Substring(0, 2) + "R" + name[3]] = payload.Length == 0 ? "0" : payload;
                    return "OK";
                }
                if (name == "00MX" || name == "00MN")
                {
                    return _registers.TryGetValue(name + payload, out value) ? value : "0";
                }

                // The state commands and what the drivers say a set does to another register.
                if (name == "poweroff" || name == "normalmode" || name == "testmode")
                {
                    _registers["opmode"] = name == "poweroff" ? "2" : name == "normalmode" ? "3" : "7";
                }
                else if (name == "switchcurrent")
                {
                    _registers["current"] = (2 + 128 * int.Parse(payload)).ToString();
                }
                else if (name == "setlens")
                {
                    _registers["readlens"] = payload;
                }
                else if (name == "sdtoggle")
                {
                    _registers["sdstatus"] = payload;
                }

                if (payload.Length == 0)
                {
                    return _registers.TryGetValue(name, out value) ? value : "OK";
                }
                _registers[name] = payload;
                return "OK";
            }
        }

        private static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Reads one connection's bytes, with a look at what has already arrived.</summary>
        private sealed class FrameInput
        {
            private readonly Socket _socket;
            private readonly byte[] _buffer = new byte[4096];
            private int _position;
            private int _length;
            private bool _newLine;

            public FrameInput(Socket socket)
            {
                _socket = socket;
            }

            public int ReadByte()
            {
                if (_position == _length)
                {
                    _length = _socket.Receive(_buffer);
                    _position = 0;
                    if (_length <= 0)
                    {
                        throw new EndOfStreamException();
                    }
                }
                return _buffer[_position++];
            }

            public string ReadUntil(char end)
            {
                var text = new StringBuilder();
                for (int b = ReadByte(); b != end; b = ReadByte())
                {
                    text.Append((char)b);
                }
                return text.ToString();
            }

            public byte[] ReadExactly(int count)
            {
                byte[] data = new byte[count];
                for (int i = 0; i < count; i++)
                {
                    data[i] = (byte)ReadByte();
                }
                return data;
            }

            public byte[] ReadData()
            {
                var data = new List<byte>();
                while (data.Count < 3 || data[data.Count - 3] != '}' || data[data.Count - 2] != '\r' || data[data.Count - 1] != '\n')
                {
                    data.Add((byte)ReadByte());
                }
                return data.GetRange(0, data.Count - 3).ToArray();
            }

            /// <summary>
            /// Takes the "\r\n" after a closing brace. A driver sends it with the frame; when nothing
            /// has arrived yet, the answer follows the connection's previous frame, so no frame waits.
            /// </summary>
            public bool SkipLineEnd()
            {
                if (_position < _length || _socket.Available > 0)
                {
                    _newLine = ReadByte() == '\r';
                    if (_newLine)
                    {
                        ReadByte();
                    }
                    else
                    {
                        _position--;
                    }
                }
                return _newLine;
            }
        }

        /// <summary>
        /// Usage: BoardStandIn PORT [--set NAME=VALUE]... Serves until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            var board = new BoardStandIn();
            for (int i = 1; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--set")
                {
                    board.Set(args[i + 1]);
                }
            }
            board.Start(int.Parse(args[0]));
            Console.WriteLine("Board stand-in listening on 127.0.0.1:" + board.Port);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
