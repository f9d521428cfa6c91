using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Licensing
{
    /// <summary>
    /// Unknown is 0, so an unset value reads as Unknown.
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
        // Appended for the engine (221): the licence assignments it lists are per host or per virtual machine.
        [EnumMember] Host = 3,
        [EnumMember] VirtualMachine = 4
    }
}
