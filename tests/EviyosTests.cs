using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using FenreNor;
using Xunit;

public class EviyosTests
{
    private const int Com = 31;

    [Fact]
    public void VersionsReadingsAndRemarks()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            string version = "";
            Assert.Equal(BoardError.OK, eviyos.ReadFirmwareVersion(ref version));
            Assert.Equal("1.0.0.0", version);
            eviyos.ReadDLLVersion(ref version);
            Assert.Equal("1.0.0.1", version);
            int temperature = 0, autoState = -1, input = -1;
            ushort voltage = 0, remarks = 0;
            Assert.Equal(BoardError.OK, eviyos.ReadTemperature(2, ref temperature));
            Assert.Equal(25, temperature);
            Assert.Equal(BoardError.OK, eviyos.ReadVoltage(1, ref voltage));
            Assert.Equal(0x0FA0, voltage);
            Assert.Equal(BoardError.OK, eviyos.ReadAutoState(ref autoState));
            Assert.Equal(BoardError.OK, eviyos.ReadInput(ref input));
            // Both start at -1, so a sum of 0 cannot come from leaving them unchanged.
            Assert.Equal(0, autoState + input);
            Assert.Equal(BoardError.OK, eviyos.SetRemarks(0x00FF, true));
            // The remark goes out as four upper-case hex digits: 0x00FF becomes 00FF and reads
            // back as 255.
            Assert.Equal("notebook{00FF}", standIn.Board.Frames.Last());
            Assert.Equal(BoardError.OK, eviyos.ReadRemarks(ref remarks));
            Assert.Equal(255, remarks);
        }
    }

    [Fact]
    public void AnErrAnswerToAVerifiedSetIsAWriteFailure()
    {
        // No serial number is given, so Connect goes over TCP.
        using (var standIn = new StandInBoard(0, "normalduration=ERR"))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            // The frame was still sent, so the failure comes from the ERR answer and not from a
            // range check.
            Assert.Equal(BoardError.FAILED_TO_WRITE, eviyos.SetNormalDuration(5, true));
            Assert.Equal("normalduration{5}", standIn.Board.Frames.Last());
        }
    }

    [Fact]
    public void OperationModeIsSetAndReadBack()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            OperationMode mode = OperationMode.INVALID;
            Assert.Equal(BoardError.OK, eviyos.SetOperationMode(OperationMode.STROBE));
            // The unverified set leaves its answer unread; the pause lets it arrive before the
            // read drops stale input.
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, eviyos.ReadOperationMode(ref mode));
            Assert.Equal(OperationMode.STROBE, mode);
            Assert.Equal(BoardError.OK, eviyos.SetOperationMode(OperationMode.TESTING, true));
            Assert.Equal(BoardError.OK, eviyos.SetOperationMode(OperationMode.POWER_OFF, true));
            Assert.Equal(BoardError.OK, eviyos.SetOperationMode(OperationMode.CONSTANT, true));
            // INVALID is refused as out of range.
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SetOperationMode(OperationMode.INVALID));
        }
    }

    [Fact]
    public void CurrentAndStartupCurrent()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            int current = 0, percentage;
            Assert.Equal(BoardError.OK, eviyos.SetCurrent(3, true));
            // The register holds 386 for a current of 3, not the value passed, and ReadCurrent
            // turns it back into 3.
            Assert.Equal("386", standIn.Board.Get("current"));
            Assert.Equal(BoardError.OK, eviyos.ReadCurrent(ref current));
            Assert.Equal(3, current);
            Assert.Equal(BoardError.OK, eviyos.SetStartupCurrent(2));
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, eviyos.ReadStartupCurrent(ref current));
            Assert.Equal(2, current);
            // A current of 2 converts to 75 percent; 4 has no percentage, and the conversion
            // reports false.
            Assert.True(EviyosDLL.TryConvertCurrentToPercentage(current, out percentage));
            Assert.Equal(75, percentage);
            Assert.False(EviyosDLL.TryConvertCurrentToPercentage(4, out percentage));
        }
    }

    [Fact]
    public void TimingAndOutput()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            Assert.Equal(BoardError.OK, eviyos.SetNormalDuration(5));
            Assert.Equal(BoardError.OK, eviyos.SetStrobeWidth(20));
            Assert.Equal(BoardError.OK, eviyos.SetStrobeDelay(30));
            Assert.Equal(BoardError.OK, eviyos.SetOutputWidth(40));
            // The four sets above were unverified; their answers must arrive before the verified
            // set drops stale input.
            StandInBoard.Settle();
            Assert.Equal(BoardError.OK, eviyos.SetOutputDelay(50, true));
            int normal = 0, width = 0, delay = 0, outputWidth = 0, outputDelay = 0;
            eviyos.ReadNormalDuration(ref normal);
            eviyos.ReadStrobeWidth(ref width);
            eviyos.ReadStrobeDelay(ref delay);
            eviyos.ReadOutputWidth(ref outputWidth);
            Assert.Equal(BoardError.OK, eviyos.ReadOutputDelay(ref outputDelay));
            Assert.Equal(new[] { 5, 20, 30, 40, 50 }, new[] { normal, width, delay, outputWidth, outputDelay });

            Assert.Equal(BoardError.OK, eviyos.SetOutput(true, true));
            Assert.Equal(BoardError.OK, eviyos.Pause(true));
            Assert.Equal(BoardError.OK, eviyos.Resume(true));
            Assert.Equal(BoardError.OK, eviyos.StrobeLighting(true));
            string[] frames = standIn.Board.Frames;
            // Booleans go out as 1, and commands without a value carry empty braces; only the last
            // four frames are compared.
            Assert.Equal(new[] { "output{1}", "pause{}", "resume{}", "strobe{}" }, frames.Skip(frames.Length - 4));
        }
    }

    [Fact]
    public void FramesAndTestImage()
    {
        using (var standIn = StandInBoard.Serial(Com, "maxframe=4"))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            int frame = 0, image = 0;
            // MaxFrame is filled by the maxframe query of the connect handshake, here 4 from the
            // preset register.
            Assert.Equal(4, eviyos.MaxFrame);
            // With MaxFrame at 4, the valid frames are 0 to 3.
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SetCurrentFrame(4));
            Assert.Equal(BoardError.OK, eviyos.SetCurrentFrame(3, true));
            Assert.Equal(BoardError.OK, eviyos.ReadCurrentFrame(ref frame));
            Assert.Equal(3, frame);
            standIn.Board.Set("maxframe=6");
            // Reading maxframe also updates the MaxFrame property, from 4 to 6.
            Assert.Equal(BoardError.OK, eviyos.ReadMaxFrame(ref frame));
            Assert.Equal(6, eviyos.MaxFrame);
            Assert.Equal(BoardError.OK, eviyos.ClearScreen(true));
            Assert.Equal(BoardError.OK, eviyos.NextFrame(true));
            Assert.Equal(BoardError.OK, eviyos.PreviousFrame(true));
            // 13 is accepted, where 14 is refused in the error-path tests.
            Assert.Equal(BoardError.OK, eviyos.SetTestImage(13, true));
            Assert.Equal(BoardError.OK, eviyos.ReadTestImage(ref image));
            Assert.Equal(13, image);
        }
    }

    [Fact]
    public void BitmapsAndDataArriveByteForByte()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        using (var gray = new Bitmap(330, 90, PixelFormat.Format24bppRgb))
        using (var mono = new Bitmap(320, 80, PixelFormat.Format24bppRgb))
        using (var indexed = new Bitmap(320, 80, PixelFormat.Format1bppIndexed))
        {
            // The 330×90 bitmap is larger than the frame and is still accepted; its payload is
            // 25,600 bytes, one per pixel of a 320×80 frame.
            gray.SetPixel(1, 0, Color.FromArgb(0, 255, 0));
            gray.SetPixel(319, 79, Color.Red);
            Assert.Equal(BoardError.OK, eviyos.SendBitmap(gray));
            mono.SetPixel(0, 0, Color.White);
            mono.SetPixel(7, 0, Color.FromArgb(200, 200, 200));
            mono.SetPixel(319, 79, Color.White);
            Assert.Equal(BoardError.OK, eviyos.SendBitmapFast(mono));
            // The data include 0x40 and 0x7D, the ASCII '@' and '}' that also delimit command
            // frames, and must arrive unchanged.
            Assert.Equal(BoardError.OK, eviyos.SendData(new List<byte> { 0x40, 0x7D, 0x00 }));
            StandInBoard.Settle();
            int frames = 0;
            Assert.Equal(BoardError.OK, eviyos.ReadMaxFrame(ref frames));

            // Payload gives the data of the sfb frame: byte 1 is pixel (1,0), the green one, and
            // byte 25599 is pixel (319,79), since 79×320+319 = 25599.
            byte[] pixels = standIn.Board.Payload("sfb");
            Assert.Equal(new byte[] { 0, 182 }, pixels.Take(2));
            Assert.Equal(25600, pixels.Length);
            Assert.Equal(54, pixels[25599]);
            // The fast path packs one bit per pixel, 25600/8 = 3200 bytes, first pixel in the top
            // bit. Pixels 0 and 7 give 0x80 + 0x01 = 0x81, and the light grey of 200 counts as lit
            // like white.
            byte[] bits = standIn.Board.Payload("sfbf");
            Assert.Equal(3200, bits.Length);
            Assert.Equal(0x81, bits[0]);
            Assert.Equal(0x01, bits[3199]);

            // An indexed bitmap is sent by its colours; its palette's colour 1 is white.
            BitmapData data = indexed.LockBits(new Rectangle(0, 0, 320, 80), ImageLockMode.WriteOnly, PixelFormat.Format1bppIndexed);
            // 0xA5 in the first byte lights pixels 0, 2, 5 and 7, and it must come through as the
            // same byte with the next eight pixels dark.
            System.Runtime.InteropServices.Marshal.WriteByte(data.Scan0, 0xA5);
            indexed.UnlockBits(data);
            Assert.Equal(BoardError.OK, eviyos.SendBitmapFast(indexed));
            StandInBoard.Settle();
            Assert.Equal(new byte[] { 0xA5, 0x00 }, standIn.Board.Payload("sfbf").Take(2));
            // Payload returns the latest frame of each kind, so sfbf now holds the indexed image
            // while dat still holds the earlier SendData bytes.
            Assert.Equal(new byte[] { 0x40, 0x7D, 0x00 }, standIn.Board.Payload("dat"));
        }
    }

    [Fact]
    public void StorageAndSdCard()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            bool enabled = false;
            Assert.Equal(BoardError.OK, eviyos.SaveEEPROM(true));
            Assert.Equal(BoardError.OK, eviyos.ReadEEPROM(true));
            Assert.Equal(BoardError.OK, eviyos.SetSDEnabled(true, true));
            Assert.Equal(BoardError.OK, eviyos.ReadSDStatus(ref enabled));
            Assert.True(enabled);
            Assert.Equal(BoardError.OK, eviyos.SetDrawingEnabled(true, true));
            // The enable flag goes out as 1.
            Assert.Equal("drawingenable{1}", standIn.Board.Frames.Last());
        }
    }

    [Fact]
    public void LensCurrentAndConnect()
    {
        using (var standIn = StandInBoard.Serial(Com))
        using (var eviyos = standIn.Connect(new EviyosDLL()))
        {
            int current = 0;
            bool connected = false;
            // 300 is accepted, while 1024 below is refused before anything is sent.
            Assert.Equal(BoardError.OK, eviyos.SetLensCurrent(300, true));
            Assert.Equal(BoardError.OK, eviyos.ReadLensCurrent(ref current));
            Assert.Equal(300, current);
            Assert.Equal(BoardError.OUT_OF_RANGE, eviyos.SetLensCurrent(1024));
            Assert.Equal(BoardError.OK, eviyos.ConnectLens(ref connected));
            Assert.True(connected);
        }
    }
}
