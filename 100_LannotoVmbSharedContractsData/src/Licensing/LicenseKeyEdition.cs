using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// Trial is value 0 and the default, and Unknown is not 0, so an unset edition reads as Trial.
    /// </summary>
    [DataContract]
    public enum LicenseKeyEdition
    {
        [EnumMember]
        Trial,
        [EnumMember]
        Freeware,
        [EnumMember]
        Standard,
        [EnumMember]
        Unlimited,
        [EnumMember]
        Custom,
        [EnumMember]
        Unknown,
        [EnumMember]
        UnlimitedPlus,
        [EnumMember]
        Advanced,
        [EnumMember]
        Unlicensed,
        [EnumMember]
        Server,
        [EnumMember]
        Essential,
        [EnumMember]
        EssentialHyperconverged,
        [EnumMember]
        Hyperconverged,
        [EnumMember]
        Business3,
        // Appended for the callers that name them.
        [EnumMember]
        Free,
        [EnumMember]
        Professional,
        [EnumMember]
        Desktop,
        // Appended for the licensing provider (210), which names them.
        [EnumMember]
        None,
        [EnumMember]
        StandardEdition,
        [EnumMember]
        CloudEdition,
        // Appended for the MSP client (294), which names them.
        [EnumMember] TrialV2,
        // The central monitoring provider (207) passes test-mode licences through unverified.
        [EnumMember]
        TestMode,
        // Appended for the backup provider (254), which names them.
        [EnumMember]
        Pro,
        [EnumMember]
        MSPV8,
        // Appended for the profile migration (156), which names them.
        [EnumMember]
        Ultimate,
        [EnumMember]
        LimitedFree,
        // Appended for the metrics provider (133), which names them.
        [EnumMember]
        Evaluation,
        // Appended for the job handler (281), which names them: editions for one hypervisor.
        [EnumMember]
        IndependentHyperV,
        [EnumMember]
        IndependentVMware,
        // Appended for the engine (221), which names them.
        [EnumMember] Enterprise = 29,
        [EnumMember] Consumer = 30,
        [EnumMember] Hyperv_HOST = 31,
        [EnumMember] Expired = 32,
        [EnumMember] Starter = 33
    }
}
