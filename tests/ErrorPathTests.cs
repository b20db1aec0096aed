using System;
using System.Linq;
using System.Threading.Tasks;
using FenreNor;
using Xunit;

public class ErrorPathTests
{
    [Fact]
    public void OutOfRangeValuesAndInvalidChannelsSendNothing()
    {
        using (var standIn = StandInBoard.Serial(71))
        using (var lc21 = standIn.Connect(new LC21()))
        using (var rsll = new LC21RSLL())
        using (var drv = new DRV1CH())
        using (var eviyos = new EviyosDLL())
        {
            int value = 0;
            // Each of these out-of-range or bad-channel calls returns without sending a frame.
            lc21.SetIntensity(1, 256);
            lc21.SetMultiplier(1, 0);
            lc21.SetMode(0, 1);
            lc21.SetStrobeWidth(41, 10);
            lc21.SetLensCurrent(1024);
            Assert.Equal(BoardError.FAILED_TO_WRITE, lc21.ReadIntensity(41, ref value));
            // The two frames are the LC21 handshake (00RV and 00CV), so none of the five sets and
            // not the channel-41 read went out.
            Assert.Equal(2, standIn.Board.Frames.Length);
            // Channel 0 is accepted for strobing, unlike SetMode's channel 0, and goes out as
            // 00ST.
            lc21.StrobeLighting(0);
            // The strobe's answer is never read; the pause lets it arrive before ReadMaxBoards
            // drops stale input and waits for its own reply.
            StandInBoard.Settle();
            lc21.ReadMaxBoards(ref value);
            Assert.Equal(new[] { "00ST{}", "00RB{}" }, standIn.Board.Frames.Skip(2));

            // The same link serves three more drivers, and each connect adds only its handshake
            // frames to the count.
            standIn.Connect(rsll);
            rsll.SetMode(1, 3);
            rsll.SetIntensity(1, 1024);
            rsll.StrobeLighting(0);
            Assert.Equal(BoardError.FAILED_TO_WRITE, rsll.ReadMode(0, ref value));
            standIn.Connect(drv);
            drv.SetConstIntensity(4096);
            drv.SetMode(2);
            drv.SetOutputWidth(-1);
            standIn.Connect(eviyos);
            // The Eviyos range checks report OUT_OF_RANGE rather than FAILED_TO_WRITE; a bitmap
            // one pixel too narrow and a null byte array are refused the same way.
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SetNormalDuration(10000));
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SetCurrent(-1));
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SetTestImage(14));
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.ReadTemperature(3, ref value));
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SendBitmap(new System.Drawing.Bitmap(319, 80)));
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SendData((byte[])null));
            // Only the three handshakes reached the board after that.
            Assert.Equal(4 + 1 + 2 + 3, standIn.Board.Frames.Length);
        }
    }

    [Fact]
    public void ErrorAndMalformedRepliesFailTheRead()
    {
        // The preset registers give ERR for the firmware, non-hex text for the remarks, and bad
        // answers for the LC21 channel-3 intensity and strobe width reads.
        using (var standIn = StandInBoard.Serial(72, "firmware=ERR", "notebook=XYZ", "opmode=5", "03RI=ERR", "03RW=abc"))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        using (var lc21 = standIn.Connect(new LC21()))
        {
            string version = "";
            ushort remarks = 0;
            int value = 0;
            OperationMode mode = OperationMode.CONSTANT;
            Assert.Equal(BoardError.FAILED_TO_READ, eviyos.ReadFirmwareVersion(ref version));
            Assert.Equal(BoardError.FAILED_TO_READ, eviyos.ReadRemarks(ref remarks));
            // An opmode of 5 still parses: the read succeeds and reports INVALID, while opmode 21
            // below fails the read outright.
            Assert.Equal(BoardError.OK, eviyos.ReadOperationMode(ref mode));
            Assert.Equal(OperationMode.INVALID, mode);
            standIn.Board.Set("opmode=21");
            Assert.Equal(BoardError.FAILED_TO_READ, eviyos.ReadOperationMode(ref mode));
            // With a valid opmode in place, the ERR from normalmode makes the verified STROBE set
            // report a write failure.
            standIn.Board.Set("opmode=2");
            standIn.Board.Set("normalmode=ERR");
            Assert.Equal(BoardError.FAILED_TO_WRITE, eviyos.SetOperationMode(OperationMode.STROBE, true));
            Assert.Equal(BoardError.FAILED_TO_READ, lc21.ReadIntensity(3, ref value));
            Assert.Equal(BoardError.FAILED_TO_READ, lc21.ReadStrobeWidth(3, ref value));
        }
    }

    [Fact]
    public async Task FailedHandshakesRefuseTheConnection()
    {
        // 00RV answers ERR and 01RV answers 12; none of the drivers below gets a handshake it
        // accepts.
        using (var standIn = StandInBoard.Serial(73, "00RV=ERR", "01RV=12"))
        {
            Assert.Equal(BoardError.CONNECTION_FAILED, new DRV1CH().ComportConnect(73));
            Assert.Equal(BoardError.CONNECTION_FAILED, new LC21RSLL().ComportConnect(73));
            // The legacy drivers return 1 for a failed connect and 0 for success.
            Assert.Equal(1, new LC16().ComportConnect(73));
            Assert.Equal(1, new LC20().ComportConnect(73));
            // No link exists for COM74 at all.
            Assert.Equal(1, new LC16().ComportConnect(74));
            Assert.Equal(1, new LC18().TCPIPConnect("127.0.0.1"));
        }

        // A port where nothing answers the probe fails the connect instead of waiting for ever.
        using (var standIn = StandInBoard.Serial(76, "01RV=SILENT"))
        {
            var connects = new Func<int, byte>[] { new LC16().ComportConnect, new LC18().ComportConnect, new LC19().ComportConnect };
            foreach (Func<int, byte> connect in connects)
            {
                // Running the connect on a pool thread lets the test give up after five seconds
                // instead of hanging.
                Task<byte> probe = Task.Run(() => connect(76));
                // WhenAny hands back the probe task only if it finished before the delay did.
                Assert.Same(probe, await Task.WhenAny(probe, Task.Delay(5000)));
                Assert.Equal(1, await probe);
            }
        }
    }

    [Fact]
    public void LC21OfTheOldProtocolUsesTheOlderCodesAndALensMayDecline()
    {
        // 00CV answers ERR, which this LC21 still accepts at connect, and 00MI=0 makes the lens
        // decline.
        using (var standIn = StandInBoard.Serial(75, "00CV=ERR", "00MI=0"))
        using (var lc21 = standIn.Connect(new LC21()))
        {
            int value = 0;
            bool success = true;
            lc21.SetMultiplier(1, 2);
            lc21.SetOutputWidth(5);
            lc21.SetLensCurrent(6);
            lc21.SaveMasterEEPROM();
            lc21.ResetError();
            // The pause lets the unread answers to the sets arrive before the reads drop stale
            // input.
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, lc21.ReadErrorFlags(ref value));
            Assert.Equal(BoardError.OK, lc21.ReadLensCurrent(ref value));
            Assert.Equal(6, value);
            // After the two handshake frames, the channel-1 multiplier goes out as 01SU and the
            // other settings use the 00 prefix.
            Assert.Equal(new[] { "01SU{2}", "00SW{5}", "00SA{6}", "00SE{}", "00SY{}", "00RY{}", "00RA{}" },
                standIn.Board.Frames.Skip(2));
            Assert.Equal(BoardError.CONNECTION_FAILED, lc21.ConnectMotorizedLens(ref success));
            Assert.False(success);
        }
    }
}
