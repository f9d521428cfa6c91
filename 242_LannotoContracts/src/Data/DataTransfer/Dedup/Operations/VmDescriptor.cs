/*
 * Holds the fixed identity of one virtual machine for an operation: backup location, realm,
 * customer, cluster, VM id and an optional encryption key. The protected constructor of a subclass
 * sets these once, and LogTo writes them as tab-indented lines.
 */
using System;
using System.Linq;
using System.Text;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
    public class VmDescriptor : OperationDescriptor
    {
        public readonly BackupLocation Location;
        public readonly Guid RealmId;
        public readonly string CustomerId;
        public readonly string ClusterId;
        public readonly string VmId;
        public readonly EncryptionKey EncKey;

        protected VmDescriptor(BackupLocation location, Guid realmId, string customerId, string clusterId, string vmId, EncryptionKey encryptionKey, ILogProvider logger)
            : base(logger)
        {
            if (customerId != null)
            {
                // A null customerId is allowed, and LogTo shows it as "<default>". An empty id, or
                // "Default" in any letter case, throws ArgumentException.
                if (customerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(customerId, "Default"))
                    throw new ArgumentException("customerId");
            }

            this.Location = location;
            this.RealmId = realmId;
            this.CustomerId = customerId;
            this.ClusterId = clusterId;
            this.VmId = vmId;
            this.EncKey = encryptionKey;
        }

        /// <summary>
        /// True exactly when a key was passed in. A null key makes this false, and LogTo then
        /// reports EncryptionAlgorithm.None.
        /// </summary>
        public bool EncryptBlocks { get { return this.EncKey != null; } }

        public override void LogTo(StringBuilder builder)
        {
            // Location is optional. When it is set, LogProviderExtension.LogTo lets an ILoggable
            // location write itself; any other location is written as its ToString, on the same
            // line as the label.
            if (this.Location != null)
            {
                builder.Append("\tLocation:        ");
                LogProviderExtension.LogTo(this.Location, builder);
            }

            builder.AppendLine("\tRealmId:         " + this.RealmId);
            builder.AppendLine("\tCustomerId:      " + (this.CustomerId ?? "<default>"));
            builder.AppendLine("\tClusterId:       " + this.ClusterId);
            builder.AppendLine("\tVmId:            " + this.VmId);
            builder.AppendLine("\tEncryption:      " + (this.EncKey?.AlgorithmId ?? EncryptionAlgorithm.None));
        }
    }
}
