/*
 * Holds offsite copy limits as a serializable contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class OffsiteCopySettingsBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public bool MultipleLocationsEnabled { get; set; }

        /// <summary>
        /// Nothing ties MaximumLocationsAllowed to MultipleLocationsEnabled or keeps it positive.
        /// </summary>
        [DataMember]
        public int MaximumLocationsAllowed { get; set; }
    }
}
