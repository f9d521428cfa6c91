/*
 * Stores offsite copy settings by id, whether several locations are enabled and the maximum count
 * allowed; the two are not cross-checked here.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class OffsiteCopySettingsBrief
    {
        [DataMember]
        public string Id { get; set; }
        [DataMember]
        public bool MultipleLocationsEnabled { get; set; }
        [DataMember]
        public int MaximumLocationsAllowed { get; set; }
    }
}
