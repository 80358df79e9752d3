using System;

namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>Hands out the loggers of the library</summary>
    public static class LogManager
    {
        /// <summary>
        /// Get the logger of a type
        /// </summary>
        /// <param name="type">Type whose messages are written</param>
        /// <returns>Logger writing through <see cref="System.Diagnostics.Trace"/></returns>
        public static ILogger GetLogger(Type type)
        {
            return new TraceLogger(type.Name);
        }
    }
}
