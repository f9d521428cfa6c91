/*
 * Directory entry that reports itself as a directory whatever its attributes are, and records
 * whether it holds files or subdirectories.
 */
using System.Runtime.Serialization;
using System.Runtime.CompilerServices;

namespace Lannoto.WindowsAgent.Contracts.Data
{
    [DataContract]
    public class DirectoryInfoNtfs : FileInfoNtfs
    {
        [DataMember]
        public bool HasFiles { get; set; }

        [DataMember]
        public bool HasChildDirectories { get; set; }

        public override bool IsDirectory()
        {
            return true;
        }

        public bool IsVolume()
        {
            return IsVolumeName(Id);
        }

        /// <summary>
        /// Any id containing the \\?\ prefix counts as a volume. A null id throws from Contains.
        /// </summary>
        public static bool IsVolumeName(string folderFrn)
        {
            return folderFrn.Contains(@"\\?\");
        }
    }
}
