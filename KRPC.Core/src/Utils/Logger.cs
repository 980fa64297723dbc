using System;

namespace KRPC.Utils
{
    /// <summary>
    /// The server's log. Lines go to <see cref="Writer"/>, which the host sets to its own log.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// How severe a log line is.
        /// </summary>
        public enum Severity
        {
            Debug,
            Info,
            Warning,
            Error,
            /// <summary>
            /// The same as <see cref="Info"/>.
            /// </summary>
            Information = Info
        }

        static Action<string, Severity> writer = (line, severity) => Console.Error.WriteLine ("[kRPC] " + severity + ": " + line);

        /// <summary>
        /// The least severe lines that are logged. Debug lines are logged only with debug logging on.
        /// </summary>
        internal static Severity Level { get; set; } = Severity.Info;

        /// <summary>
        /// Where log lines are written, with their severity.
        /// </summary>
        public static Action<string, Severity> Writer {
            set { writer = value; }
        }

        /// <summary>
        /// Whether a line of the given severity is logged.
        /// </summary>
        public static bool ShouldLog (Severity severity)
        {
            return severity >= Level;
        }

        /// <summary>
        /// Log a line, if its severity is logged.
        /// </summary>
        public static void WriteLine (string line, Severity severity = Severity.Info)
        {
            if (!ShouldLog (severity))
                return;
            var handler = writer;
            if (handler != null)
                handler (line, severity);
        }
    }
}
