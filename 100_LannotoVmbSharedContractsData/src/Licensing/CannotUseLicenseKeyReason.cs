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
        [EnumMember] UnknownError,
        // Appended for the job handler (281): more machines than the licence covers.
        [EnumMember] VirtualMachineLimitReached,
        // Appended for the engine (221), which names them.
        [EnumMember] TooExpired = 16,
        [EnumMember] LicenseTypeMismatchHost = 17,
        [EnumMember] NullOrWhitespace = 18,
        [EnumMember] InvalidKeyFormat = 19,
        [EnumMember] SignatureInvalid = 20,
        [EnumMember] SignatureExpired = 21,
        [EnumMember] SignatureVerifierExpired = 22,
        [EnumMember] SignedByEvalSigner = 23,
        [EnumMember] LicenseObjectNotAvailable = 24,
        [EnumMember] licenseDoesNotExist = 25,
        [EnumMember] identityError = 26
    }
}
