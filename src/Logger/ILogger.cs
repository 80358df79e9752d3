namespace Torritix.SupportAssist.Client.Logger
{
    /// <summary>Writes the messages of one type at a level each</summary>
    public interface ILogger
    {
        /// <summary>
        /// Write an error message
        /// </summary>
        /// <param name="message">Message to write</param>
        void Error(string message);

        /// <summary>
        /// Write a debug message
        /// </summary>
        /// <param name="message">Message to write</param>
        void Debug(string message);

        /// <summary>
        /// Write an information message
        /// </summary>
        /// <param name="message">Message to write</param>
        void Info(string message);
    }
}
