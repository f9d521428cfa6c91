using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common
{
    public abstract class BaseBackupLocationInfo : IBackupLocationInfo
    {
        /// <summary>
        /// Optionally returns the used space at the backup location.
        /// Should return null if unknown, HOWEVER, if the implementation intentionally doesn't implement this
        /// then a value of '0' should be returned.
        /// </summary>
        public virtual long? GetBackupLocationUsedSize()
        {
            // Null means the size is unknown. Subclasses that report no size on purpose override
            // this to return 0 instead.
            return null;
        }
    }
}
