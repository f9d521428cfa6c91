/*
 * Base data contract for one backup target. Each subclass sets LocationType in its constructor.
 * The KnownType list lets the data-contract serializer carry any of the six subclasses where a
 * BackupLocation is declared, and RenderTo copies the shared fields into a property dictionary.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(LocalBackupLocation))]
    [KnownType(typeof(NetworkBackupLocation))]
    [KnownType(typeof(ServerBackupLocation))]
    [KnownType(typeof(CloudBackupLocation))]
    [KnownType(typeof(S3BackupLocation))]
    [KnownType(typeof(DataStoreBackupLocation))]
    public class BackupLocation : IIdentifiable, IRenderableAsProperties
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Description { get; set; }

        // Foreign Key (Backup Location Pool)
        [DataMember]
        public string BackupLocationPoolId { get; set; }

        [DataMember]
        public int Priority { get; set; }

        [DataMember]
        public string CredentialFk { get; set; }
        
        [DataMember]
        public LocationType LocationType { get; protected set; }

        [DataMember]
        public bool IsImmutable { get; set; }
        [DataMember]
        public int? ImmutableRetentionDays { get; set; }

        [DataMember]
        public string RetentionPolicyId { get; set; }

        public BackupLocation()
        {
            // Stays Unknown until a subclass constructor overwrites it after this base constructor
            // has run.
            LocationType = LocationType.Unknown;
        }

        public virtual bool IsLannotoShared() => false;
        
        /// <summary>
        /// The base class renders as an empty string; subclasses such as CloudBackupLocation supply
        /// their own text.
        /// </summary>
        public override string ToString() => string.Empty;

        /// <summary>
        /// Writes through the indexer, so keys already in props are overwritten rather than
        /// throwing. Description and CredentialFk are not rendered.
        /// </summary>
        public virtual void RenderTo(IDictionary<string, object> props)
        {
            props["ID"] = ID;
            props["BackupLocationPoolId"] = BackupLocationPoolId;
            props["Priority"] = Priority;
            props["LocationType"] = LocationType;
            props["IsImmutable"] = IsImmutable;
            props["ImmutableRetentionDays"] = ImmutableRetentionDays;
            props["RetentionPolicyId"] = RetentionPolicyId;
        }
    }
}
