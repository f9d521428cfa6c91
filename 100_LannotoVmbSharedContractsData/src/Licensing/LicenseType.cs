using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// Unknown is value 0 and the default.
    /// </summary>
    [DataContract]
    public enum LicenseType
    {
        [EnumMember]
        Unknown,
        [EnumMember]
        Perpetual,
        [EnumMember]
        Subscription,
        [EnumMember]
        StandardTrial,
        /// <summary>
        /// A key bought for one VM; it stays with the VM when the VM moves to an unlicensed node.
        /// </summary>
        [EnumMember]
        IndividualKey,
        // Appended for the metrics provider (133), which names them.
        [EnumMember]
        SPLA2,
        [EnumMember]
        PerpetualWithSMA,
        // Appended for the engine (221), which names them.
        [EnumMember] Host = 7,
        [EnumMember] VirtualMachine = 8,
        [EnumMember] PerpetualV2 = 9,
        [EnumMember] eTemplateSubscription = 10,
        [EnumMember] Onsite = 11,
        [EnumMember] Standalone = 12
    }
}
