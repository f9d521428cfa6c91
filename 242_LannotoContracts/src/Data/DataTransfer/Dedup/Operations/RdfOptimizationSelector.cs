/*
 * Names the backup location an RDF optimization runs on. LogTo writes it on one tab-indented line,
 * or an empty value when it is null.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations {
    [DataContract]
    public class RdfOptimizationSelector : ILoggable
    {
        [DataMember]
        public BackupLocation BackupLocation { get; set; }

        public void LogTo(StringBuilder builder) {
            builder.AppendLine("\tBackupLocation:                " + BackupLocation?.ToString());
        }
    }
}
