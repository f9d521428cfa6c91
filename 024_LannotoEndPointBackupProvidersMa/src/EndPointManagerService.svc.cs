/*
 * Plain data holder pairing an endpoint's id and name with the progress of its running job.
 */
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService {
  public class RunningJob {
    public string EndpointId { get; set; }

    public string EndpointName { get; set; }

    public JobProgress JobProgress { get; set; }
  }
}
