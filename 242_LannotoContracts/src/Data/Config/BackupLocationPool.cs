/*
 * Holds a list of backup locations, pool-level flags and a subscriber list as a data contract. The
 * constructor fills in empty lists and defaults. Clone copies the pool's own fields, then
 * deep-copies each known location subtype into the fresh list that the constructor created.
 * IsDriveRotation answers from the label or from how many locations there are.
 */
using Lannoto.Contracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class BackupLocationPool : ICloneable, IIdentifiable
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string PoolLabel { get; set; }

        [DataMember]
        public BackupLocationPoolPriorityType PriorityType { get; set; }

        [DataMember]
        public List<BackupLocation> BackupLocations { get; set; }

        [DataMember]
        public bool IsPrimary { get; set; }

        [DataMember]
        public bool IsDefault { get; set; }

        [DataMember]
        public bool IsCMCManaged { get; set; }

        [DataMember]
        public int SubscriberCount { get; set; }

        [DataMember]
        public List<VirtualMachine> Subscribers { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        [DataMember]
        public int? BackupPriority { get; set; }



        /// <summary>
        /// DataContractSerializer does not run constructors when it deserializes, so these defaults
        /// apply only to pools built with new. A deserialized pool can have null lists, which
        /// IsDriveRotation guards against.
        /// </summary>
        public BackupLocationPool()
        {
            BackupLocations = new List<BackupLocation>();
            Subscribers = new List<VirtualMachine>();
            PriorityType = BackupLocationPoolPriorityType.NormalPriority;
            IsPrimary = true;
            IsDefault = false;
            IsCMCManaged = false;
            BackupPriority = null;
        }

        /// <summary>
        /// SubscriberCount and Subscribers are not copied, so the clone takes the constructor
        /// defaults for them.
        /// </summary>
        public object Clone()
        {
            // The object initializer runs the constructor first, so pool.BackupLocations is
            // already an empty list when the loop below adds to it.
            var pool = new BackupLocationPool()
            {
                ID = ID,
                PoolLabel = PoolLabel,
                PriorityType = PriorityType,
                IsPrimary = IsPrimary,
                IsDefault = IsDefault,
                IsCMCManaged = IsCMCManaged,
                OffsiteServerId = OffsiteServerId,
                BackupPriority = BackupPriority
            };
            // Local, network, server, cloud and S3 locations are cloned. Any other subtype is
            // dropped from the copy. BackupLocations must not be null here.
            foreach (var backupLocation in BackupLocations)
            {
                // The first matching type test wins, so a class derived from one of these types is
                // handled by its base type's branch.
                if (backupLocation is LocalBackupLocation)
                {
                    pool.BackupLocations.Add((BackupLocation)((backupLocation as LocalBackupLocation).Clone() as
                        LocalBackupLocation));
                }
                else if (backupLocation is NetworkBackupLocation)
                {
                    pool.BackupLocations.Add((BackupLocation)((backupLocation as NetworkBackupLocation).Clone() as
                        NetworkBackupLocation));
                }
                else if (backupLocation is ServerBackupLocation)
                {

                    pool.BackupLocations.Add((BackupLocation)((backupLocation as ServerBackupLocation).Clone() as
                        ServerBackupLocation));
                }
                else if (backupLocation is CloudBackupLocation)
                {
                    pool.BackupLocations.Add((BackupLocation)((backupLocation as CloudBackupLocation).Clone() as
                        CloudBackupLocation));
                }
                else if (backupLocation is S3BackupLocation)
                {
                    pool.BackupLocations.Add((BackupLocation)((backupLocation as S3BackupLocation).Clone() as
                        S3BackupLocation));
                }
            }

            return pool;
        }

        /// <summary>
        /// Returns true when the label is "Rotation" in any casing, or when more than one location
        /// is present. Label "rotation" with one location gives true, label "Main" with two
        /// locations gives true, and a null label with one location gives false. The null checks
        /// avoid a NullReferenceException on a pool whose fields were never set.
        /// </summary>
        public bool IsDriveRotation()
        {
            return (!string.IsNullOrEmpty(PoolLabel) && PoolLabel.Equals("Rotation", StringComparison.OrdinalIgnoreCase)) ||
                (BackupLocations != null && BackupLocations.Count > 1);
        }
    }
}
