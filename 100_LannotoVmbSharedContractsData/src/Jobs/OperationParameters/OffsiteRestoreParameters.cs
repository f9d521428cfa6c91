using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters
{
    /// <summary>
    /// Restore parameters for an offsite restore. They add a target location and a realm id.
    /// </summary>
    [DataContract]
    public class OffsiteRestoreParameters : RestoreParameters
    {
        /// <summary>
        /// The target backup location for this restore operation (primarily used in OSR)
        /// </summary>
        [DataMember]
        public BackupLocation TargetBackupLocation { get; set; }

        /// <summary>
        /// Setting this field indicates to another service to setup partially the access to remote backup location for OSR
        /// </summary>
        [DataMember]
        public Guid RealmId { get; set; }

        /// <summary>
        /// The target location and realm are added after all the base restore properties.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props)
        {
            base.RenderTo(props);

            props[nameof(this.TargetBackupLocation)] = this.TargetBackupLocation;
            props[nameof(this.RealmId)] = this.RealmId;
        }
    }
}
