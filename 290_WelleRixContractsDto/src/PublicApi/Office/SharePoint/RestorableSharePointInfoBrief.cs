/*
 * Adds a SharePoint or OneDrive object to the entity id and IsEntityOnHsdc fields inherited from
 * RestorableInfoBaseBrief.
 */
using System.Runtime.Serialization;


using WelleRix.Contracts.Dto.PublicApi.Office;


namespace WelleRix.Contracts.Dto.PublicApi.Office.SharePoint
{
    [DataContract]
    public class RestorableSharePointInfoBrief : RestorableInfoBaseBrief
    {
        [DataMember]
        public SharePointObjectBaseBrief SharePointOneDrive { get; set; }
    }
}
