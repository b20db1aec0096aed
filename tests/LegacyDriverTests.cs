using System.Collections.Generic;
using System.Linq;
using FenreNor;
using Xunit;

public class LegacyDriverTests
{
    [Fact]
    public void LC16_ProbesAndSetsEachChannelSettingOverSerial()
    {
        // 21RV answers the version read made after SelectAddress(2); its 1305 reads back as
        // 1.3.0.5.
        using (var standIn = StandInBoard.Serial(61, "21RV=1305"))
        {
            var lc16 = new LC16();
            // The connect probe goes out as 01RV, before any address is chosen.
            Assert.Equal(0, lc16.ComportConnect(61));
            // After SelectAddress(2), channel 1's frames carry the prefix 21.
            lc16.SelectAddress(2);
            lc16.SetMode(1, 1);
            lc16.SetMultiplier(1, 47);
            lc16.SetConstIntensity(1, 200);
            // The delay goes out as four digits, 250 as 0250.
            lc16.SetStrobeDelay(1, 250);
            lc16.SetStrobeWidth(1, 9999);
            lc16.SetOutputDelay(1, 30);
            lc16.SetOutputWidth(1, 40);
            lc16.Strobe(1);
            lc16.SaveEEPROM();
            StandInBoard.Settle();

            var values = new[]
            {
                lc16.ReadMode(1), lc16.ReadMultiplier(1), lc16.ReadConstIntensity(1), lc16.ReadStrobeDelay(1),
                lc16.ReadStrobeWidth(1), lc16.ReadOutputDelay(1), lc16.ReadOutputWidth(1),
            };
            Assert.Equal("1 47 200 250 9999 30 40", string.Join(" ", values));
            Assert.Equal("1.3.0.5", lc16.ReadFWVersion());
            Assert.Equal(new[] { "01RV{}", "21SM{1}", "21SR{47}", "21SI{200}", "21SD{0250}" }, standIn.Board.Frames.Take(5));
            // The first eight frames are the probe and seven sets, so frames 8 and 9 are the
            // strobe and the EEPROM save.
            Assert.Equal(new[] { "21ST{}", "21EE{}" }, standIn.Board.Frames.Skip(8).Take(2));
            lc16.ComportDisconnect();
        }
    }

    [Fact]
    public void LC18_WorksOverTcpOnPort80()
    {
        using (var standIn = new StandInBoard(80, "02RM=SILENT"))
        {
            var lc18 = new LC18();
            Assert.Equal(0, lc18.TCPIPConnect("127.0.0.1"));
            lc18.SelectAddress(0);
            lc18.SetConstIntensity(2, 75);
            lc18.SetOutputWidth(2, 1234);
            StandInBoard.Settle();
            Assert.Equal(75, lc18.ReadConstIntensity(2));
            Assert.Equal(1234, lc18.ReadOutputWidth(2));
            Assert.Equal("1.2.0.3", lc18.ReadMasterFWVersion());
            Assert.Equal("1.2.0.3", lc18.ReadFWVersion());
            // A reply that does not come, or a closed link, reads as the error value.
            Assert.Equal(10000, lc18.ReadMode(2));
            lc18.TCPIPDisconnect();
            // With the link closed, a read that succeeded before now gives 10000.
            Assert.Equal(10000, lc18.ReadConstIntensity(2));
        }
    }

    [Fact]
    public void LC19_WorksOverTcpOnPort110()
    {
        // LC19 connects to port 110; 03RM gives no reply, so ReadMode(3) below gives 10000.
        using (var standIn = new StandInBoard(110, "03RM=SILENT"))
        {
            var lc19 = new LC19();
            Assert.Equal(0, lc19.TCPIPConnect("127.0.0.1"));
            lc19.SelectAddress(0);
            lc19.SetMultiplier(3, 12);
            lc19.SetStrobeDelay(3, 500);
            StandInBoard.Settle();
            Assert.Equal(12, lc19.ReadMultiplier(3));
            Assert.Equal(500, lc19.ReadStrobeDelay(3));
            Assert.Equal("1.2.0.3", lc19.ReadFWVersion());
            Assert.Equal(10000, lc19.ReadMode(3));
            lc19.TCPIPDisconnect();
            Assert.Equal(10000, lc19.ReadMultiplier(3));
        }
    }

