using System;

namespace MIVEVEX.MS_Annika.MS_Amanda.Utils
{
    /// <summary>
    /// A status message of the search engine; IsDebug marks messages meant for debug logs only.
    /// </summary>
    public class MessageEventArgs : EventArgs
    {
        public MessageEventArgs(string message, bool isDebug)
        {
            Message = message;
            IsDebug = isDebug;
        }

        public string Message { get; }

        public bool IsDebug { get; }
    }
}
