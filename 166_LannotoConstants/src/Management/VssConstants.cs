using System;

namespace Lannoto.Constants.Management
{
  /// <summary>
  /// Timings of the VSS snapshot garbage collector (this build's values; the first commit does not
  /// hold them).
  /// </summary>
  public static class VssConstants
  {
    /// <summary>
    /// How often the garbage collector looks for snapshots nothing uses any more; a volume that
    /// does not use CBT is dropped once its request has had no heartbeat for one tick and five
    /// minutes.
    /// </summary>
    public static TimeSpan SnapshotGarbageCollectorTimerTick = TimeSpan.FromMinutes(15);
  }
}
