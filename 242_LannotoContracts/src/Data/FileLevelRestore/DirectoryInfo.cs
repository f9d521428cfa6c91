/*
 * Serializable data contract carrying a single directory name for file-level restore.
 */
namespace Lannoto.Contracts.Data.FileLevelRestore
{
    [System.Runtime.Serialization.DataContract]
    public class DirectoryInfo
    {
        [System.Runtime.Serialization.DataMember]
        public string DirectoryName { get; set; }
    }
}
