/*
 * Holds the backup location and root folder name for a backup location optimization operation, and
 * writes them into a property dictionary.
 */
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    [DataContract]
    public class BackupLocationOptimizationParameters : BaseOperationParameters
    {
        [DataMember]
        public BackupLocation BackupLocation;

        /// <summary>
        /// Specifying root folder: VmBackups, DonotDelete or DataIntegrity
        /// </summary>
        [DataMember]
        public string RootFolderName { get; set; }

        /// <summary>
        /// Base keys (Type, MaxDurationTimestamp) are written first; null values are stored as
        /// null, not skipped.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props["BackupLocation"] = BackupLocation;
            props["RootFolderName"] = RootFolderName;
        }
    }
}
