/*
 * Storage contract for per-VM retention policies. A policy can be read as a full list, by
 * cluster-VM identifier or by entity identifier, and written by upsert. Upsert takes a
 * schemaUpdate switch that defaults to false.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
using Lannoto.Contracts.OffsiteServer.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  public interface IVirtualMachineRetentionPolicies
  {
    List<VirtualMachineRetentionPolicy> Get();
    VirtualMachineRetentionPolicy Get(ClusterVmIdentifier clusterVmIdentifier);

    VirtualMachineRetentionPolicy Get(EntityIdentifier entityIdentifier);

    void Upsert(VirtualMachineRetentionPolicy item, bool schemaUpdate = false);
  }
}
