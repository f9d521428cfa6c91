/*
 * WCF contract for browsing and extracting items from an Exchange database during a restore. Every
 * operation takes the caller's sessionToken, and most also take an exchangeSessionToken Guid. Only
 * ExchangeItemLevelRestoreInitializeStream hands that Guid back, so it has to be called before the
 * operations that need it. Tree nodes and preview items are requested by one call and collected by
 * another, and extraction is queued, then polled for progress and can be cancelled.
 */
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace Lannoto.Services.BackupAgent.Interface
{
    [ServiceContract]
    public interface IBackupAgentExchangeItemLevelRestore
    {
        [OperationContract]
        ServiceReturn GetExchangeSubfolders(string sessionToken, string nodeId, Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList);

        /// <summary>
        /// Unlike InitializeStream, this takes the EDB path and location directly and returns no
        /// exchangeSessionToken.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreInitialize(string sessionToken, string edbpath, BackupLocation backupLocation);

        /// <summary>
        /// startItem and count pick a window of the preview list; here the Guid comes after the out
        /// list, so positional callers must keep that order.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, int startItem, int count, out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken);

        /// <summary>
        /// The out success flag is separate from the ServiceReturn, so a call can complete while
        /// reporting that the request did not succeed.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string n, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string nodeId, out bool success, Guid exchangeSessionToken);

        /// <summary>
        /// The tree is read in batches: max caps the batch, and each newAcknowledgement returned is
        /// what the caller passes as lastAcknowledgement on its next call.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, int max, long lastAcknowledgement, out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, string path, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, ExchangeItemID e, out ExchangeEmail exchangeEmail, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeQueueExtractItems(string sessionToken, List<ExchangeItemID> items, Guid exchangeSessionToken);

        /// <summary>
        /// Reset and Dispose receive no exchangeSessionToken, so sessionToken is the only key they
        /// are given.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, out bool success);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, out bool success);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, ExchangeColumn column, bool isAscending, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreGetCurrentMailboxCount(string sessionToken, Guid exchangeSessionToken, out int currentMailboxCount);

        /// <summary>
        /// Takes the backup's coordinates (VM, drive path, timestamp, EDB location, encryption and
        /// password, host type, cluster and customer) and returns the exchangeSessionToken the
        /// other operations take.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, DateTime timestamp, string edbLocation, bool encrypted, string password, HostType hostType, BackupLocation backupLocation, string clusterId, string customerId, out Guid exchangeSessionToken);

    }
}
