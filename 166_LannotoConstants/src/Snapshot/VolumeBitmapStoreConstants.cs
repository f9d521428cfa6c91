namespace Lannoto.Constants.Snapshot
{
  /// <summary>
  /// Transfers of CBT volume bitmaps between a backup agent and the agent's bitmap store (this
  /// build's values; the first commit does not hold them).
  /// </summary>
  public static class VolumeBitmapStoreConstants
  {
    /// <summary>
    /// Bytes of a bitmap sent or read in one call.
    /// </summary>
    public const int TransmitterChunkSizeBytes = 1024 * 1024;

    /// <summary>
    /// Hours without a call after which the store drops a transfer session.
    /// </summary>
    public const int TransmitterSessionStaleHours = 24;
  }
}
