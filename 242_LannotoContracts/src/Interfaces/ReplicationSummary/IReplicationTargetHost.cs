/*
 * Declares a repository of ReplicationTargetHostSummary records with list and id lookup,
 * bool-returning create, update, delete and existence checks, and DeleteUnusedReplicationHosts,
 * which returns nothing.
 */
using Lannoto.Contracts.Data.ReplicationSummary;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.ReplicationSummary
{ 
    public interface IReplicationTargetHost 
    {
        List<ReplicationTargetHostSummary> Get();
        ReplicationTargetHostSummary Get(string id);
        bool Create(ReplicationTargetHostSummary summary);
        bool Update(ReplicationTargetHostSummary summary);
        bool Delete(string replicationHostId);
        bool Exists(string replicationHostId);
        void DeleteUnusedReplicationHosts();
    }
}
