/*
 * Options for one offsite copy: whether to seed to disk, and a BackupLocationBrief used as the
 * offsite location override.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Dto
{
    [DataContract]
    public class OffsiteCopyParametersBrief
    {
        [DataMember]
        public bool SeedToDisk { get; set; }

        [DataMember]
        public BackupLocationBrief OffsiteLocationOverride { get; set; }
    }
}
