/*
 * Event arguments for a finished download. The constructor copies the token, file id, received
 * bytes, dequeue result and error message into settable properties without validation, so the
 * reference values may be null.
 */
using System;

namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    public class RemoteDataTransferDownloadEventArgs : EventArgs
    {
        public string FileId { get; set; }
        public byte[] DataReceived { get; set; }
        public int Token { get; set; }
        public RemoteDataTransferDequeueResult DownloadResult { get; set; }
        public string ErrorMessage { get; set; }

        public RemoteDataTransferDownloadEventArgs(int token, string fileId, byte[] dataReceived, RemoteDataTransferDequeueResult downloadResult, string errorMessage)
        {
            Token = token;
            FileId = fileId;
            DataReceived = dataReceived;
            DownloadResult = downloadResult;
            ErrorMessage = errorMessage;
        }
    }
}
