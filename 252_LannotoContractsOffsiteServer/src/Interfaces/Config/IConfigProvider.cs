/*
 * Configuration storage contracts: IConfigProvider creates the config schema and opens either an
 * IConfigContext, which yields raw IDbCommand objects, or an IConfigUow that groups one repository
 * per configuration area. Both are disposable and both have SaveChanges.
 */
using Lannoto.Contracts.Interfaces.Config.Repositories;
using System;
using System.Data;

namespace Lannoto.Contracts.OffsiteServer.Interfaces.Config
{
  public interface IConfigContext : IDisposable
  {
    IDbCommand CreateCommand();


    void SaveChanges();
  }


  public interface IConfigProvider
  {
    void CreateConfigSchema();


    IConfigContext GetDbContext(
      bool readonlyMode);


    /// <summary>
    /// readonlyMode defaults to false here but has no default on GetDbContext, so GetConfigUow()
    /// with no argument opens a unit of work that is not read-only.
    /// </summary>
    IConfigUow GetConfigUow(bool readonlyMode = false);
  }


  public interface IConfigUow : IDisposable
  {
    void SaveChanges();


    IBackupLocations                 BackupLocations { get;}


    IUserAccounts                    UserAccounts { get; }


    IUserAccountLocations            UserAccountLocations { get; }


    IEntityRetentionPolicies         EntityRetentionPolicies { get; }


    ICredentials                     Credentials { get; }


    IProtectedDatas                  ProtectedDatas { get; }


    IGlobals                         Globals { get; }


    IDataVerificationSettings        DataVerificationSettings { get; }


    IReplicationHosts                ReplicationHosts { get; }


    IClusters                        Clusters { get; }


    IAccountHostLinks                AccountHostLinks { get; }


    IOffsiteCopySettings             OffsiteCopySettings { get; }
    

    IVirtualMachineOffsiteLocationPools
                                     VirtualMachineOffsiteLocationPools { get;}
  }
}
