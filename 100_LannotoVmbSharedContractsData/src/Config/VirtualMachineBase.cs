using Lannoto.Common.Tracing.Formatters;
using Lannoto.Vmb.SharedContracts.DataBehaviors;
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(VirtualMachine))]
    public class VirtualMachineBase : IIdentifiable, IVirtualMachineBase, IVirtualMachineDiscoveryIdentifier, IRenderableAsProperties
    {
        [DataMember]
        public string ID { get; set; }

        [DataMember]
        public string HostId { get; set; }

        [DataMember]
        public string LicenseId { get; set; }

        [DataMember]
        public string VirtualMachineSystemId { get; set; }

        [DataMember]
        public string VirtualMachineName { get; set; }

        [DataMember]
        public DateTime? LicenseLastUpdateDate { get; set; }

        [DataMember]
        public string HostLabel { get; set; }

        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }

        [DataMember]
        public string LastKnowNodeCache { get; set; }

        [DataMember]
        public string EncryptionKeyOverride { get; set; }

        [DataMember]
        public VirtualMachineBackupSettings BackupSettings { get; set; }

        public VirtualMachineBase()
        {
            // BackupSettings starts out non-null. The backup location fields start out null.
            BackupSettings = new VirtualMachineBackupSettings();
        }

        #region Repository Settings When Specifying Dynamically (Everything is with IDs in here - Should be dynamically used by both the VirtualMachine and the VirtualMachineSchedule)

        /// <summary>
        /// Pool where the VM sends the primary backup job and where all the scheduels getting own storage inherit from
        /// </summary>
        [DataMember]
        public string PrimaryBackupLocationId { get; set; }

        /// <summary>
        /// Locations where the secondary backup copy jobs of the VM are sent - where the schedules can Inherit or override this element.
        /// First entry for the manual secondaries or the first entry in the autopicked secondaries
        /// </summary>
        [DataMember]
        public List<string> SecondaryBackupLocationsIds { get; set; }

        #endregion

        public void RenderTo(IDictionary<string, object> props)
        {
            props["ID"] = ID;
            props["VirtualMachineSystemId"] = VirtualMachineSystemId;
            props["VirtualMachineName"] = VirtualMachineName;
            props["HostId"] = HostId;
            props["LicenseId"] = LicenseId;
            props["HostLabel"] = HostLabel;
            props["PrimaryBackupLocationId"] = PrimaryBackupLocationId;
            // The list object itself is stored, not a copy, so later changes to it show in the
            // properties.
            props["SecondaryBackupLocationsIds"] = SecondaryBackupLocationsIds;
        }
    }
}
