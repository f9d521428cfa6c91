namespace Lannoto.Contracts.Data.Logging
{
    /// <summary>
    /// Logging types used as a means of communicating what to log between services/agent/tasks.
    /// </summary>
    public class LoggingTypes
    {
        /// <summary>
        /// Sent between services, so reordering changes the meaning of stored or in-flight values.
        /// </summary>
        public enum LogLevel
        {
            Normal,
            Debug
        }
    }
}
