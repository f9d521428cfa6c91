using System;
using Lannoto.Contracts.Data.Controllers;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Contracts.Interfaces.DataTransfer
{
    /// <summary>
    /// Provides connectivity to back up and deduplication agents
    /// </summary>
    public interface IDataTransferProvider
    {
        /// <summary>
        /// This event reports transfer progress while ProcessFile runs. ControlAbort raises no
        /// events.
        /// </summary>
        event EventHandler<DataTransferProgressEventArgs> DataTransferProgressEvent;

        /// <summary>
        /// Starts processing file for given context, configured by other parameters
        /// </summary>
        void ProcessFile(string sender = "");

        /// <summary>
        /// Returns last known progress for operation
        /// </summary>
        /// <returns></returns>
        DataTransferProgress GetProgress();

        /// <summary>
        /// Returns how long did the transfer last
        /// </summary>
        /// <returns></returns>
        TimeSpan GetDuration();

        /// <summary>
        /// Fetches the RSpace agent's transfer result details
        /// </summary>
        /// <returns></returns>
        BaseResult GetResult();

        /// <summary>
        /// Fetches the exception, if any RSpace agent encountered a failure
        /// </summary>
        /// <returns></returns>
        Exception GetException();

        /// <summary>
        /// Control command to abort transfer operation. Note: Will not cause any events to raise.
        /// </summary>
        void ControlAbort();

        /// <summary>
        /// Control command to pause/resume operation
        /// The caller must ensure the class is at a position once a paused state
        /// being read to gracefully pause and not continue once resumed.
        /// </summary>
        void ControlPauseResume(bool pause);

        /// <summary>
        /// Control command to throttle operation
        /// The caller must ensure the class is at a position once a paused state
        /// being read to gracefully pause and not continue once resumed.
        /// </summary>
        void ControlThrottle(int bytesPerSecond);

        //for SQL backup that needed to stop backup if datatransfer client process has failed so throw exception to the client.
        void ControlClientAbandonOperation();

        /// <summary>
        /// Each size is reported as plain and treated bytes. Treated is the size after the
        /// configured treatment. serverSide and offsite select which side and copy to measure.
        /// </summary>
        void GetFileSizes(out long sizeChangesPlain, out long sizeChangesTreated, out long sizeDeltaFilePlain,
            out long sizeDeltaFileTreated, out long sizeFullPlain, out long sizeFullTreated, bool serverSide = false, bool offsite = false);

        /// <summary>
        /// This reports plain and treated byte counts for the changes, for either the offsite or
        /// the local copy.
        /// </summary>
        void GetChangeSizes(bool offsite, out long plainText, out long treated);

        /// <summary>
        /// Check internal consistency by comparing undone blocks in memory indexes from RBT and DT. Returns a list of
        /// blocks that need to be verified using a stealth DT.
        /// </summary>
        /// <param name="stealthModeDb">Path to the stealth db containing blocks undone in memory</param>
        /// <param name="mismatchedOffsetsToProcess">List of mismatches to extract after performing a stealth DT</param>
        /// <returns>Returns the total number of mismatches found irrespective of the number of entries returned in mismatchedOffsetsToProcess</returns>
        bool StealthModeCompare(string stealthModeDb, out System.Collections.Generic.List<long> mismatchedOffsetsToProcess, out int totalMismatchCount, out int totalMatches);

        /// <summary>
        /// Processed the offsets/mismatches found with stealth mode. Use <ref>int totalOneBitMismatches</ref> out parameter
        /// for tracking the one bit mismatches which are unrecoverable
        /// </summary>
        /// <param name="offsets"></param>
        /// <param name="offsetsMismatched"></param>
        void ProcessDtCbtMismatch(System.Collections.Generic.List<long> offsets, out int totalOneBitMismatches);

        /// <summary>
        /// Push bootsector block from RBT to DT
        /// </summary>
        /// <param name="block">Bootsector</param>
        void PushBlockFromRbt(byte[] block);

        /// <summary>
        /// Gets a block by origOffset for Flr purpose.
        /// </summary>
        /// <param name="origOffset"></param>
        /// <returns></returns>
        byte[] GetBlockForFlr(long origOffset);

        /// <summary>
        /// On DT side, DT will read the database based on the strategy described in the options and will verify the checksum with the one provided.
        /// </summary>
        /// <param name="currentPath">The directory path to analyze</param>
        /// <param name="dbKeyPath">The path of the Bitkey.Analytics registry key (without the 'HKEY_LOCAL_MACHINE' main part of the path) used to store the verifications</param>
        /// <param name="treated">If plain or treated bytes should be considered</param>
        /// <returns></returns>
        void VerifyDatabase(string currentPath, string dbKeyPath, bool treated);

        /// <summary>
        /// Both hashes are read from the registry key path that VerifyDatabase uses.
        /// </summary>
        void GetVerificationData(string dbKeyPath, out string plaintextHash, out string treatedHash);
        /// <summary>
        /// This stores the plaintext and treated hashes under dbKeyPath for later comparison.
        /// </summary>
        void SetVerificationData(string dbKeyPath, string plaintextHash, string treatedHash);
        /// <summary>
        /// Sets the descriptor (If the DataTransfer provider has been configured to operate in server (RSpace Client) mode then the descriptor will be used to tell the server which vm and disk it is retrieving
        /// </summary>
        void SetClientDataTransferDescriptor(ClientDataTransferDescriptor clientDataTransferDescriptor);

        /// <summary>
        /// This is the server-side counterpart of SetClientDataTransferDescriptor.
        /// </summary>
        ServerDataTransferDescriptor GetServerDataTransferDescriptor();

        /// <summary>
        /// This blocks until the server's first pipe is running, so the transfer does not start too
        /// early.
        /// </summary>
        void WaitForServerFirstPipeRunning();
    }
}
