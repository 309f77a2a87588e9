using System;

namespace PseudoStreamHandler
{
    public class FtpEventArgs : EventArgs
    {
        /// <summary>
        /// Pathname holds the uploaded file's name, which the handler parses back into the request
        /// key.
        /// </summary>
        public string Pathname = string.Empty;
        public FtpEventArgs(string pathname) { Pathname = pathname; }
    }

    public class LogEntry : EventArgs
    {
        public string Msg = string.Empty;
    }

    public enum TransferType { Ascii, Image }

    public enum FormatControlType { NonPrint }

    public enum DataConnectionType { Active, Passive }

    public enum FileStructureType { File }
}
