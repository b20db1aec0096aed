/*
 * Checks connecting over a serial link and over TCP, each driver's handshake frames, and refusal
 * of bad hosts, bad ports and boards that do not answer. It also checks how live traffic appears
 * in CommandLog, and that preview on a connected board keeps commands off the wire.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using FenreNor;
using Xunit;

public class TransportTests
{
    [Fact]
    public void SerialConnectRunsTheHandshakeAndDisconnects()
    {
        using (var standIn = StandInBoard.Serial(41))
        {
            var eviyos = new EviyosDLL();
            Assert.Equal(BoardError.OK, eviyos.ComportConnect(41));
            Assert.True(eviyos.IsConnected());
            // The Eviyos handshake queries opmode, mode and maxframe, in that order.
            Assert.Equal(new[] { "opmode{}", "mode{}", "maxframe{}" }, standIn.Board.Frames);
            Assert.Equal(BoardError.OK, eviyos.Disconnect());
            Assert.False(eviyos.IsConnected());

            eviyos.Dispose();
            // A disposed driver refuses to connect again.
            Assert.Equal(BoardError.CONNECTION_FAILED, eviyos.ComportConnect(41));
            // COM42 has no link.
            Assert.Equal(BoardError.CONNECTION_FAILED, new EviyosDLL().ComportConnect(42));
        }
    }

    [Fact]
    public void TcpConnectRunsTheHandshakeAndRefusesBadAddresses()
    {
        using (var standIn = new StandInBoard())
        using (var lc21 = new LC21())
        {
            Assert.Equal(BoardError.OK, lc21.TCPIPConnect("127.0.0.1", standIn.Port));
            Assert.True(lc21.IsConnected());
            // The LC21 handshake is 00RV then 00CV.
            Assert.Equal(new[] { "00RV{}", "00CV{}" }, standIn.Board.Frames);

            // A failed connect leaves the driver disconnected, even though it was connected
            // before.
            Assert.Equal(BoardError.CONNECTION_FAILED, lc21.TCPIPConnect("board.local", standIn.Port));
            Assert.False(lc21.IsConnected());
            // Ports outside 1 to 65535 fail, and so does a blank host.
            Assert.Equal(BoardError.CONNECTION_FAILED, lc21.TCPIPConnect("127.0.0.1", 0));
            Assert.Equal(BoardError.CONNECTION_FAILED, lc21.TCPIPConnect("127.0.0.1", 65536));
            Assert.Equal(BoardError.CONNECTION_FAILED, lc21.TCPIPConnect(" ", standIn.Port));
        }
    }

    [Fact]
    public void TcpDropsTheAnswerToAnUnreadSetBeforeTheNextCommand()
    {
        using (var standIn = new StandInBoard())
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            int duration = 0;
            // There is no Settle here: over TCP the unread answer to the set does not disturb the
            // read, which still gets 5.
            Assert.Equal(BoardError.OK, eviyos.SetNormalDuration(5));
            Assert.Equal(BoardError.OK, eviyos.ReadNormalDuration(ref duration));
            Assert.Equal(5, duration);
        }
    }

    [Fact]
    public void ConnectFailsWhenNothingAnswers()
    {
        // The listener accepts connections but never answers, so a handshake waits for a reply
        // that never comes.
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        int silentPort = ((IPEndPoint)silent.LocalEndpoint).Port;
        int closedPort;
        using (var standIn = new StandInBoard())
        {
            closedPort = standIn.Port;
        }
        try
        {
            using (var drv = new DRV1CH())
            using (var eviyos = new EviyosDLL())
            {
                Assert.Equal(BoardError.CONNECTION_FAILED, drv.TCPIPConnect("127.0.0.1", silentPort));
                // Eviyos reports a silent board as a read failure, while DRV1CH reports it as a
                // failed connection.
                Assert.Equal(BoardError.FAILED_TO_READ, eviyos.TCPIPConnect("127.0.0.1", silentPort));
                Assert.False(eviyos.IsConnected());
                Assert.Equal(BoardError.CONNECTION_FAILED, eviyos.TCPIPConnect("127.0.0.1", closedPort));
            }
        }
        finally
        {
            silent.Stop();
        }
    }

    [Fact]
    public void CommandLogShowsLiveTrafficWithoutSequenceCountReplies()
    {
        using (var standIn = new StandInBoard(0, "00RC=7"))
        using (var lc21 = new LC21())
        {
            var log = new List<CommandLogEventArgs>();
            lc21.CommandLog += (sender, e) => log.Add(e);
            standIn.Connect(lc21);
            int count = 0;
            Assert.Equal(BoardError.OK, lc21.ReadSequenceCount(ref count));
            Assert.Equal(7, count);

            // The connect logs a CLEAR entry first, with empty display text.
            Assert.Equal(CommandLogType.CLEAR, log[0].Type);
            Assert.Equal("", log[0].DisplayText);
            // Only handshake traffic appears; the 00RC query and its reply of 7 are left out of
            // the log.
            Assert.Equal(new[] { "TX @00RV{}", "RX @00RV{1203}", "TX @00CV{}", "RX @00CV{1.0.0.0}" },
                log.Skip(1).Select(e => e.Type + " " + e.Command.Trim()));
            Assert.DoesNotContain(log, e => e.IsSimulated);
        }
    }

    [Fact]
    public void PreviewOnALiveBoardSendsNothing()
    {
        using (var standIn = new StandInBoard())
        using (var lc21 = standIn.Connect(new LC21()))
        {
            lc21.Preview = true;
            int intensity = 0;
            lc21.SetIntensity(3, 100);
            Assert.Equal(BoardError.OK, lc21.ReadIntensity(3, ref intensity));
            // Preview gives an intensity of 255 whatever was set, and the frames stay at the two
            // handshake frames.
            Assert.Equal(255, intensity);
            Assert.Equal(2, standIn.Board.Frames.Length);
        }
    }
}
