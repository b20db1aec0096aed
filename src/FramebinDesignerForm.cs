using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Windows.Forms;

namespace FenreNor
{
    /// <summary>
    /// The design surface that FramebinConverter.ShowDesigner opens. It holds one 320x80 design,
    /// shown enlarged; the left mouse button paints white and the right one paints black, starting
    /// from black. Send Design raises SendDesignRequested with a 24 bpp copy of the design, and the
    /// status line shows each status that send reports.
    /// </summary>
    public class FramebinDesignerForm : Form
    {
        private const int Zoom = 3;

        private readonly Bitmap _design = new Bitmap(FramebinConverter.FrameWidth, FramebinConverter.FrameHeight, PixelFormat.Format24bppRgb);
        private readonly Panel _canvas = new Panel();
        private readonly Button _sendButton = new Button();
        private readonly Label _statusLabel = new Label();

        public event EventHandler<FramebinDesignSendEventArgs> SendDesignRequested;

        public FramebinDesignerForm()
        {
            Text = "FRAMEBIN Designer";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;

            _canvas.SetBounds(8, 8, FramebinConverter.FrameWidth * Zoom, FramebinConverter.FrameHeight * Zoom);
            _canvas.Paint += Canvas_Paint;
            _canvas.MouseDown += Canvas_Mouse;
            _canvas.MouseMove += Canvas_Mouse;

            Button clearButton = new Button();
            clearButton.Text = "Clear";
            clearButton.SetBounds(8, _canvas.Bottom + 8, 90, 28);
            clearButton.Click += delegate { ClearDesign(); };

            // The button stays disabled until the caller says a send delegate is attached.
            _sendButton.Text = "Send Design";
            _sendButton.SetBounds(clearButton.Right + 8, clearButton.Top, 110, 28);
            _sendButton.Enabled = false;
            _sendButton.Click += SendButton_Click;

            _statusLabel.AutoEllipsis = true;
            _statusLabel.SetBounds(_sendButton.Right + 8, clearButton.Top + 6, _canvas.Right - _sendButton.Right - 8, 20);

            ClientSize = new Size(_canvas.Right + 8, clearButton.Bottom + 8);
            Controls.AddRange(new Control[] { _canvas, clearButton, _sendButton, _statusLabel });
            ClearDesign();
        }

        public void SetSendActionAvailable(bool available)
        {
            _sendButton.Enabled = available;
        }

        private void ClearDesign()
        {
            using (Graphics graphics = Graphics.FromImage(_design))
            {
                graphics.Clear(Color.Black);
            }
            _canvas.Invalidate();
        }

        private void Canvas_Paint(object sender, PaintEventArgs e)
        {
            // Nearest-neighbour scaling keeps every design pixel a sharp square.
            e.Graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
            e.Graphics.PixelOffsetMode = PixelOffsetMode.Half;
            e.Graphics.DrawImage(_design, _canvas.ClientRectangle);
        }

        private void Canvas_Mouse(object sender, MouseEventArgs e)
        {
            Color color;
            if (e.Button == MouseButtons.Left)
            {
                color = Color.White;
            }
            else if (e.Button == MouseButtons.Right)
            {
                color = Color.Black;
            }
            else
            {
                return;
            }

            int x = e.X / Zoom;
            int y = e.Y / Zoom;
            // A drag can leave the canvas while the button is held, so points outside are skipped.
            if (x < 0 || y < 0 || x >= FramebinConverter.FrameWidth || y >= FramebinConverter.FrameHeight)
            {
                return;
            }

            _design.SetPixel(x, y, color);
            _canvas.Invalidate(new Rectangle(x * Zoom, y * Zoom, Zoom, Zoom));
        }

        private void SendButton_Click(object sender, EventArgs e)
        {
            EventHandler<FramebinDesignSendEventArgs> handler = SendDesignRequested;
            if (handler == null)
            {
                return;
            }

            // The copy is 24 bpp, the format EviyosDLL.SendBitmap converts with its luma weights.
            Bitmap copy = _design.Clone(new Rectangle(0, 0, _design.Width, _design.Height), PixelFormat.Format24bppRgb);
            FramebinDesignSendEventArgs args = new FramebinDesignSendEventArgs(copy);
            args.StatusChanged += (s, status) => ShowStatus(status.Message);
            handler(this, args);
        }

        private void ShowStatus(string message)
        {
            if (IsDisposed)
            {
                return;
            }

            // Reports may come from another thread, so they are handed to the UI thread.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(ShowStatus), message);
                return;
            }

            _statusLabel.Text = message;
        }
    }
}
