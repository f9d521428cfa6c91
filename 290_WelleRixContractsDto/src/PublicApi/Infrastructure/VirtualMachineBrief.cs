/*
 * Extends the base virtual machine summary with display names, progress text, licensing and trial
 * state, the machine's settings, its agent names and its machine type, all as serializable
 * members.
 */
using System;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class VirtualMachineBrief : VirtualMachineBaseBrief
    {
        [DataMember]
        public string EntityDisplayName { get; set; }
        [DataMember]
        public string FullyQualifiedName { get; set; }
        [DataMember]
        public bool HasProgress { get; set; }
        [DataMember]
        public string ProgressText { get; set; }
        /// <summary>
        /// Edition as a bare int; no enum is attached here.
        /// </summary>
        [DataMember]
        public int LicenseEdition { get; set; }
        [DataMember]
        public bool SmaActive { get; set; }
        /// <summary>
        /// Nullable expiry, so a machine without this date can leave it unset.
        /// </summary>
        [DataMember]
        public DateTime? SmaExpiryDate { get; set; }
        [DataMember]
        public int VerificationFailedReason { get; set; }
        [DataMember]
        public int TrialDaysLeft { get; set; }
        /// <summary>
        /// Nullable booleans give three states: true, false, or unset.
        /// </summary>
        [DataMember]
        public bool? Spla { get; set; }
        [DataMember]
        public bool? Spla2 { get; set; }
        [DataMember]
        public bool AllowCmc { get; set; }
        [DataMember]
        public bool AllowCloudBackup { get; set; }
        [DataMember]
        public bool ExpiredCmc { get; set; }
        /// <summary>
        /// Nested settings object that stays null unless the producer fills it.
        /// </summary>
        [DataMember]
        public VirtualMachineSettingBrief Setting { get; set; }
        [DataMember]
        public bool CdpEnabled { get; set; }
        [DataMember]
        public string AgentName { get; set; }
        [DataMember]
        public string AgentFriendlyName { get; set; }
        /// <summary>
        /// Enum-typed, unlike the int-coded fields inherited from the base class.
        /// </summary>
        [DataMember]
        public VirtualMachineType VirtualMachineType { get; set; }
    }
}
