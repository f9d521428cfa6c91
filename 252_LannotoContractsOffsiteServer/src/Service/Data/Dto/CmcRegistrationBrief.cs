/*
 * Gathers what one registration message sends: the credentials, the account-to-customer pairs and
 * the offsite server address.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    [DataContract]
    public class CmcRegistrationBrief
    {
        [DataMember(Name = "credentials")]
        public CmcCredentialBrief Credentials { get; set; }

        /// <summary>
        /// A null or empty list means no pairs are sent.
        /// </summary>
        [DataMember(Name = "accountManagementPairs")]
        public List<CmcAccountManagementPair> AccountManagementPairs { get; set; }

        [DataMember(Name = "offsiteServerAddress")]
        public string OffsiteServerAddress { get; set; }
    }
}