    [Fact]
    public void LC20_SetsChannelsAndFramesOverSerial()
    {
        using (var standIn = StandInBoard.Serial(62))
        {
            var lc20 = new LC20();
            Assert.Equal(0, lc20.ComportConnect(62));
            lc20.SetMode(1);
            lc20.SetMultiplier(12, 47);
            lc20.SetConstIntensity(12, 200);
            lc20.SetStrobeIntensity(12, 300);
            lc20.SetStrobeWidth(12, 12500);
            // A five-digit delay of 99999 is accepted and reads back unchanged.
            lc20.SetStrobeDelay(12, 99999);
            lc20.SetOutputDelay(10);
            lc20.SetOutputWidth(20);
            lc20.SetNoOfFrame(12);
            lc20.SetFrameWidth(1250);
            lc20.SetFrame(12, 42);
            lc20.Strobe();
            lc20.SaveEEPROM();
            StandInBoard.Settle();

            var values = new[]
            {
                lc20.ReadMode(), lc20.ReadMultiplier(12), lc20.ReadConstIntensity(12), lc20.ReadStrobeIntensity(12),
                lc20.ReadStrobeWidth(12), lc20.ReadStrobeDelay(12), lc20.ReadOutputDelay(), lc20.ReadOutputWidth(),
                lc20.ReadNoOfFrame(), lc20.ReadFrameWidth(), lc20.ReadFrame(12),
            };
            Assert.Equal("1 47 200 300 12500 99999 10 20 12 1250 42", string.Join(" ", values));
            Assert.Equal("1.2.0.3", lc20.ReadFWVersion());
            // One handshake frame and ten sets come first; SetFrame(12, 42) goes out as 12SA with
            // five digits, while Strobe and SaveEEPROM take the 00 prefix.
            Assert.Equal(new[] { "12SA{00042}", "00ST{}", "00EE{}" }, standIn.Board.Frames.Skip(11).Take(3));
            lc20.ComportDisconnect();
        }
    }

    [Fact]
    public void PCI_ReturnMsgHoldsTheReplyToEachCommand()
    {
        using (var standIn = StandInBoard.Serial(63))
        {
            var pci = new PCI();
            // Before a connect nothing is sent and nothing read.
            pci.SetMode(1, 2);
            // Before any reply, the return message is empty.
            Assert.Equal("", pci.GetReturnMsg());
            Assert.Equal(0, pci.ComportConnect(63));
            var replies = new List<string>();
            pci.GetVer();
            // GetReturnMsg holds only the latest reply, so it is read right after each command.
            replies.Add(pci.GetReturnMsg());
            pci.SetMode(1, 2);
            replies.Add(pci.GetReturnMsg());
            pci.GetVer();
            replies.Add(pci.GetReturnMsg());
            pci.SetStrobeIntensity(1, 200);
            pci.SetConstIntensity(1, 15);
            pci.SetStrobeConstIntensity(1, 255);
            pci.SetStrobeDelay(1, 75);
            pci.SetStrobeWidth(1, 9999);
            pci.SetOutputDelay(1, 10);
            pci.SetOutputWidth(1, 0);
            pci.Strobe(12);
            // After the run of sets, only the strobe's reply, @ST{OK}, is left.
            replies.Add(pci.GetReturnMsg());

            Assert.Equal(new[] { "@VER{1203}", "@1WM{OK}", "@VER{1203}", "@ST{OK}" }, replies);
            // The connect sent no frames, so the three skipped frames are VER, WM and VER.
            // Intensities go out as two hex digits (200 → C8, 15 → 0F) and times as four decimal
            // digits (75 → 0075). A width of 0 goes out as 0001, and strobe channel 12 goes out as
            // hex C.
            Assert.Equal(new[] { "1WS{C8}", "1WC{0F}", "1CS{FF}", "1ML{0075}", "1MD{9999}", "1MT{0010}", "1MO{0001}", "ST{C}" },
                standIn.Board.Frames.Skip(3));
            pci.ComportDisconnect();
        }
    }
}
