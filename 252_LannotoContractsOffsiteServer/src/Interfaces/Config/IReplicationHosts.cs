using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// Interface for ReplicationHosts class.
  /// Provides methods to manage Lannoto replication hosts configurations.
  /// </summary>
  public interface IReplicationHosts
  {
    #region Public methods

    /// <summary>
    /// Created replication host.
    /// </summary>
    bool Create(ReplicationHostDei host);


    /// <summary>
    /// Updates a replication host.
    /// </summary>
    bool Update(ReplicationHostDei host);


    /// <summary>
    /// Checks if host exists by given address.
    /// </summary>
    bool Exists(string hostAddress);


    /// <summary>
    /// Checks if host or account with the provided name exists
    /// </summary>
    /// <param name="hostName"></param>
    /// <returns></returns>
    bool HostNameExists(string hostName);


    /// <summary>
    /// Getter.
    /// </summary>
    List<ReplicationHost> Get();


    /// <summary>
    /// Getter.
    /// </summary>
    Dictionary<string, ReplicationHost> Get(List<string> hostIds);

    /// <summary>
    /// Gets a replication host by Id.
    /// Throws exception if no host is present configured with given id.
    /// </summary>
    ReplicationHost Get(string hostId);


    /// <summary>
    /// Gets replication hosts with given cluster Id.
    /// </summary>
    List<ReplicationHost> GetByClusterId(string clusterId);


    /// <summary>
    /// Gets replication host configuration with given address.
    /// </summary>
    ReplicationHost GetByAddress(string hostAddress);


    /// <summary>
    /// Deletes replication host configurations with given Id.
    /// </summary>
    bool Delete(string hostId);


    /// <summary>
    /// Deletes replication host configuration.
    /// </summary>
    bool Delete(ReplicationHost host);


    /// <summary>
    /// Updates host accessibility status.
    /// </summary>
    bool SetHostAccessibiltyStatus(string hostId, HostAccessibilityStatus hostAccessibilityStatus);


    /// <summary>
    /// Records the OS type reported for the host; the result says whether it was saved.
    /// </summary>
    bool UpdateHostOperatingSystemType(string hostId, HostOperatingSystemType hostOperatingSystemType);

    #endregion
  }
}
