using System.Diagnostics;

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>Logger writing each message through <see cref="Trace"/>, so the caller chooses where it goes</summary>
    internal class TraceLogger : ILogger
    {
        /// <summary>
        /// Name of the type whose messages are written
        /// </summary>
        private readonly string _typeName;

        /// <summary>
        /// Create a logger for the named type
        /// </summary>
        /// <param name="typeName">Name of the type whose messages are written</param>
        public TraceLogger(string typeName)
        {
            _typeName = typeName;
        }

        /// <inheritdoc/>
        public void Error(string message) => Trace.WriteLine(message, $"ERROR {_typeName}");

        /// <inheritdoc/>
        public void Debug(string message) => Trace.WriteLine(message, $"DEBUG {_typeName}");

        /// <inheritdoc/>
        public void Info(string message) => Trace.WriteLine(message, $"INFO {_typeName}");
    }
}
