/*
 * Transfer tuning values with defaults: three retries per block, a wait of 5000 between retries,
 * no per-block verification, and zero for both per-second byte limits.
 */
namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    public class RemoteDataTransferSettings
    {
        public int BlockRetryCount { get; set; }
        public int BlockRetryWait { get; set; }
        public bool VerifyEachBlock { get; set; }
        public long MaxUploadBytesPerSecond { get; set; }
        public long MaxDownloadBytesPerSecond { get; set; }

        public RemoteDataTransferSettings()
        {
            BlockRetryCount = 3;
            BlockRetryWait = 5000;
            VerifyEachBlock = false;
            MaxDownloadBytesPerSecond = 0;
            MaxUploadBytesPerSecond = 0;
        }
    }
}
