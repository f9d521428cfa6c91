using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// Interface for Clusters class.
  /// Methods to manage Lannoto cluster configurations.
  /// </summary>
  public interface IClusters
  {
    #region Public methods

    /// <summary>
    /// Creates cluster.
    /// </summary>
    bool Create(ClusterDei hostCluster);


    /// <summary>
    /// Updates cluster.
    /// </summary>
    bool Update(ClusterDei hostCluster);


    /// <summary>
    /// Getter
    /// </summary>
    Cluster GetByClusterAddress(string clusterAddress); 


    /// <summary>
    /// Getter
    /// </summary>
    List<Cluster> Get();


    /// <summary>
    /// Gets cluster with given Id.
    /// </summary>
    Cluster Get(string clusterId);


    /// <summary>
    /// Deletes cluster with given Id.
    /// </summary>
    bool Delete(string clusterId);


    /// <summary>
    /// Deletes cluster with given Id.
    /// </summary>
    bool Delete(Cluster cluster);

    #endregion
  }
}
