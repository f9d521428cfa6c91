/*
 * Plain holder for a repository's identity, paths, domain credentials and priority; it has no
 * DataContract attributes.
 */
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// manifestly arbitrary session cloud data.
    /// </summary>
    public class SessionRepositoryDetails
    {
        public string RepositoryId { get; set; }

        public string VolumeSerialNumber { get; set; }

        public string UncNetworkPath { get; set; }

        public string CustomFolderPath { get; set; }

        public string Domain { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public int Priority { get; set; }

        #region Constructors
        /// <summary>
        /// Every string starts empty rather than null and Priority starts at 1, so a fresh object
        /// can be read without null checks.
        /// </summary>
        public SessionRepositoryDetails()
        {
            RepositoryId = "";
            VolumeSerialNumber = "";
            UncNetworkPath = "";
            CustomFolderPath = "";
            Domain = "";
            UserName = "";
            Password = "";
            Priority = 1;
        }
        #endregion
    }
}
