/*
 * Plain field holders that pair a replication host with a datastore name, and wrap that pair with
 * the customer's name, display name, id and backup location.
 */
using Lannoto.Contracts.OffsiteServer.Data.Config;
namespace Lannoto.Contracts.OffsiteServer.Data.Replication
{
    public class ReplicationHostDetails
    {        
        public ReplicationHost Host;
        public string DatastoreName;
    }

    public class ReplicationLocationDetails
    {        
        public string CustomerUserName;
        public string CustomerDisplayName;
        public string CustomerId;
        public Vmb.SharedContracts.Data.Config.BackupLocation BackupLocation;
        public ReplicationHostDetails HostDetails;
    }
}
