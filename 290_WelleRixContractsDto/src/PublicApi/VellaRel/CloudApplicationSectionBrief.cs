/*
 * A section can hold category groups and loose application entries side by side under one header
 * and type; neither list is initialized here, so either may be null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.VellaRel
{
    [DataContract]
    public class CloudApplicationSectionBrief
    {
        [DataMember]
        public string HeaderKey { get; set; }

        [DataMember]
        public CloudApplicationSectionType ApplicationSectionType { get; set; }

        [DataMember]
        public List<CloudApplicationCategoryBrief> ApplicationCategoryBriefs { get; set; }

        [DataMember]
        public List<CloudApplicationBrief> ApplicationBriefs { get; set; }
    }
}
