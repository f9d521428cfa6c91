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
        None
    }
}
