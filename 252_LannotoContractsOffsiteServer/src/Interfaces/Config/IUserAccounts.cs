using Lannoto.Contracts.OffsiteServer.Data.Config;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System.Collections.Generic;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  /// <summary>
  /// User accounts; most reads skip inactive accounts unless activeOnly is false.
  /// </summary>
  public interface IUserAccounts
  {
    #region Public methods

    UserAccount Get(string id, bool activeOnly = true);


    UserAccount GetByUsername(string username, bool activeOnly = true);

    
    /// <summary>
    /// Key: whether the username is unique; Value: whether the account is active.
    /// </summary>
    KeyValuePair<bool, bool> IsUsernameUniqueAndActive(
        string username);



    /// <summary>
    /// By default sorted by display name ascending, CMC and non-CMC accounts together, active only.
    /// </summary>
    IEnumerable<UserAccount> Get(bool sortedByDisplayNameAscending = true, bool onlyCmcAccounts = false, bool activeOnly = true);


    /// <summary>
    /// Creates user account.
    /// </summary>
    /// <param name="userAccount">user account object to create</param>
    /// <returns>user account id</returns>
    string Create(UserAccount userAccount);


    /// <summary>
    /// Creates all user account.
    /// </summary>
    /// <param name="userAccounts">IEnumerable of user accounts to create</param>
    /// <returns>IEnumerable of user accounts ids</returns>
    IEnumerable<string> Create(
      IEnumerable<UserAccount> userAccounts);


    /// <summary>
    /// Updates user account password.
    /// </summary>
    /// <param name="userAccount">user account to update</param>
    void ChangePassword(Credential userAccount);


    /// <summary>
    /// Updates user account details.
    /// </summary>
    /// <param name="userAccount">user account to update</param>
    void UpdateAccountDetails(UserAccount userAccount);


    /// <summary>
    /// Updates user account.
    /// </summary>
    /// <param name="userAccount">user account to update</param>
    void Update(UserAccount userAccount);


    /// <summary>
    /// Deletes user account.
    /// </summary>
    /// <param name="userAccountId">user account to delete</param>
    void PermanentDelete(string userAccountId);


    /// <summary>
    /// Sets account in an inactive state.
    /// </summary>
    /// <param name="userAccountId"></param>
    void SetAccountInActive(string userAccountId);


    /// <summary>
    /// Check if account username & password combination exists.
    /// </summary>
    /// <param name="username">username to check</param>
    /// <param name="password">password to check</param>
    /// <returns></returns>
    bool Authenticate(string username, string password);


    /// <summary>
    /// Convert account from custom to managed.
    /// </summary>
    /// <param name="id">user account id</param>
    /// <param name="grantedToEntityId">granted to entity id</param>
    /// <param name="displayName">display name</param>
    /// <returns>true if converted, false if otherwise</returns>
    bool ConvertUnmanagedAccountToManaged(string id, string grantedToEntityId, string displayName);


    /// <summary>
    /// Sets all accounts to unmanaged
    /// </summary>
    void SetAllAccountsToUnmanaged();


    /// <summary>
    /// Total count of user accounts.
    /// </summary>
    int GetAccountCount();

    #endregion
  }
}
