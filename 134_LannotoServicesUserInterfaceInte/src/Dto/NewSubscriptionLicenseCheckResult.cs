/*
 * Serializable reply to a subscription license check: whether a new license is available, its key
 * as a string, and a SimpleResponse.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class NewSubscriptionLicenseCheckResult
    {
        [DataMember] public bool NewSubscriptionLicenseAvailable { get; set; }
        [DataMember] public string NewSubscriptionLicenseKey { get; set; }
        [DataMember] public SimpleResponse SimpleResponse { get; set; }
    }
}
