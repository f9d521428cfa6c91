using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Licensing
{
    /// <summary>
    /// None is value 0, so an unset field reads as usable, not as an error.
    /// </summary>
    [DataContract]
    public enum CannotUseLicenseKeyReason
    {
        [EnumMember]
        None,
        [EnumMember]
        BlackListed,
        [EnumMember]
        Expired,
        [EnumMember]
        MaxActivationsReached,
        [EnumMember]
        WrongProductVersion,
        [EnumMember]
        InvalidKey,
        [EnumMember]
        ClusterSupportRequired,
        [EnumMember]
        ConnectionIssue,
        [EnumMember]
        LicenseAlreadyInUse,
        [EnumMember]
        BreaksNodeSpecification,
        // Appended for the licensing provider (210), which names them.
        [EnumMember]
        TheGivenKeyConfigurationIsInvalid,
        [EnumMember]
        SubscriptionPortalCommError,
        [EnumMember]
        NotValidForThisVmbVersion,
        [EnumMember]
        LicenseExpired,
        // Appended for the MSP client (294), which names them.
        [EnumMember] UnknownError
    }
}
