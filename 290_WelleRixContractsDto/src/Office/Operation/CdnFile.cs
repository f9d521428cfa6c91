/*
 * Describes a downloadable file: a SasUri string, its size as a long, and an expiry time held as a
 * DateTimeOffset, so its UTC offset travels with it.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Office.Operation
{
    [DataContract]
    [Serializable]
    public class CdnFile
    {
        [DataMember]
        public string SasUri { get; set; }

        [DataMember]
        public long FileSize { get; set; }

        [DataMember]
        public DateTimeOffset ExpiryTime { get; set; }
    }
}
