namespace Lannoto.Constants.ConfigSync
{
  /// <summary>
  /// Timing of the backup agents' configuration sync (this build's value; the first commit does
  /// not hold it).
  /// </summary>
  public static class ConfigSyncConstants
  {
    /// <summary>
    /// Milliseconds between two checks of the configuration against the agent's: 300000 ms is
    /// 5 minutes.
    /// </summary>
    public static int ConfigSyncHeartbeat = 300000;
  }
}
