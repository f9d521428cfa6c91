/*
 * Holds offsite copy options as a serializable contract.
 */
using System.Runtime.Serialization;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    [DataContract]
    public class OffsiteCopyParametersBrief
    {
        [DataMember]
        public bool SeedToDisk { get; set; }

        /// <summary>
        /// Null when no location is supplied; nothing here picks a default.
        /// </summary>
        [DataMember]
        public BackupLocationBrief OffsiteLocationOverride { get; set; }
    }
}
