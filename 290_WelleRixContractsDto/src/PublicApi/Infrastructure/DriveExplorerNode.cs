/*
 * A Node for browsing drives that adds a directory's full path and flags for whether it holds
 * files and child directories.
 */
namespace WelleRix.Contracts.Dto.PublicApi.Infrastructure
{
    [System.Runtime.Serialization.DataContract]
    public class DriveExplorerNode : Node
    {
        [System.Runtime.Serialization.DataMember]
        public string DirectoryFullPath { get; set; }
        /// <summary>
        /// Both flags default to false when they are not sent.
        /// </summary>
        [System.Runtime.Serialization.DataMember]
        public bool HasFiles { get; set; }
        [System.Runtime.Serialization.DataMember]
        public bool HasChildDirectories { get; set; }
    }
}
