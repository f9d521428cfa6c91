/*
 * Writer error type that maps itself to a backup or restore writer error for reporting.
 */
using Lannoto.Common.Error;
using Lannoto.WindowsAgent.Resources.Strings;
using System;
using System.Linq;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    [Serializable]
    public class WriterException : LannotoError
    {
        public WriterException(string key, Type resourceType, params string[] arguments) : base(key, resourceType, arguments)
        {
        }

        public WriterException(string key, Type resourceType, Exception innerException, params string[] arguments) : base(key, resourceType, innerException, arguments)
        {
        }

        public ErrorInfo GetErrorInfo(bool restore)
        {
            if (restore)
            {
                // Only the restore message reuses the first argument, so only this path needs at
                // least one; First throws on an empty list.
                var firstArgument = ErrorInfo.Arguments.First();
                return new ErrorInfo(nameof(WindowsAgentStrings.WriterExceptionRestoreError), typeof(WindowsAgentStrings), firstArgument);
            }
            // The backup message takes no arguments, so this path works even when none were given.
            return new ErrorInfo(nameof(WindowsAgentStrings.WriterExceptionBackupError), typeof(WindowsAgentStrings));
        }
    }
}
