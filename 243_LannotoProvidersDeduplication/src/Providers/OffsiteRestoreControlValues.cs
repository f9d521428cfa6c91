/*
 * Three control values: Abort is 0, SendMapping 1, End 2.
 */
namespace Lannoto.Providers.Deduplication.Providers
{
  public enum OffsiteRestoreControlValues
  {
    Abort = 0,
    SendMapping,
    End,
  }
}
