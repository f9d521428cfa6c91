namespace Lannoto.Constants
{
  /// <summary>
  /// Byte sizes shared by the data transfer code: THE_128K is the block that hashing, restore
  /// lookups and the inactive-area markers work in; the larger ones size work buffers.
  /// </summary>
  public static class Memory
  {
    public const int THE_128K = 128 * 1024;
    public const int EIGHT_MB = 8 * 1024 * 1024;
    public const int TEN_MB = 10 * 1024 * 1024;
  }
}
