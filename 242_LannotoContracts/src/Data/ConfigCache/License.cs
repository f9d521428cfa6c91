/*
 * Licensing details inherited from LicenseDetails, plus a string Id used in the configuration
 * cache.
 */
using System.Runtime.Serialization;
using Lannoto.Vmb.SharedContracts.Data.Licensing;
using Newtonsoft.Json;

namespace Lannoto.Contracts.Data.ConfigCache
{
    [DataContract]
    public class License : LicenseDetails
    {
        [DataMember]
        public string Id { get; set; }
    }
}
