/*
 * The direction of a file transfer: Upload or Download.
 */
namespace Lannoto.Contracts.OffsiteServer.Data
{
  public enum FileTransferType
  {
    Upload,
    Download
  }
}
