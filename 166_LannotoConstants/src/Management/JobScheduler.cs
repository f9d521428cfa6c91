using System;

namespace Lannoto.Constants.Management
{
  /// <summary>
  /// Timings of the job scheduler (this build's values; the first commit does not hold them).
  /// </summary>
  public static class JobScheduler
  {
    /// <summary>
    /// How long after its start the scheduler first looks at the schedules; it then looks every
    /// 30 seconds.
    /// </summary>
    public static TimeSpan JobSchedulerStartAfter = TimeSpan.FromSeconds(30);

    /// <summary>
    /// How long continuous protection pauses after two continuous-protection milestones in a row
    /// have failed.
    /// </summary>
    public static TimeSpan FailedMilestoneSleep = TimeSpan.FromHours(1);
  }
}
