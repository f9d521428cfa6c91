/*
 * Describes one backup version with a UTC timestamp, a file-name-friendly timestamp string, a
 * label, a time zone offset and id, an integer format and a realm Guid.
 */
using System;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.Dto
{
    [DataContract]
    public class VersionDetailsBrief
    {
        [DataMember(Name = "id")]
        public string Id { get; set; }

        [DataMember(Name = "utcTimestamp")]
        public DateTime UtcTimestamp { get; set; }

        [DataMember(Name = "fileNameFriendlyTimeStamp")]
        public string FileNameFriendlyTimeStamp { get; set; }

        [DataMember(Name = "label")]
        public string Label { get; set; }

        [DataMember(Name = "timezoneOffset")]
        public int TimezoneOffset { get; set; }

        [DataMember(Name = "timezoneId")]
        public string TimezoneId { get; set; }

        [DataMember(Name = "versionFormat")]
        public int VersionFormat { get; set; }

        /// <summary>
        /// CustomerId travels under the key clusterId, so matching the payload on the property name
        /// will not find it.
        /// </summary>
        [DataMember(Name = "clusterId")]
        public string CustomerId { get; set; }

        [DataMember(Name = "realmId")]
        public Guid RealmId { get; set; }
    }
}
