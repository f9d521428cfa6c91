/*
 * Contract for a client that uploads byte arrays and downloads data by file id. Each call carries
 * an int token and returns failure text through an out message. Initialize takes the simultaneous
 * thread count and the connection details. Downloaded data is handed to the func given to
 * SetDataDownloadedFunc. Counters track successful and failed transfers, and bytes moved, in each
 * direction.
 */
using System.Threading;

using Lannoto.Contracts.Data.RemoteDataTransfer;

namespace Lannoto.Contracts.Interfaces.RemoteDataTransfer
{
    public interface IRemoteDataTransferClient
    {
        bool Initialized { get; }

        long UploadedCount { get; }
        long DownloadedCount { get; }
        long FailedUploadedCount { get; }
        long FailedDownloadedCount { get; }

        long BytesUploaded { get; }
        long BytesDownloaded { get; }

        Semaphore ResourceLock { get; }

        void Initialize(int simultaneousThreads, RemoteDataTransferConnectionDetails connectionDetails);

        void SetDataUploadedFunc(System.Func<RemoteDataTransferUploadEventArgs, bool> dataUploadedFunc);

        void SetDataDownloadedFunc(System.Func<RemoteDataTransferDownloadEventArgs, bool> dataDownloadedFunc);


        // upload supplied data as an array of bytes
        bool UploadData(int token, byte[] dataToStream, RemoteDataTransferSettings dataTransferSettings, out string message);

        // download data for supplied file id via the download func set
        bool DownloadData(int token, string fileId, RemoteDataTransferSettings dataTransferSettings, out string message);

        void CloseAndDispose();
    }
}
