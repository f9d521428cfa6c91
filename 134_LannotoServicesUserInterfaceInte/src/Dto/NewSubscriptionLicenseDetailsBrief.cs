/*
 * Pairs an availability flag with license details in a serializable contract.
 */
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class NewSubscriptionLicenseDetailsBrief
    {
        [DataMember]
        public bool NewSubscriptionLicenseAvailable { get; set; }

        /// <summary>
        /// LicenseDetails comes from the shared contracts namespace and must itself be serializable
        /// for this type to serialize.
        /// </summary>
        [DataMember]
        public LicenseDetails LicenseDetails { get; set; }
    }
}
