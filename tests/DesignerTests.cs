/*
 * Exercises FramebinConverter's designer through its controls. It finds the owned designer form,
 * paints pixels by raising the canvas's mouse-down, clicks Send Design, and checks the bitmap
 * handed to the delegate and the status text. It also covers reuse of one designer per owner, a
 * disabled Send Design without a delegate, throwing delegates and invalid owners.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using FenreNor;
using Xunit;

public class DesignerTests
{
    private static FramebinDesignerForm DesignerOf(Form owner)
    {
        // Single throws unless exactly one undisposed designer is owned, so this also checks that
        // no second designer was opened.
        return owner.OwnedForms.OfType<FramebinDesignerForm>().Single(f => !f.IsDisposed);
    }

    private static Button SendButton(Form designer)
    {
        return designer.Controls.OfType<Button>().Single(b => b.Text == "Send Design");
    }

    private static string Status(Form designer)
    {
        // The designer holds one Label, its status line, so Single finds it.
        return designer.Controls.OfType<Label>().Single().Text;
    }

    private static void Press(Control control, MouseButtons button, int x, int y)
    {
        // OnMouseDown is protected, so it is called through reflection; it raises MouseDown, which
        // the canvas handles as a paint stroke.
        typeof(Control).GetMethod("OnMouseDown", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(control, new object[] { new MouseEventArgs(button, 1, x, y, 0) });
    }

    [Fact]
    public void DrawnDesignIsSentThroughTheDelegateAndItsResultShown()
    {
        using (var owner = new Form())
        {
            owner.Show();
            Bitmap sent = null;
            PixelFormat format = PixelFormat.Undefined;
            // The delegate copies the bitmap and records its format, so the checks below do not
            // rely on the bitmap passed in.
            FramebinConverter.ShowDesignerWithResult(owner, bitmap => { format = bitmap.PixelFormat; sent = new Bitmap(bitmap); return true; });
            FramebinDesignerForm designer = DesignerOf(owner);
            Panel canvas = designer.Controls.OfType<Panel>().Single();

            // With a zoom of 3, (30, 9) and (33, 9) map to design pixels (10, 3) and (11, 3). The
            // right press repaints (11, 3) black, so only (10, 3) stays white.
            Press(canvas, MouseButtons.Left, 30, 9);
            Press(canvas, MouseButtons.Left, 33, 9);
            Press(canvas, MouseButtons.Right, 33, 9);
            SendButton(designer).PerformClick();

            Assert.Equal(new Size(320, 80), sent.Size);
            Assert.Equal(PixelFormat.Format24bppRgb, format);
            Assert.Equal(Color.White.ToArgb(), sent.GetPixel(10, 3).ToArgb());
            Assert.Equal(Color.Black.ToArgb(), sent.GetPixel(11, 3).ToArgb());
            Assert.Equal("Design transfer completed successfully (SDK returned success).", Status(designer));
        }
    }

    [Fact]
    public void OneDesignerPerOwnerIsReusedAndClosingEndsTheSession()
    {
        using (var owner = new Form())
        {
            var button = new Button();
            owner.Controls.Add(button);
            owner.Show();
            int firstCalls = 0;
            FramebinConverter.ShowDesignerWithResult(owner, bitmap => { firstCalls++; return true; });
            FramebinDesignerForm designer = DesignerOf(owner);

            // A control on the same form reaches the same designer, and the newest delegate wins.
            FramebinConverter.ShowDesignerWithResult(button, bitmap => false);
            Assert.Same(designer, DesignerOf(owner));
            SendButton(designer).PerformClick();
            Assert.Equal(0, firstCalls);
            Assert.Equal("Send Design failed: SDK returned a failure result.", Status(designer));

            designer.Close();
            Assert.True(designer.IsDisposed);
            // Without a delegate, the reopened designer's Send Design stays disabled.
            FramebinConverter.ShowDesignerWithResult(owner);
            FramebinDesignerForm reopened = DesignerOf(owner);
            Assert.NotSame(designer, reopened);
            Assert.False(SendButton(reopened).Enabled);

            // Disposing the owner disposes the forms it owns, the designer included.
            owner.Dispose();
            Assert.True(reopened.IsDisposed);
        }
    }

    [Fact]
    public void FailingSendsAndBadOwnersAreReported()
    {
        using (var owner = new Form())
        {
            owner.Show();
            FramebinConverter.ShowDesigner(owner, bitmap => { throw new InvalidOperationException("port closed"); });
            FramebinDesignerForm designer = DesignerOf(owner);
            SendButton(designer).PerformClick();
            Assert.Equal("Send Design failed: port closed", Status(designer));

            FramebinConverter.ShowDesignerWithResult(owner, bitmap => { throw new InvalidOperationException("timeout"); });
            SendButton(designer).PerformClick();
            Assert.Equal("Send Design failed: timeout", Status(designer));
        }

        // These owner checks run after the using block; a null owner and a disposed one are both
        // rejected with exceptions.
        Assert.Throws<ArgumentNullException>(() => FramebinConverter.ShowDesigner((Form)null));
        var disposed = new Form();
        disposed.Dispose();
        Assert.Throws<ObjectDisposedException>(() => FramebinConverter.ShowDesignerWithResult(disposed));
    }
}
