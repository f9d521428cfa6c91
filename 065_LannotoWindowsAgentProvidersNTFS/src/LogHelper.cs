using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace Lannoto.WindowsAgent.Providers.NTFSParser
{
    /// <summary>
    /// A helper class, enabled to log errors AND log warnings and information
    /// </summary>
	[System.ComponentModel.DesignerCategory("")]
    public class LogHelper
    {
        /// <summary>
        /// Any and all items (messages and log information)
        /// </summary>
        public List<LogHelperItem> Items;

        /// <summary>
        /// Have we received new errors recently? May be reset with IsNewError
        /// </summary>
        private bool _isNewError;

        /// <summary>
        /// Create the class, initialize all variables
        /// </summary>
        public LogHelper()
        {
            Items = new List<LogHelperItem>();
            _isNewError = false;
        }

        /// <summary>
        /// Add type and message, type can be error, warning and info
        /// </summary>
        /// <param name="type">LogType.Error, .Warning or .Info</param>
        /// <param name="message">Message</param>
        public void Add(LogHelperItemType type, string message)
        {
            // LogHelperItem is a value type, so it is filled in first and then copied into the
            // list.
            LogHelperItem item = default(LogHelperItem);
            item.Type = type;
            item.Message = message;
            // Only errors set the flag; warnings and info do not affect IsNewError.
            if(type == LogHelperItemType.Error)
                _isNewError = true;
            Items.Add(item);
        }

        /// <summary>
        /// Add a major message, an error
        /// </summary>
        /// <param name="message">Error message</param>
        public void AddError(string message)
        {
            Add(LogHelperItemType.Error, message);
        }

        /// <summary>
        /// Add a warning message
        /// </summary>
        /// <param name="message">Warning message</param>
        public void AddWarning(string message)
        {
            Add(LogHelperItemType.Warning, message);
        }

        /// <summary>
        /// Add an info message
        /// </summary>
        /// <param name="message">Information message</param>
        public void AddInfo(string message)
        {
            Add(LogHelperItemType.Info, message);
        }

        /// <summary>
        /// Delete and re-initialize log
        /// </summary>
        public void Clear()
        {
            // Clearing also drops any pending new-error flag so it does not carry over into the
            // next run.
            _isNewError = false;
            Items.Clear();
        }

        /// <summary>
        /// Returns true if new errors have been added since last IsNewError call
        /// </summary>
        public bool IsNewError()
        {
            // Reading the flag resets it, so only the first call after new errors returns true.
            if(_isNewError)
            {
                _isNewError = false;
                return true;
            }
            return false;
        }
    }
}
