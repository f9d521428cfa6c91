/*
 * Invalid-data error type that can be built from a resource key or from a ready ErrorInfo, and
 * that maps itself to a generic backup-failed or restore-failed error.
 */
using Lannoto.Common.Error;
using Lannoto.WindowsAgent.Resources.Strings;
using System;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    public class WindowsAgentInvalidDataException : LannotoError
    {
        public WindowsAgentInvalidDataException(string key, Type resourceType, params string[] arguments) : base(key, resourceType, arguments)
        {
        }

        public WindowsAgentInvalidDataException(string key, Type resourceType, Exception innerException, params string[] arguments) : base(key, resourceType, innerException, arguments)
        {
        }

        /// <summary>
        /// Wraps an existing ErrorInfo directly; the inner exception is optional.
        /// </summary>
        public WindowsAgentInvalidDataException(ErrorInfo errorInfo, Exception innerException = null) : base(errorInfo, innerException)
        {
        }

        /// <summary>
        /// Returns an ErrorInfo appropriate for Server, based on this exception and whether this is a restore
        /// </summary>
        /// <param name="restore">restore otherwise backup</param>
        public ErrorInfo GetErrorInfo(bool restore)
        {
            // This exception's own key and arguments are dropped entirely, and the result names
            // only the generic failure string.
            return restore
                ? new ErrorInfo(nameof(WindowsAgentStrings.RestoreFailed), typeof(WindowsAgentStrings))
                : new ErrorInfo(nameof(WindowsAgentStrings.BackupFailed), typeof(WindowsAgentStrings));
        }
    }
}
