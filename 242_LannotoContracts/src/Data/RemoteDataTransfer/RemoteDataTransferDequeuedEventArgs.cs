/*
 * Event arguments carrying one file identifier, set through the constructor but still publicly
 * settable.
 */
using System;

namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    public class RemoteDataTransferDequeuedEventArgs : EventArgs
    {
        public string FileId { get; set; }

        public RemoteDataTransferDequeuedEventArgs(string fileId)
        {
            this.FileId = fileId;
        }
    }
}
