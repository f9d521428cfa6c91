/*
 * Logic-free data holder grouping an endpoint machine identifier with a backup location id, a
 * restore count, a policy name and a time.
 */
using System;
using Lannoto.Store.Contracts;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService {
  public class RealmRestoringEndpoint {
    public EndPointMachineIdentifier Endpoint { get; set; }
    public string BackupLocationId { get; set; }
    public int NumRestores { get; set; }
    public DateTime LastExtendedPolicytime { get; set; }
    public string RestoreAccessPolicyName { get; set; }
  }
}
