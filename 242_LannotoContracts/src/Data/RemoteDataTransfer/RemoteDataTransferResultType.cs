using System;

namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    /// <summary>
    /// This enum is marked Serializable only, so binary serialization stores the numeric value.
    /// Reordering changes the meaning of stored data.
    /// </summary>
    [Serializable]
    public enum RemoteDataTransferResultType
    {
        Acknowledged,
        VerificationFailed,
        Exception,
        None,
        /// <summary>
        /// The server cannot take the data at all (for example a setting it does not support), so
        /// sending it again does not help.
        /// </summary>
        NonRetryableError
    }
}
