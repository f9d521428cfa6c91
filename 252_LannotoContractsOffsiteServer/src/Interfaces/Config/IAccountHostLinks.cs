using Lannoto.Contracts.OffsiteServer.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// Interface for AccountHostLinks class.
  /// Methods to manage user account links to replication host account.
  /// </summary>
  public interface IAccountHostLinks
  {
    #region Public methods

    /// <summary>
    /// Links source user account to destination replication host with given Id
    /// </summary>
    bool Link(AccountHostLink link);


    /// <summary>
    /// Links source account id userAccountId to the destination replication host with id replicationHostId.
    /// </summary>
    /// <param name="accountId">Id of source user account</param>
    /// <param name="replicationHostId">Id of destination replication host</param>
    /// <param name="isDefault">Link default or not.</param>
    /// <returns>True for successful link creation.</returns>
    bool Link(string accountId,
              string replicationHostId, 
              bool isDefault);



    /// <summary>
    /// Unlinks user account from linked replication host with given Id.
    /// </summary>
    bool UnLink(string id);


    /// <summary>
    /// Unlinks user account with id userAccountId from any replication host.
    /// </summary>
    /// <param name="accountId">Id of account to unlink.</param>
    /// <returns>True on successful process.</returns>
    bool UnLinkByAccountId(string accountId);


    /// <summary>
    /// Unlinks replication host with id replicationHostId from any account.
    /// </summary>
    /// <param name="replicationHostId">Id of replication host.</param>
    /// <returns>True on successful process.</returns>
    bool UnLinkByReplicationHostId(string replicationHostId);


    /// <summary>
    /// Gets replication host link with given Id.
    /// </summary>
    List<AccountHostLinkEx> GetByAccountId(string accountId);


    /// <summary>
    ///  Gets all account host links.
    /// </summary>
    List<AccountHostLinkEx> Get();


    /// <summary>
    /// Number of configured account links per replication host id.
    /// </summary>
    Dictionary<string, int> GetConfiguredByHostIdCount();

    #endregion
  }
}
