/*
 * Declares two status types, one in the Cloud region and one in CloudStorage, which derive from
 * BackupLocationStatus and add no members of their own.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Reset;
using System.Linq;
using System.Reactive.Linq;
using Lannoto.Resources.Strings;
using Enumerable = System.Linq.Enumerable;

namespace Lannoto.Contracts.Data.LocationManagement
{
    #region Cloud

    public class S3LocationStatus: BackupLocationStatus
    {
        /// <summary>
        /// The empty body leaves all setup to the base class's parameterless constructor.
        /// </summary>
        public S3LocationStatus()
        {
        }
    }

    #endregion

    #region CloudStorage

    public class CloudLocationStatus: BackupLocationStatus
    {
        public CloudLocationStatus()
        {
        }
    }

    #endregion
}
