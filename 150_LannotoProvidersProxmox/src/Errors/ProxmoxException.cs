/*
 * Raises Proxmox-provider errors tagged with the component name "PROXMOX" and a numeric code from
 * Codes. Every constructor funnels into the first one. That constructor passes the code to the
 * base as an int and keeps the enum value in ErrorCode.
 */
using System;
using Lannoto.Base.Errors;

namespace Lannoto.Providers.Proxmox.Errors
{
    public class ProxmoxException : LannotoException
    {
        #region constants

        public const string ComponentName = "PROXMOX";

        #endregion constants

        #region construction

        /// <summary>
        /// Keeps the typed code so callers can test it without casting the base's integer back.
        /// </summary>
        public readonly Codes ErrorCode;

        public ProxmoxException(Codes code, Exception innerException, params string[] parameters)
            : base(ComponentName, (int) code, innerException, parameters)
        {
            ErrorCode = code;
        }

        public ProxmoxException(Codes code, params string[] parameters)
            : this(code, null, parameters)
        {
        }

        public ProxmoxException(Codes code, Exception innerException)
            : this(code, innerException, null)
        {
        }

        /// <summary>
        /// The cast picks the constructor that takes an inner exception. Without it, two null
        /// arguments could also bind to the params-string overload.
        /// </summary>
        public ProxmoxException(Codes code)
            : this(code, (Exception)null, null)
        {
        }

        #endregion construction

        #region codes

        /// <summary>
        /// The values are explicit and travel to the base as integers, so renumbering a member
        /// changes the code that gets reported.
        /// </summary>
        [ErrorCodes()]
        public enum Codes
        {
            DeviceRestoreError         = 1,
            NoDisksRestored            = 2,
            RestoreNicWarning          = 3,
            VmIsLocked                 = 4,
            BackupCatchAll             = 5,
            BackupVzCatchAll           = 6,
            StorageContentTypeError    = 7,
            NoDiskToBackupFound        = 8,
            VmNoFound                  = 9,
            HostLockState              = 10,
            StorageUnavailable         = 11,
            NoFreeSpace                = 12,
            HostBackupCleanupFailed    = 13,
            OwnershipViolation         = 14,
            VmMovedToAnotherNode       = 15,
            PveNotSupported            = 16,
            EnvironmentCatchAll        = 17,
            PostponeToHeal             = 18,
            InsufficientStoreSpace     = 19
        }
        #endregion codes
    }
}
