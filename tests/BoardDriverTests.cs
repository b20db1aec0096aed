/*
 * Drives each board driver against a board created through StandInBoard.Serial: a run of sets,
 * then reads, then the recorded Frames are matched against the exact command codes and payloads.
 * BoardStandIn answers an R code from its register and stores an S code's payload under the
 * matching R name. Any other frame's payload is kept for a later empty-payload read, so each
 * read-back shows that the set and read commands meet on one register. Extra NAME=VALUE entries
 * passed on creation seed what reads that no set touches return.
 */
using System.Linq;
using System.Threading;
using FenreNor;
using Xunit;

public class BoardDriverTests
{
    /// <summary>
    /// The rows cover the board answering 00CV with a version or with ERR. With ERR the setters use
    /// 00S codes in which output width and delay share 00SW and 00SD with strobe width and delay.
    /// The later strobe sets overwrite them, so the reads return 180 170 instead of 150 160.
    /// </summary>
    [Theory]
    [InlineData("1.0.0.0", "00SH 00SY 01SM 01SI 01SX 01SS 01SD 01SW 01SF 00LC 00ST 00LL 00SE", "150 160")]
    [InlineData("ERR", "00SW 00SD 00SM 00SI 00SX 00SS 00SD 00SW 00SF 00SA 00ST 00LL 00SE", "180 170")]
    public void DRV1CH_UsesTheCommandSetItDetectsForEverySetting(string protocol, string codes, string output)
    {
        using (var standIn = StandInBoard.Serial(51, "00CV=" + protocol))
        using (var drv = standIn.Connect(new DRV1CH()))
        {
            drv.SetOutputWidth(150);
            drv.SetOutputDelay(160);
            drv.SetMode(1);
            drv.SetConstIntensity(4000);
            drv.SetMaxIntensity(4001);
            drv.SetStrobeIntensity(4002);
            drv.SetStrobeDelay(170);
            drv.SetStrobeWidth(180);
            drv.SetStrobeOff(190);
            drv.SetLensCurrent(1023);
            drv.StrobeLighting();
            // Frames[13] is this Login frame: two leading frames plus the eleven sets before it
            // give index 2 + 11.
            drv.Login();
            drv.SaveEEPROM();
            // Settle sits between the sets and the reads, so the read-backs see the registers the
            // sets wrote.
            StandInBoard.Settle();

            var values = new int[10];
            bool lens = false;
            drv.ReadOutputWidth(ref values[0]);
            drv.ReadOutputDelay(ref values[1]);
            drv.ReadMode(ref values[2]);
            drv.ReadConstIntensity(ref values[3]);
            drv.ReadMaxIntensity(ref values[4]);
            drv.ReadStrobeIntensity(ref values[5]);
            drv.ReadStrobeDelay(ref values[6]);
            drv.ReadStrobeWidth(ref values[7]);
            drv.ReadStrobeOff(ref values[8]);
            // Only the last read and ConnectLens are asserted for OK; the other reads are checked
            // through the joined values string.
            Assert.Equal(BoardError.OK, drv.ReadLensCurrent(ref values[9]));
            Assert.Equal(BoardError.OK, drv.ConnectLens(ref lens));

            Assert.True(lens);
            // Substring(0, 4) keeps just the command code, so the payloads of these thirteen
            // frames are not compared here.
            Assert.Equal(codes, string.Join(" ", standIn.Board.Frames.Skip(2).Take(13).Select(f => f.Substring(0, 4))));
            Assert.Equal(output + " 1 4000 4001 4002 170 180 190 1023", string.Join(" ", values));
            Assert.Equal("00LL{249320}", standIn.Board.Frames[13]);
        }
    }

