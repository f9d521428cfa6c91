/*
 * Base data contract for a backup destination, holding its ID, description, pool, priority and
 * credential key. Subclasses set LocationType in their constructors. The KnownType list lets the
 * serializer carry any of the six listed subtypes wherever a BackupLocation is declared.
 */
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(LocalBackupLocation))]
    [KnownType(typeof(NetworkBackupLocation))]
    [KnownType(typeof(ServerBackupLocation))]
    [KnownType(typeof(CloudBackupLocation))]
    [KnownType(typeof(S3BackupLocation))]
    [KnownType(typeof(DataStoreBackupLocation))]
    public class BackupLocation : ICloneable, IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }
        [DataMember]
        public string Description { get; set; }
        [DataMember]
        public string BackupLocationPoolId { get; set; }
        [DataMember]
        public int Priority { get; set; }
        [DataMember]
        public string CredentialFk { get; set; }
        /// <summary>
        /// The protected setter lets only this class and its subclasses choose the type, and the
        /// base constructor starts it at Unknown.
        /// </summary>
        [DataMember]
        public LocationType LocationType { get; protected set; }


        public BackupLocation()
        {
            LocationType = LocationType.Unknown;
        }

        /// <summary>
        /// The base answer is false, and subclasses may override it.
        /// </summary>
        public virtual bool IsLannotoShared()
        {
            return false;
        }


        /// <summary>
        /// Always returns a plain BackupLocation holding the listed fields. A call through
        /// ICloneable or a BackupLocation reference lands here even for a subclass instance.
        /// </summary>
        public object Clone()
        {
            return new BackupLocation()
            {
                ID = this.ID,
                Description = Description,
                LocationType = LocationType,
                BackupLocationPoolId = BackupLocationPoolId,
                Priority = Priority
            };
        }
    }
}
