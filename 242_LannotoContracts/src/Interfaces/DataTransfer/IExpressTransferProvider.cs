using System;
using Lannoto.Contracts.Data.DataTransfer;
using static Lannoto.Contracts.Data.DataTransfer.Treatment;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.DataTransfer;

/// <summary>
/// This copies a single file with treatment applied. Pass restore set to true to reverse the
/// direction.
/// </summary>
public interface IExpressTransferProvider
{
    /// <summary>
    /// This event reports progress while Copy runs.
    /// </summary>
    event EventHandler<DataTransferProgressEventArgs> DataTransferProgressEvent;

    void Copy(string sourceFile, string destinationFile, bool restore = false, TreatmentType treatment = TreatmentType.CompFull, string password = "", ILogProvider logger = null);

    /// <summary>
    /// An operation exclusively used by cloud replication (asynchronous) which when called, will mark the operation as cancelled/aborted 
    /// </summary>
    void Abort();
}
