using Lannoto.WindowsAgent.Resources.Strings;
using System;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    /// <summary>
    /// Structure that holds data about log operations
    /// </summary>
    public struct LogHelperItem
    {
        /// <summary>
        /// Log operation type <see cref="LogHelperItemType"/>
        /// </summary>
        public LogHelperItemType Type;

        /// <summary>
        /// Loge operation message
        /// </summary>
        public string Message;
    }

    /// <summary>
    /// Log operation types: info, warn, and error
    /// </summary>
    public enum LogHelperItemType : int
    {
        /// <summary>
        /// Info log operation
        /// </summary>
        Info,

        /// <summary>
        /// Warning log operation
        /// </summary>
        Warning,

        /// <summary>
        /// Error log operation
        /// </summary>
        Error
    }
}
