/*
 * Carries the per-virtual-machine backup options: delta, compression, encryption, ISO and VSS
 * handling, retention and excluded disks, with the machine identity inherited from
 * VirtualMachineBrief.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class BackupSettingsBrief : VirtualMachineBrief
    {
        [DataMember]
        public int ReverseDeltaResetCount { get; set; }

        [DataMember]
        public int ReverseDelta { get; set; }

        [DataMember]
        public bool UseCompression { get; set; }

        [DataMember]
        public bool UseEncryption { get; set; }

        [DataMember]
        public bool BackupIsos { get; set; }

        [DataMember]
        public bool FailOnIsos { get; set; }

        [DataMember]
        public bool SkipVss { get; set; }

        [DataMember]
        public bool TruncateLogs { get; set; }

        /// <summary>
        /// The status is held as a number, with a separate tag and description string beside it.
        /// </summary>
        [DataMember]
        public int VssAgentStatus { get; set; }

        [DataMember]
        public string VssAgentDomain { get; set; }

        [DataMember]
        public string VssAgentUsername { get; set; }

        [DataMember]
        public string VssAgentPassword { get; set; }

        [DataMember]
        public string VssAgentStatusTag { get; set; }

        [DataMember]
        public string VssAgentStatusDescription { get; set; }

        /// <summary>
        /// Each retention count has a matching label string; the two travel separately, so changing
        /// one does not update the other.
        /// </summary>
        [DataMember]
        public int RetentionDays { get; set; }

        [DataMember]
        public string RetentionDaysLabel { get; set; }

        [DataMember]
        public int SecondaryRetentionDays { get; set; }

        [DataMember]
        public string SecondaryRetentionDaysLabel { get; set; }

        /// <summary>
        /// Initialised empty by the constructor, so an instance built in code always has a list to
        /// add to.
        /// </summary>
        [DataMember]
        public List<string> ExcludedVirtualDiskList { get; set; }

        [DataMember]
        public bool CbtEnabled { get; set; }

        [DataMember]
        public bool AutoEnableCbt { get; set; }

        [DataMember]
        public bool Reset { get; set; }

        /// <summary>
        /// Sets CbtEnabled to true for instances built in code; DataContractSerializer does not run
        /// constructors when deserializing, so there the value comes from the payload.
        /// </summary>
        public BackupSettingsBrief()
        {
            this.ExcludedVirtualDiskList = new List<string>();
            this.CbtEnabled = true;
        }
    }
}
