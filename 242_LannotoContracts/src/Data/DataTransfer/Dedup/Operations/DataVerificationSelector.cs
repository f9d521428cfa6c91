/*
 * Selects what to verify: a backup location, a list of VM selectors and a number of days. LogTo
 * writes them to a log builder.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class DataVerificationSelector : ILoggable
    {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        [DataMember]
        public List<VmSelector> VmDetails { get; set; }

        [DataMember]
        public int DaysWorthOfBackups { get; set; }
        
        public void LogTo(StringBuilder builder) {
            // The null-conditional call logs an empty value instead of throwing when
            // BackupLocation is null.
            builder.AppendLine("\tBackupLocation:                " + BackupLocation?.ToString());
            builder.AppendLine("\tDaysWorthOfBackups:            " + DaysWorthOfBackups);
            // Each selector logs its own lines with no index between them, and a null list logs
            // NULL.
            if (VmDetails != null) {
                builder.AppendLine("\tVM Details:                    " + VmDetails.Count());
                foreach(VmSelector details in VmDetails) {
                    details.LogTo(builder);
                }
            }
            else {
                builder.AppendLine("\tVmDetails:                     NULL");
            }
        }
    }
}
