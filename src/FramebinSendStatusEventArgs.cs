/*
 * Holds one status report; a null message becomes empty, and a null Success marks progress, not a
 * final outcome.
 */
using System;

namespace FenreNor
{
    public sealed class FramebinSendStatusEventArgs : EventArgs
    {
        public FramebinSendStatusEventArgs(string message, bool? success)
        {
            Message = message ?? string.Empty;
            Success = success;
        }

        public string Message { get; private set; }
        public bool? Success { get; private set; }
    }
}
