/*
 * Describes one cloud application entry for display: header key, image and redirect links, the
 * application kind, an enabled flag and an activation link.
 */
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.VellaRel
{
    [DataContract]
    public class CloudApplicationBrief
    {
        [DataMember]
        public string HeaderKey { get; set; }

        [DataMember]
        public string ImageUrl { get; set; }

        /// <summary>
        /// Set independently of ImageUrl; nothing here checks it against the URL.
        /// </summary>
        [DataMember]
        public bool ImageHostedExternaly { get; set; }

        [DataMember]
        public string RedirectUrl { get; set; }

        [DataMember]
        public CloudApp CloudApp { get; set; }

        [DataMember]
        public bool IsEnabled { get; set; }

        [DataMember]
        public string ActivationLink { get; set; }
    }
}
