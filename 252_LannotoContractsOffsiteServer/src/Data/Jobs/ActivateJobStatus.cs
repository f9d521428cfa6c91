/*
 * Result of a job activation check: whether the job has active tasks, and whether an exclusive
 * operation of a given type is running.
 */
using Lannoto.Contracts.Data.Jobs;

namespace Lannoto.Contracts.OffsiteServer.Data.Jobs
{
  public class ActivateJobStatus
  {
    public bool JobHasActiveTasks { get; set; }
    public bool ExlusiveOperationCurrentlyRunning { get; set; }
    public JobOperationType ExclusiveJobOperationType { get; set; }

    /// <summary>
    /// Leaves both flags false and ExclusiveJobOperationType at the enum's default value.
    /// </summary>
    public ActivateJobStatus()
    {
    }

    public ActivateJobStatus(bool hasActiveTasks,
      bool exclusiveOperationRunning, JobOperationType exclusiveOperationType)
    {
      JobHasActiveTasks = hasActiveTasks;
      ExlusiveOperationCurrentlyRunning = exclusiveOperationRunning;
      ExclusiveJobOperationType = exclusiveOperationType;
    }
  }
}
