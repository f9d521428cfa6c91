/*
 * Reader error type that can turn itself into a backup or restore error for reporting, reusing its
 * own first message argument.
 */
using Lannoto.Common.Error;
using Lannoto.WindowsAgent.Resources.Strings;
using System;
using System.Linq;

namespace Lannoto.WindowsAgent.Contracts.Exceptions
{
    [Serializable]
    public class ReaderException : LannotoError
    {
        public ReaderException(string key, Type resourceType, params string[] arguments) : base(key, resourceType, arguments)
        {
        }

        public ReaderException(string key, Type resourceType, Exception innerException, params string[] arguments) : base(key, resourceType, innerException, arguments)
        {
        }

        public ErrorInfo GetErrorInfo(bool restore)
        {
            // Takes the first argument from the base ErrorInfo. First throws on an empty list, so
            // this exception must be raised with at least one argument before this method is
            // called.
            var firstArgument = ErrorInfo.Arguments.First();
            return restore
                ? new ErrorInfo(nameof(WindowsAgentStrings.ReaderExceptionRestoreError), typeof(WindowsAgentStrings), firstArgument)
                : new ErrorInfo(nameof(WindowsAgentStrings.ReaderExceptionBackupError), typeof(WindowsAgentStrings), firstArgument);
        }
    }
}
