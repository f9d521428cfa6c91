/*
 * Exception for the IO component that reports a typed Codes value under the component name
 * BASE_IO.
 */
namespace Lannoto.Base.IO {
    using Lannoto.Base.Errors;
    using System;

    public class LannotoIOException : LannotoException {
        public new Codes ErrorCode;

        public LannotoIOException(Codes code, Exception innerException, params string[] parameters) : base(ComponentName, (int) code, innerException, parameters) {
            this.ErrorCode = code;
        }

        public LannotoIOException(Codes code, params string[] parameters) : this(code, null, parameters) {
        }

        public LannotoIOException(Codes code, Exception innerException) : this(code, innerException, null) {
        }

        /// <summary>
        /// The cast selects the innerException overload instead of the params string[] one.
        /// </summary>
        public LannotoIOException(Codes code) : this(code, (Exception)null, null) {
        }

        [LannotoException.ErrorCodes]
        public enum Codes {
            LockFileTimeout = 1,
            OperationTimeout = 2,
            /// <summary>
            /// Implicitly numbered from 3, so LockNotAcquired is 3 and AlreadyLocked is 7.
            /// </summary>
            LockNotAcquired,
            FileLockedMarker,
            FileLocked,
            FileLockFailed,
            AlreadyLocked,
        }

        public new const string ComponentName = "BASE_IO";
    }
}
