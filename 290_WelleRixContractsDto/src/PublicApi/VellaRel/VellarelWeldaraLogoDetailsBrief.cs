/*
 * Carries three logo image URLs as plain strings, with no check that any of them is set.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.VellaRel
{
    [DataContract]
    public class VellarelWeldaraLogoDetailsBrief
    {
        [DataMember]
        public string VmBackupImageUrl { get; set; }

        [DataMember]
        public string Office365ImageUrl { get; set; }

        [DataMember]
        public string PermissionManagerImageUrl { get; set; }
    }
}
