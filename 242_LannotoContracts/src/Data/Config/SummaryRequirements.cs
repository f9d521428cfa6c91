/*
 * Gathers, for one VM ID, its backup settings, its primary and secondary location pool IDs, its
 * schedule IDs, its license and its host OS kind.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;


namespace Lannoto.Contracts.Data.Config
{
    [DataContract]
    public class SummaryRequirements
    {
        [DataMember]    
        public string VirtualMachineId { get; set; }

        [DataMember]
        public Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings VirtualMachineBackupSettings { get; set; }

        [DataMember]
        public string PrimaryBackupLocationPoolId { get; set; }

        [DataMember]
        public List<string> SecondaryBackupLocationPoolIds { get; set; }

        [DataMember]
        public List<string> BackupScheduleIds { get; set; }

        [DataMember]
        public string LicenseId { get; set; }

        [DataMember]
        public HostOperatingSystemType HostOperatingSystem { get; set; }


        /// <summary>
        /// Creates the settings object and the schedule list but not
        /// SecondaryBackupLocationPoolIds, which stays null on a new instance until assigned.
        /// </summary>
        public SummaryRequirements()
        {
            VirtualMachineBackupSettings = new Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachineBackupSettings();
            BackupScheduleIds = new List<string>();
        }
    }
}
