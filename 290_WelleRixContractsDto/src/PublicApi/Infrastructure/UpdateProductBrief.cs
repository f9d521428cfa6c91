/*
 * Describes a product update: its id, version, changelog and description text, an access code, a
 * from and to version range kept as strings for notification, a flag to suppress notification, and
 * a code.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [DataContract]
    public class UpdateProductBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string Version { get; set; }

        [DataMember]
        public string ChangeLog { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string AccessCode { get; set; }

        [DataMember]
        public string NotifyVersionFrom { get; set; }

        [DataMember]
        public string NotifyVersionTo { get; set; }

        [DataMember]
        public bool SuppressNotification { get; set; }

        [DataMember]
        public string Code { get; set; }
    }
}
