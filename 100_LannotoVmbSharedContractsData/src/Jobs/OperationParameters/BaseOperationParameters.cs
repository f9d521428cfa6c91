using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Vmb.SharedContracts.Data.VirtualDiskRestore;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Controllers;
using Lannoto.Vmb.SharedContracts.Data.History;
using Lannoto.Vmb.SharedContracts.Data.InstantBoot;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationResults;
using Lannoto.Store.Contracts;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Every concrete parameter type must be listed here. Otherwise DataContractSerializer cannot
    /// deserialize a derived instance that was sent through a BaseOperationParameters reference.
    /// </summary>
    [DataContract]
    [KnownType(typeof(BackupParameters))]
    [KnownType(typeof(RestoreParameters))]
    [KnownType(typeof(OffsiteCopyParameters))]
    [KnownType(typeof(OffsiteRestoreParameters))]
    [KnownType(typeof(RetentionParameters))]
    [KnownType(typeof(VerificationParameters))]
    [KnownType(typeof(InstantBootParameters))]
    [KnownType(typeof(FreeSpaceWizardParameters))]
    [KnownType(typeof(DataVerificationParameters))]
    [KnownType(typeof(BackupLocationOptimizationParameters))]
    [KnownType(typeof(DiskRestoreParameters))]
    [KnownType(typeof(RetentionCleanupParameters))]
    [KnownType(typeof(ConfigBackupParameters))]
    [KnownType(typeof(OffsiteReplicationImportParameters))]
    [KnownType(typeof(AOSConfigBackupParameters))]
    public class BaseOperationParameters : IRenderableAsProperties
    {
        /// <summary>
        /// The maximum time at which the operation should end.
        /// Any operation that has a mention of this value should respect this timestamp as outer limitation
        /// Operations that have this value set will cancel gracefully (i.e. will not corrupt anything) and will abort with an exception when this timestamp is reached
        /// Any operation that exceeds this duration will only be cancelable via a manual kill command
        /// For future use, we will not have a MinDurationTimestamp, because the operation can be prolonged because of
        /// cpu load, network issues etc. Instead it should finish as fast as it can on the current state of the system.
        /// </summary>
        [DataMember]
        public DateTime? MaxDurationTimestamp;

        /// <summary>
        /// Shared logging entry point. Overrides call this first and then add their own keys, so
        /// Type and MaxDurationTimestamp are always present.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
            // The full type name records which derived parameter set produced the properties.
            props["Type"] = this.GetType().FullName;
            // Null means the operation has no upper time limit.
            props[nameof(this.MaxDurationTimestamp)] = this.MaxDurationTimestamp;
        }
    }
}
