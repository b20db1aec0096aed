/*
 * Checks that FramebinConverter turns a 320×80 image into a 25,600-byte payload of one byte per
 * pixel, whether in memory, saved to a file or converted from an image file on disk. It also
 * checks that wrong sizes, a null image and blank paths are refused before any file is written.
 * The assembly attribute below runs every test in the assembly one at a time, so tests that share
 * fixed COM link numbers never overlap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using FenreNor;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class FramebinTests
{
    [Fact]
    public void GenerateFramebin_FlattensAlphaOnWhiteAndWeighsChannels()
    {
        using (var image = new Bitmap(320, 80, PixelFormat.Format32bppArgb))
        {
            // Transparent pixels are flattened onto white: the fully transparent one at (2,0)
            // gives 255, and the half-transparent red lands between opaque red's 76 and white.
            image.SetPixel(0, 0, Color.FromArgb(255, 255, 0, 0));
            image.SetPixel(1, 0, Color.FromArgb(128, 255, 0, 0));
            image.SetPixel(2, 0, Color.FromArgb(0, 0, 0, 0));
            image.SetPixel(5, 1, Color.FromArgb(255, 0, 0, 255));

            byte[] payload = FramebinConverter.GenerateFramebin(image);

            Assert.Equal(25600, payload.Length);
            Assert.Equal(76, payload[0]);
            Assert.Equal(165, payload[1]);
            Assert.Equal(255, payload[2]);
            // Pixel (5,1) sits at 1×320+5 = 325 in row-major order.
            Assert.Equal(29, payload[320 + 5]);
        }
    }

    [Fact]
    public void SaveAndConvert_WriteOneFrame()
    {
        string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string png = Path.Combine(dir, "in.png");
            using (var image = new Bitmap(320, 80, PixelFormat.Format24bppRgb))
            {
                // (319,79) is the last pixel, byte 25599; the rest of the image is black, so byte
                // 0 is 0.
                image.SetPixel(319, 79, Color.White);
                image.Save(png, ImageFormat.Png);
                FramebinConverter.SaveFramebin(image, Path.Combine(dir, "saved.bin"));
            }
            FramebinConverter.ConvertImageToFramebin(png, Path.Combine(dir, "converted.bin"));

            byte[] saved = File.ReadAllBytes(Path.Combine(dir, "saved.bin"));
            byte[] converted = File.ReadAllBytes(Path.Combine(dir, "converted.bin"));
            Assert.Equal(25600, saved.Length);
            // Converting the saved PNG must give the same bytes as saving the bitmap held in
            // memory.
            Assert.Equal(saved, converted);
            Assert.Equal(255, converted[25599]);
            Assert.Equal(0, converted[0]);
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void WrongSizesAndPathsAreRejectedBeforeWriting()
    {
        string output = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".bin");
        using (var image = new Bitmap(321, 80))
        {
            // A width of 321 throws before any file is created, as the check below confirms.
            Assert.Throws<ArgumentException>(() => FramebinConverter.SaveFramebin(image, output));
        }
        Assert.False(File.Exists(output));
        Assert.Throws<ArgumentNullException>(() => FramebinConverter.GenerateFramebin(null));
        // A path of only a space counts as invalid, like the empty path below.
        Assert.Throws<ArgumentException>(() => FramebinConverter.ConvertImageToFramebin(" ", output));
        Assert.Throws<ArgumentException>(() => FramebinConverter.SaveFramebin(new Bitmap(320, 80), ""));
    }
}
