using System;

namespace MIVEVEX.MS_Annika.Utils.Logging
{
    /// <summary>
    /// Process-wide logger that a node routes to its own messages with SetLoggingMethod. Until a
    /// method is set, messages are dropped.
    /// </summary>
    public static class PDLogger
    {
        private static volatile Action<string> _loggingMethod;

        public static void SetLoggingMethod(Action<string> loggingMethod)
        {
            _loggingMethod = loggingMethod;
        }

        /// <summary>
        /// Level is the nesting depth of the step; each level indents the message by two spaces.
        /// </summary>
        public static void Log(string message, int level = 0)
        {
            _loggingMethod?.Invoke(new string(' ', 2 * Math.Max(level, 0)) + message);
        }
    }
}
