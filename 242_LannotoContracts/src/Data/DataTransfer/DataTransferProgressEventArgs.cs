/*
 * Event data that carries one DataTransferProgress snapshot; the property is set only by the
 * constructor.
 */
using System;

namespace Lannoto.Contracts.Data.DataTransfer
{
    public class DataTransferProgressEventArgs : EventArgs
    {
        public DataTransferProgress DataTransferProgress { get; private set; }

        public DataTransferProgressEventArgs(DataTransferProgress dataTransferProgress)
        {
            DataTransferProgress = dataTransferProgress;
        }
    }
}
