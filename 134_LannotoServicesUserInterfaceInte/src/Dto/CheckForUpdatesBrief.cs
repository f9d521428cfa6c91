/*
 * Carries the outcome of an update check together with the global update settings.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class CheckForUpdatesBrief
    {
        [DataMember]
        public UpdateGlobalsBrief UpdateGlobals { get; set; }
               
        [DataMember]
        public string CurrentVersion { get; set; }

        [DataMember]
        public string VersionCandidate { get; set; }

        /// <summary>
        /// A stored flag that is not derived here by comparing CurrentVersion with
        /// VersionCandidate, so the sender must set it.
        /// </summary>
        [DataMember]
        public bool RequiresUpdate { get; set; }

        [DataMember]
        public string DownloadLink { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public bool ManualCheck { get; set; }       
    }
}
