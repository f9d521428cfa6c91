/*
 * Aggregate SMA check result: a flag for whether everything is valid, the days until expiry, and a
 * renewal URL string.
 */
namespace Lannoto.Contracts.Dto
{
    using System.Runtime.Serialization;

    [DataContract]
    public class SmaCheckBrief
    {
        [DataMember]
        public string RenewalUrl { get; set; }

        [DataMember]
        public bool AllValid { get; set; }

        [DataMember]
        public int DaysUntilExpired { get; set; }
    }
}
