using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace FenreNor
{
    /// <summary>
    /// Helpers for authoring FRAMEBIN payloads and reviewing them through <see cref="FramebinDesignerForm"/>.
    /// </summary>
    public static class FramebinConverter
    {
        /// <summary>
        /// Must match the device frame geometry. 320*80 gives a FrameByteCount of 25,600 bytes.
        /// </summary>
        public const int FrameWidth = 320;
        public const int FrameHeight = 80;
        public const int FrameByteCount = FrameWidth * FrameHeight;

        /// <summary>
        /// Tracks one open designer per owner key, so the handlers attached to it can be detached
        /// later.
        /// </summary>
        private sealed class DesignerSession
        {
            public FramebinDesignerForm Designer;
            public EventHandler<FramebinDesignSendEventArgs> SendHandler;
            public EventHandler OwnerDisposedHandler;
        }

        /// <summary>
        /// Touched only from the UI thread, which ShowDesignerCore enforces, so it is used without
        /// locking.
        /// </summary>
        private static readonly Dictionary<Control, DesignerSession> OpenDesigners =
            new Dictionary<Control, DesignerSession>();

        /// <summary>
        /// Opens the design surface on the WinForms UI thread while remaining alive independently of this call stack.
        /// </summary>
        /// <param name="owner">
        /// The form that owns the designer surface. The owner must be on the WinForms UI thread.
        /// </param>
        public static void ShowDesigner(Form owner, Action<Bitmap> sendBitmap = null)
        {
            ShowDesigner((Control)owner, sendBitmap);
        }

        /// <summary>
        /// Opens the design surface on the owner's UI thread while remaining alive independently of this call stack.
        /// </summary>
        /// <param name="owner">
        /// The control that owns the designer surface. The owner must be on the WinForms UI thread and may be any <see cref="Control"/>; the owning form is used for placement.
        /// </param>
        public static void ShowDesigner(Control owner, Action<Bitmap> sendBitmap = null)
        {
            if (sendBitmap == null)
            {
                ShowDesignerCore(owner, null);
                return;
            }

            // The caller's void delegate gives no result, so success here only means no exception
            // was thrown.
            ShowDesignerCore(owner, (sender, e) =>
            {
                e.ReportProgress("Sending design to controller...");
                try
                {
                    sendBitmap(e.Bitmap);
                    e.ReportSuccess("SendBitmap call completed without error (device acknowledgement not verified).");
                }
                catch (Exception ex)
                {
                    e.ReportFailure("Send Design failed: " + ex.Message);
                }
            });
        }

        /// <summary>
        /// Opens the design surface with a result-aware send delegate.
        /// </summary>
        /// <param name="sendBitmap">Return <c>true</c> only after the SDK reports a successful transfer.</param>
        public static void ShowDesignerWithResult(Form owner, Func<Bitmap, bool> sendBitmap = null)
        {
            ShowDesignerWithResult((Control)owner, sendBitmap);
        }

        /// <summary>
        /// Opens the design surface with a result-aware send delegate.
        /// </summary>
        /// <param name="sendBitmap">Return <c>true</c> only after the SDK reports a successful transfer.</param>
        public static void ShowDesignerWithResult(Control owner, Func<Bitmap, bool> sendBitmap = null)
        {
            if (sendBitmap == null)
            {
                ShowDesignerCore(owner, null);
                return;
            }

            ShowDesignerCore(owner, (sender, e) =>
            {
                e.ReportProgress("Sending design to controller...");
                try
                {
                    if (sendBitmap(e.Bitmap))
                    {
                        e.ReportSuccess("Design transfer completed successfully (SDK returned success).");
                    }
                    else
                    {
                        e.ReportFailure("Send Design failed: SDK returned a failure result.");
                    }
                }
                catch (Exception ex)
                {
                    e.ReportFailure("Send Design failed: " + ex.Message);
                }
            });
        }

        private static void ShowDesignerCore(Control owner, EventHandler<FramebinDesignSendEventArgs> sendHandler)
        {
            if (owner == null)
            {
                throw new ArgumentNullException("owner");
            }
            if (owner.IsDisposed || owner.Disposing)
            {
                throw new ObjectDisposedException("owner");
            }
            // The static session dictionary and the form operations rely on running on the UI
            // thread.
            if (owner.InvokeRequired)
            {
                throw new InvalidOperationException("ShowDesigner must be called on the WinForms UI thread.");
            }

            Form hostForm = owner as Form ?? owner.FindForm();
            if (hostForm != null)
            {
                if (hostForm.IsDisposed || hostForm.Disposing)
                {
                    throw new ObjectDisposedException("hostForm");
                }
                if (hostForm.InvokeRequired)
                {
                    throw new InvalidOperationException("ShowDesigner must be called on the WinForms UI thread.");
                }
            }

            // Sessions are keyed by the owning form when one exists. Controls on the same form
            // therefore share and reuse one designer.
            Control ownerKey = hostForm ?? owner;
            DesignerSession existingSession;
            if (OpenDesigners.TryGetValue(ownerKey, out existingSession))
            {
                // Reusing a live designer swaps its send handler. Handlers are never stacked, so
                // one click sends once with the latest delegate.
                if (existingSession.Designer != null &&
                    !existingSession.Designer.IsDisposed &&
                    !existingSession.Designer.Disposing)
                {
                    if (existingSession.SendHandler != null)
                    {
                        existingSession.Designer.SendDesignRequested -= existingSession.SendHandler;
                    }

                    if (sendHandler != null)
                    {
                        existingSession.Designer.SendDesignRequested += sendHandler;
                    }

                    // A null handler is stored too, so a later reopen or close does not detach a
                    // stale delegate.
                    existingSession.SendHandler = sendHandler;
                    existingSession.Designer.SetSendActionAvailable(sendHandler != null);

                    if (existingSession.Designer.WindowState == FormWindowState.Minimized)
                    {
                        existingSession.Designer.WindowState = FormWindowState.Normal;
                    }

                    existingSession.Designer.BringToFront();
                    existingSession.Designer.Activate();
                    return;
                }

                // The previous designer is no longer usable. Remove the stale tracking record before
                // falling through so the same host can safely reopen the surface.
                ownerKey.Disposed -= existingSession.OwnerDisposedHandler;
                if (existingSession.SendHandler != null &&
                    existingSession.Designer != null &&
                    !existingSession.Designer.IsDisposed)
                {
                    existingSession.Designer.SendDesignRequested -= existingSession.SendHandler;
                }

                OpenDesigners.Remove(ownerKey);
            }

            FramebinDesignerForm designer = new FramebinDesignerForm();
            DesignerSession session = new DesignerSession();
            session.Designer = designer;
            session.SendHandler = sendHandler;
            Action removeSession = delegate
            {
                DesignerSession currentSession;
                // Remove only if this exact session is still registered. A newer session for the
                // same owner must not be dropped by an older form's close.
                if (OpenDesigners.TryGetValue(ownerKey, out currentSession) &&
                    object.ReferenceEquals(currentSession, session))
                {
                    OpenDesigners.Remove(ownerKey);
                }
            };
            // Disposing the owner also disposes its designer. A dispose raises no FormClosed, so
            // the session is removed here as well.
            session.OwnerDisposedHandler = delegate
            {
                removeSession();
                if (!designer.IsDisposed && !designer.Disposing)
                {
                    designer.Dispose();
                }
            };

            if (sendHandler != null)
            {
                designer.SendDesignRequested += sendHandler;
            }
            designer.SetSendActionAvailable(sendHandler != null);
            ownerKey.Disposed += session.OwnerDisposedHandler;
            designer.FormClosed += delegate
            {
                removeSession();
                ownerKey.Disposed -= session.OwnerDisposedHandler;
                if (session.SendHandler != null)
                {
                    designer.SendDesignRequested -= session.SendHandler;
                }
            };
            // The session is registered before Show so that the FormClosed cleanup can find it.
            OpenDesigners[ownerKey] = session;

            try
            {
                if (hostForm != null)
                {
                    designer.Show(hostForm);
                }
                else
                {
                    designer.Show();
                }
            }
            catch
            {
                // If Show throws, the registration and handlers are undone so the next call starts
                // fresh instead of reusing a broken designer.
                OpenDesigners.Remove(ownerKey);
                ownerKey.Disposed -= session.OwnerDisposedHandler;
                if (session.SendHandler != null)
                {
                    designer.SendDesignRequested -= session.SendHandler;
                }
                designer.Dispose();
                throw;
            }
        }

        /// <summary>
        /// Converts a 320x80 bitmap into a FRAMEBIN payload.
        /// </summary>
        /// <param name="image">Bitmap sized 320x80 with any GDI+ pixel format. Alpha is flattened over white before grayscale conversion.</param>
        /// <returns>Exactly 25,600 bytes stored row by row, left to right within each row.</returns>
        public static byte[] GenerateFramebin(Bitmap image)
        {
            if (image == null)
            {
                throw new ArgumentNullException("image");
            }

            // The size must match exactly. Unlike SendBitmap, oversized images are rejected, not
            // cropped.
            if (image.Width != FrameWidth || image.Height != FrameHeight)
            {
                throw new ArgumentException(
                    string.Format(
                        "FRAMEBIN requires exactly {0} x {1} pixels (received {2} x {3}).",
                        FrameWidth,
                        FrameHeight,
                        image.Width,
                    image.Height),
                    "image");
            }

            byte[] result = new byte[FrameByteCount];
            int writeIndex = 0;
            for (int y = 0; y < FrameHeight; y++)
            {
                for (int x = 0; x < FrameWidth; x++)
                {
                    Color pixel = image.GetPixel(x, y);
                    int compositedRed = FlattenChannelOnWhite(pixel.R, pixel.A);
                    int compositedGreen = FlattenChannelOnWhite(pixel.G, pixel.A);
                    int compositedBlue = FlattenChannelOnWhite(pixel.B, pixel.A);
                    // Rec. 601 weights, truncated. For example, opaque red (255,0,0) gives 76. The
                    // clamp guards against float drift at the ends of the range.
                    int grayscale = (int)((0.299d * compositedRed) + (0.587d * compositedGreen) + (0.114d * compositedBlue));
                    if (grayscale < 0)
                    {
                        grayscale = 0;
                    }
                    else if (grayscale > 255)
                    {
                        grayscale = 255;
                    }
                    // The output is row-major, one byte per pixel, with index y*320+x.
                    result[writeIndex++] = (byte)grayscale;
                }
            }

            return result;
        }

        private static int FlattenChannelOnWhite(int channel, int alpha)
        {
            // GDI+ pixels may carry alpha even in *Rgb formats. Compose each 8-bit
            // color channel over opaque white before grayscale conversion.
            if (alpha == 255)
            {
                return channel;
            }
            if (alpha == 0)
            {
                return 255;
            }

            // Source-over compositing on white. For example, channel 0 at alpha 128 gives
            // 255-255*0.502, which is 127.
            double alpha01 = alpha / 255.0d;
            return (int)Math.Round(255.0d - ((255.0d - channel) * alpha01), MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Converts a source image to grayscale and writes FRAMEBIN bytes to <paramref name="outputPath"/>.
        /// </summary>
        /// <param name="imagePath">Path to any image GDIPlus can open. Source size and aspect ratio are not modified.</param>
        /// <param name="outputPath">Destination file receiving exactly 25,600 bytes.</param>
        public static void ConvertImageToFramebin(string imagePath, string outputPath)
        {
            if (string.IsNullOrWhiteSpace(imagePath))
            {
                throw new ArgumentException("An input image path is required.", "imagePath");
            }
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("An output framebin path is required.", "outputPath");
            }

            // The bitmap is disposed after conversion, which also releases the lock GDI+ keeps on
            // the source file.
            using (Bitmap source = new Bitmap(imagePath))
            {
                SaveFramebin(source, outputPath);
            }
        }

        /// <summary>
        /// Converts an in-memory bitmap to grayscale and writes FRAMEBIN bytes to <paramref name="outputPath"/>.
        /// </summary>
        /// <param name="image">Bitmap sized exactly 320x80.</param>
        /// <param name="outputPath">Destination file receiving exactly 25,600 bytes.</param>
        public static void SaveFramebin(Bitmap image, string outputPath)
        {
            if (string.IsNullOrWhiteSpace(outputPath))
            {
                throw new ArgumentException("An output framebin path is required.", "outputPath");
            }

            // Conversion runs before any file is written, so an invalid image leaves the output
            // path untouched.
            byte[] payload = GenerateFramebin(image);
            File.WriteAllBytes(outputPath, payload);
        }
    }
}
