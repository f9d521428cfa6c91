using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    [KnownType(typeof(VirtualMachineBase))]
    public class VirtualMachine : VirtualMachineBase, DataBehaviors.IIdentifiable
    {
        #region Repository specs (When having it inline)

        /// <summary>
        /// Pool from the repository pools where the primary backup job is sent to.
        /// </summary>
        [DataMember]
        public BackupLocationPool PrimaryRepositoryPool { get; set; }

        /// <summary>
        /// Pools from the repository where the secondary backup copy jobs are sent to
        /// </summary>
        [DataMember]
        public List<BackupLocationPool> SecondaryRepositoryPools { get; set; }

        /// <summary>
        /// The replication location is used for storing data between the Lannoto VM Backup host agent and the Lannoto VM Backup Server
        /// ensuring that a backup job is still available even if it is unable to report to the server.
        /// </summary>
        /// <returns>
        /// If specified a backup location otherwise null.
        /// </returns>
        [DataMember]
        public BackupLocationPool ReplicationRepositoryPool { get; set; }

        #endregion

        public VirtualMachine()
        {
        }

        /// <summary>
        /// Removes the repository pools. SecondaryRepositoryPools becomes an empty list rather than
        /// null, while the primary and replication pools become null.
        /// </summary>
        public void ClearNonVmRelatedData()
        {
            PrimaryRepositoryPool = null;
            SecondaryRepositoryPools = new List<BackupLocationPool>();
            ReplicationRepositoryPool = null;
        }
    }
}
