/*
 * A named group of backup locations with a priority type, subscriber VMs and flags. The
 * constructor initialises both lists and sets the defaults: a normal-priority pool that is
 * primary, not default, not CMC-managed, and has no backup priority. IsDriveRotation and
 * IsImmutable derive pool-level answers from the label and the location list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class BackupLocationPool : IIdentifiable, IRenderableAsProperties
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
        public List<VirtualMachineBase> Subscribers { get; set; }

        [DataMember]
        public string OffsiteServerId { get; set; }

        [DataMember]
        public int? BackupPriority { get; set; }

        public BackupLocationPool()
        {
            // The data-contract serializer does not run constructors, so a deserialized pool can
            // still carry null lists. The methods below check for that.
            BackupLocations = new List<BackupLocation>();
            Subscribers = new List<VirtualMachineBase>();
            PriorityType = BackupLocationPoolPriorityType.NormalPriority;
            IsPrimary = true;
            IsDefault = false;
            IsCMCManaged = false;
            BackupPriority = null;
        }

        /// <summary>
        /// True when the label is "Rotation" (ignoring case) or when there is more than one
        /// location. For example, label "Offsite" with two locations gives true, and with one
        /// location gives false.
        /// </summary>
        public bool IsDriveRotation()
        {
            return (!string.IsNullOrEmpty(PoolLabel) && PoolLabel.Equals("Rotation", StringComparison.OrdinalIgnoreCase)) ||
                (BackupLocations != null && BackupLocations.Count > 1);
        }

        public bool IsImmutable()
        {
            // Only the first location's flag is consulted. A null or empty list gives false.
            return (BackupLocations != null && BackupLocations.Count > 0 && BackupLocations[0].IsImmutable);

        }

        /// <summary>
        /// Renders only part of the pool: PoolLabel, Subscribers, SubscriberCount, OffsiteServerId
        /// and BackupPriority are left out. The BackupLocations list is stored by reference.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["ID"] = ID;
            props["PriorityType"] = PriorityType;
            props["IsPrimary"] = IsPrimary;
            props["IsDefault"] = IsDefault;
            props["IsCMCManaged"] = IsCMCManaged;
            props["BackupLocations"] = BackupLocations;
        }
    }
}
