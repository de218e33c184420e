using System.Diagnostics;

namespace TalviTec.Belvatec.OAuth2.Utils {
    /// <summary>
    /// Writing each step of the protocol trafic through System.Diagnostics.Trace.
    /// </summary>
    public static class Logger {
        /// <param name="sender">Object that logs the step.</param>
        /// <param name="message">Logging message.</param>
        public static void Info(object sender, string message) {
            Write("INFO", sender, message);
        }

        /// <param name="sender">Object that logs the error.</param>
        /// <param name="message">Logging message.</param>
        public static void Error(object sender, string message) {
            Write("ERROR", sender, message);
        }

        private static void Write(string level, object sender, string message) {
            Trace.WriteLine(string.Format("[{0}] {1}: {2}", level, sender.GetType().Name, message));
        }
    }
}
