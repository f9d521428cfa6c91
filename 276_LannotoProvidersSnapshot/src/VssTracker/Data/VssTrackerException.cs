/*
 * Exception carrying a VssTrackerErrorCode; its message is the code's name from ToString, and
 * ErrorCode is set only by the constructor.
 */
using System;

using Lannoto.Contracts.Data.DataStructures;

namespace Lannoto.Providers.Snapshot.VssTracker.Data
{
    public class VssTrackerException: Exception
    {
        public VssTrackerErrorCode ErrorCode
        {
            get;
            private set;
        }

        public VssTrackerException(VssTrackerErrorCode errorCode) : base(errorCode.ToString())
        {
            this.ErrorCode = errorCode;
        }
    }
}
