/*
 * Wraps the single version string that CmcHostBrief exposes through its VersionDetails member.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System.Runtime.Serialization;
    using System.ServiceModel;

    [DataContract]
    public class CmcVersionDetailsBrief
    {
        [DataMember]
        /// <summary>
        /// Pass VersionDetails.VersionToDisplay
        /// </summary>
        public string Version { get; set; }
    }
}
