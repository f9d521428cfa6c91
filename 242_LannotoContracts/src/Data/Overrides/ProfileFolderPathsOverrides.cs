/*
 * Holds two folder path strings that data contract serialization writes and reads as named
 * members.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.Overrides
{
    [DataContract]
    public class ProfileFolderPathsOverrides
    {
        [DataMember]
        public string TempFolderPathOverride { get; set; }

        [DataMember]
        public string DedupFolderPathOverride { get; set; }
    }
}
