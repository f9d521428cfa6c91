/*
 * Exception that carries a VssTrackerErrorCode and uses the code's enum name as its message text.
 */
using System;

namespace Lannoto.WindowsAgent.Contracts.Data.Cbt
{
    public class VssTrackerException : Exception
    {
        public VssTrackerErrorCode ErrorCode { get; private set; }

        public VssTrackerException(VssTrackerErrorCode errorCode) : base(errorCode.ToString())
        {
            ErrorCode = errorCode;
        }
    }
}
