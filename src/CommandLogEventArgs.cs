using System;

namespace FenreNor
{
    /// <summary>
    /// DLL eventleriyle yayınlanan log verisinin standart formatı.
    /// Command alanı gerçek protokol komutu ya da bilgi/hata mesajı olabilir.
    /// </summary>
    public sealed class CommandLogEventArgs : EventArgs
    {
        public CommandLogType Type { get; private set; }

        public string Command { get; private set; }

        public DateTime Timestamp { get; private set; }

        public bool IsSimulated { get; private set; }
        /// <summary>
        /// Carries one published log entry. A CLEAR entry tells subscribers to drop what they hold
        /// rather than show a line.
        /// </summary>
        public CommandLogEventArgs(CommandLogType type, string command = "", bool isSimulated = false)
        {
            Type = type;
            // A null command becomes empty here, so DisplayText never formats a null.
            Command = command ?? "";
            Timestamp = DateTime.Now;
            IsSimulated = isSimulated;
        }

        public string DisplayText
        {
            get
            {
                if (Type == CommandLogType.CLEAR)
                    return "";

                // This is local time with millisecond precision, for example "[14:03:07.125]
                // @00RV{}".
                return string.Format("[{0:HH:mm:ss.fff}] {1}", Timestamp, Command);
            }
        }
    }
}
