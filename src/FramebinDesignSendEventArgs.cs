/*
 * Wraps a bitmap for sending and records the transfer's outcome once. Progress reports raise
 * StatusChanged with a null success while no outcome is set. The first ReportSuccess or
 * ReportFailure stores its result and message under _sendStateLock and raises the event, and every
 * later report of either kind returns without effect.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;

namespace FenreNor
{
    public sealed class FramebinDesignSendEventArgs : EventArgs
    {
        private readonly object _sendStateLock = new object();
        /// <summary>
        /// Null until the first final report; once set it never changes, which is what the HasValue
        /// guards enforce.
        /// </summary>
        private bool? _transferSucceeded;
        private string _transferMessage;

        public FramebinDesignSendEventArgs(Bitmap bitmap)
        {
            Bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
        }

        public event EventHandler<FramebinSendStatusEventArgs> StatusChanged;

        public Bitmap Bitmap { get; private set; }

        public bool? TransferSucceeded
        {
            get
            {
                lock (_sendStateLock)
                {
                    return _transferSucceeded;
                }
            }
        }

        public string TransferMessage
        {
            get
            {
                lock (_sendStateLock)
                {
                    return _transferMessage;
                }
            }
        }

        [SuppressMessage("Microsoft.Performance", "CA1819:PropertiesShouldNotReturnArrays")]
        public byte[] BmpBytes
        {
            // Encodes the bitmap to BMP on each read, so every call returns a new array.
            get
            {
                using (var memoryStream = new System.IO.MemoryStream())
                {
                    Bitmap.Save(memoryStream, ImageFormat.Bmp);
                    return memoryStream.ToArray();
                }
            }
        }

        public void ReportProgress(string message)
        {
            lock (_sendStateLock)
            {
                if (_transferSucceeded.HasValue)
                {
                    return;
                }

                // The event is raised inside the lock, so a final report from another thread
                // waits for it. The lock is re-entrant, so a handler on this thread that reads
                // TransferSucceeded or reports again does not deadlock.
                RaiseStatus(message, null);
            }
        }

        public void ReportSuccess(string message = "Design successfully transferred to controller.")
        {
            lock (_sendStateLock)
            {
                if (_transferSucceeded.HasValue)
                {
                    return;
                }

                // Outcome and message are written in one locked step, so each getter sees either
                // the state before it or the state after it.
                _transferSucceeded = true;
                _transferMessage = message;
            }

            // The event is raised after the lock is released, so handlers run without holding it
            // and already see the stored outcome through the getters.
            RaiseStatus(message, true);
        }

        public void ReportFailure(string message = "Failed to send design to controller.")
        {
            lock (_sendStateLock)
            {
                if (_transferSucceeded.HasValue)
                {
                    return;
                }

                _transferSucceeded = false;
                _transferMessage = message;
            }

            RaiseStatus(message, false);
        }

        public Bitmap CreateBitmap()
        {
            // Returns an independent copy, so the caller can dispose or alter it without touching
            // Bitmap.
            return new Bitmap(Bitmap);
        }

        private void RaiseStatus(string message, bool? success)
        {
            StatusChanged?.Invoke(this, new FramebinSendStatusEventArgs(message, success));
        }

        /// <summary>
        /// Width and Height report the converter's frame size, not the dimensions of Bitmap.
        /// </summary>
        public int Width => FramebinConverter.FrameWidth;
        public int Height => FramebinConverter.FrameHeight;
    }
}