    [Fact]
    public void LC21_MasterSettings()
    {
        // No set touches 00RC, 00RB or 00RN; they supply the last three read-backs, 7 2 26.
        using (var standIn = StandInBoard.Serial(52, "00RC=7", "00RB=2", "00RN=26"))
        using (var lc21 = standIn.Connect(new LC21()))
        {
            lc21.SetOutputWidth(150);
            lc21.SetOutputDelay(160);
            lc21.SetFrameCount(5);
            lc21.SetFrameDelay(170);
            lc21.SetSequenceResetTimer(180);
            lc21.SetSettings(3);
            lc21.SetPWMIntensity(200);
            StandInBoard.Settle();
            var values = new int[10];
            lc21.ReadOutputWidth(ref values[0]);
            lc21.ReadOutputDelay(ref values[1]);
            lc21.ReadFrameCount(ref values[2]);
            lc21.ReadFrameDelay(ref values[3]);
            lc21.ReadSequenceResetTimer(ref values[4]);
            lc21.ReadSettings(ref values[5]);
            lc21.ReadPWMIntensity(ref values[6]);
            lc21.ReadSequenceCount(ref values[7]);
            lc21.ReadMaxBoards(ref values[8]);
            Assert.Equal(BoardError.OK, lc21.ReadMaxChannelsPerBoard(ref values[9]));
            Assert.Equal("150 160 5 170 180 3 200 7 2 26", string.Join(" ", values));

            // The value starts at -1, so the 0 asserted below shows the read wrote it.
            // BoardStandIn sets an R register to 0 when its S code arrives with an empty payload.
            int value = -1;
            lc21.ResetSequenceCount();
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, lc21.ReadSequenceCount(ref value));
            Assert.Equal(0, value);
            Assert.Equal(BoardError.OK, lc21.ReadErrorFlags(ref value));
            lc21.ResetError();
            lc21.SetFrameWidth(2, 150);
            StandInBoard.Settle();
            // SetFrameWidth(2, 150) goes out as 00SZ{2150}, which BoardStandIn stores under 00RZ
            // whatever the frame number, so only this read's OK result is checked.
            Assert.Equal(BoardError.OK, lc21.ReadFrameWidth(2, ref value));
            lc21.EnableOutput();
            lc21.DisableOutput();
            lc21.ClearStrobe();
            lc21.TurnAllOn();
            lc21.TurnAllOff();
            lc21.SaveMasterEEPROM();
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, lc21.ReadMaxBoards(ref value));
            // The last frame is the final ReadMaxBoards, so Skip(Length - 11).Take(10) picks the
            // ten before it, from ReadErrorFlags through SaveMasterEEPROM.
            string[] frames = standIn.Board.Frames;
            Assert.Equal(new[] { "00EF{}", "00CF{}", "00SZ{2150}", "00RZ{2}", "00MO{}", "00MF{}", "00CS{}", "00TO{}", "00TF{}", "00EE{}" },
                frames.Skip(frames.Length - 11).Take(10));
        }
    }

    [Fact]
    public void LC21_ChannelSettings()
    {
        // The channel number becomes the two-digit prefix of each code, so channel 3 uses 03
        // codes; 03RV seeds the slave firmware version.
        using (var standIn = StandInBoard.Serial(53, "03RV=1.8.0.1"))
        using (var lc21 = standIn.Connect(new LC21()))
        {
            lc21.SetMode(3, 1);
            lc21.SetMultiplier(3, 10);
            lc21.SetIntensity(3, 255);
            lc21.SetStrobeWidth(3, 9999);
            lc21.SetStrobeDelay(3, 20);
            lc21.SetSequence(3, 4);
            // StrobeLighting(0) goes out as 00ST and StrobeLighting(3) as 03ST, as the frame list
            // below expects.
            lc21.StrobeLighting(0);
            lc21.StrobeLighting(3);
            lc21.SaveSlaveEEPROM(3);
            StandInBoard.Settle();
            string version = "";
            var values = new int[6];
            Assert.Equal(BoardError.OK, lc21.ReadSlaveFirmwareVersion(3, ref version));
            lc21.ReadMode(3, ref values[0]);
            lc21.ReadMultiplier(3, ref values[1]);
            lc21.ReadIntensity(3, ref values[2]);
            lc21.ReadStrobeWidth(3, ref values[3]);
            lc21.ReadStrobeDelay(3, ref values[4]);
            Assert.Equal(BoardError.OK, lc21.ReadSequence(3, ref values[5]));

            Assert.Equal("1.8.0.1", version);
            Assert.Equal("1 10 255 9999 20 4", string.Join(" ", values));
            Assert.Equal(new[] { "03SM{1}", "03SR{10}", "03SI{255}", "03SW{9999}", "03SD{20}", "03SA{4}", "00ST{}", "03ST{}", "03EE{}" },
                standIn.Board.Frames.Skip(2).Take(9));
        }
    }

    [Fact]
    public void LC21_LensAndMotorizedLens()
    {
        // 00MA=0001 makes the motorized lens status read non-zero at first. @00MX{2} and @00MN{3}
        // are looked up as registers 00MX2 and 00MN3, giving max focus 900 and min iris 5.
        using (var standIn = StandInBoard.Serial(54, "00MA=0001", "00MX2=900", "00MN3=5"))
        using (var lc21 = standIn.Connect(new LC21()))
        {
            bool success = false;
            int current = 0;
            Assert.Equal(BoardError.OK, lc21.ConnectLens(ref success));
            Assert.True(success);
            lc21.SetLensCurrent(500);
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, lc21.ReadLensCurrent(ref current));
            Assert.Equal(500, current);

            // The lens reports busy until after the connect's first status read; the connect waits.
            new Timer(state => standIn.Board.Set("00MA=0000"), null, 1500, Timeout.Infinite);
            // ConnectMotorizedLens has to read 00MA again after the timer clears it, which the
            // count of more than one 00MA{} frame confirms.
            Assert.Equal(BoardError.OK, lc21.ConnectMotorizedLens(ref success));
            Assert.True(success);
            Assert.True(standIn.Board.Frames.Count(f => f == "00MA{}") > 1);

            Assert.Equal(BoardError.OK, lc21.SetMotorizedLensZoom(100));
            Assert.Equal(BoardError.OK, lc21.SetMotorizedLensFocus(200));
            Assert.Equal(BoardError.OK, lc21.SetMotorizedLensIris(300));
            Assert.Equal(BoardError.OK, lc21.SetMotorizedLensOptical(400));
            StandInBoard.Settle();
            var values = new int[7];
            // Status starts at 1 so that reading 0 shows the read wrote it. Capability 0x1F is the
            // power-on 00MC value 001F read as hex, and temperature 30 is the power-on 00MT.
            ushort capability = 0, status = 1;
            lc21.ReadMotorizedLensZoom(ref values[0]);
            lc21.ReadMotorizedLensFocus(ref values[1]);
            lc21.ReadMotorizedLensIris(ref values[2]);
            lc21.ReadMotorizedLensOptical(ref values[3]);
            lc21.ReadMotorizedLensTemp(ref values[4]);
            lc21.ReadMotorizedLensMaxFocus(ref values[5]);
            Assert.Equal(BoardError.OK, lc21.ReadMotorizedLensMinIris(ref values[6]));
            Assert.Equal("100 200 300 400 30 900 5", string.Join(" ", values));
            Assert.Equal(BoardError.OK, lc21.ReadMotorizedLensCapability(ref capability));
            Assert.Equal(BoardError.OK, lc21.ReadMotorizedLensStatus(ref status));
            Assert.Equal(0x1F, capability);
            Assert.Equal(0, status);
            Assert.Contains("00MX{2}", standIn.Board.Frames);
            Assert.Contains("00MN{3}", standIn.Board.Frames);
        }
    }

    [Fact]
    public void LC21RSLL_ConnectLensModesAndChannels()
    {
        // 00RM=1 is read back by ReadSystemMode as the second value, while SetMode(2, 2) goes to
        // channel 2 and reads back as 2.
        using (var standIn = StandInBoard.Serial(55, "00RM=1"))
        using (var rsll = standIn.Connect(new LC21RSLL()))
        {
            bool lens = false;
            Assert.Equal(BoardError.OK, rsll.ConnectLens(ref lens));
            Assert.True(lens);
            rsll.SetLensCurrent(700);
            rsll.EnableOutput();
            rsll.DisableOutput();
            rsll.SetMode(2, 2);
            rsll.SetIntensity(2, 1023);
            rsll.SetStrobeWidth(2, 30);
            rsll.SetStrobeDelay(2, 40);
            rsll.StrobeLighting(2);
            rsll.SaveEEPROM();
            StandInBoard.Settle();
            var values = new int[6];
            rsll.ReadLensCurrent(ref values[0]);
            rsll.ReadSystemMode(ref values[1]);
            rsll.ReadMode(2, ref values[2]);
            rsll.ReadIntensity(2, ref values[3]);
            rsll.ReadStrobeWidth(2, ref values[4]);
            Assert.Equal(BoardError.OK, rsll.ReadStrobeDelay(2, ref values[5]));
            Assert.Equal("700 1 2 1023 30 40", string.Join(" ", values));
            // Indices 3–4 come from EnableOutput and DisableOutput. Indices 9–10 come from
            // StrobeLighting(2) and SaveEEPROM, after the four channel setters.
            Assert.Equal(new[] { "00MO{}", "00MF{}" }, standIn.Board.Frames.Skip(3).Take(2));
            Assert.Equal(new[] { "02ST{}", "00SE{}" }, standIn.Board.Frames.Skip(9).Take(2));
        }
    }
}
