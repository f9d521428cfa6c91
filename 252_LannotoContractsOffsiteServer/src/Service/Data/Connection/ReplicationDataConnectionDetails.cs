/*
 * Connection settings for the replication data service, defaulting to an empty user name and
 * password, the local host address and no port.
 */
namespace Lannoto.Contracts.OffsiteServer.Service.Data.Connection
{
    public class ReplicationDataConnectionDetails
    {
        public ReplicationDataConnectionDetails() {
            Password = "";
            UserName = "";
            ServerAddress = "LOCALHOST";
            ServerWcfChannelName = "ReplicationDataService";
        }


        public int? ServerPort { get; set; }

        public string ServerAddress { get; set; }

        public string BaseUrl { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public string PasswordHash { get; set; }

        /// <summary>
        /// Get-only and set only in the constructor, so callers cannot change the channel name.
        /// </summary>
        public string ServerWcfChannelName {get; }
    }
}
