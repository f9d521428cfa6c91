/*
 * Event arguments for upload progress or failure: a token, a running byte count, an error flag and
 * its message. All four are copied unchecked from the constructor.
 */
using System;

namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    public class RemoteDataTransferUploadEventArgs : EventArgs
    {
        public int Token { get; set; }

        public long BytesSent { get; set; }

        public bool Error { get; set; }

        public string ErrorMessage { get; set; }

        public RemoteDataTransferUploadEventArgs(int token, long bytesSent, bool error, string errorMessage)
        {
            Token = token;
            BytesSent = bytesSent;
            Error = error;
            ErrorMessage = errorMessage;
        }
    }
}
