using System;

namespace Lannoto.Constants.Maintenance
{
  /// <summary>
  /// variables that control how the maintenance and heartbeat functionality in the agent, server and AMC will behave.
  /// </summary>
  public static class AgentMaintenance
  {
    /// <summary>
    /// Interval is in milliseconds: 300000 ms is 5 minutes. These fields are mutable statics, so
    /// any assignment changes the value for every reader in the process.
    /// </summary>
    public static int HeartbeatIntervalMs = 300000; //5 minutes
    /// <summary>
    /// Stale window of 48 hours is 576 intervals of 5 minutes.
    /// </summary>
    public static TimeSpan HeartbeatStale = TimeSpan.FromHours(48);
  }
}
