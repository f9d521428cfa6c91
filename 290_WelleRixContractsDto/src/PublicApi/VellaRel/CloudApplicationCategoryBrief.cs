/*
 * Groups cloud application entries under one category header and type; the list is not initialized
 * here, so it stays null until set.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.VellaRel
{
    [DataContract]
    public class CloudApplicationCategoryBrief
    {
        [DataMember]
        public string HeaderKey { get; set; }
        
        [DataMember]
        public CloudApplicationCategoryType ApplicationCategoryType { get; set; }

        [DataMember]
        public List<CloudApplicationBrief> ApplicationBriefs { get; set; }
    }
}
