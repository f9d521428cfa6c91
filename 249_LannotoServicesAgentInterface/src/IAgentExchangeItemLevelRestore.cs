/*
 * Contract for restoring single Exchange items from a backup.
 * ExchangeItemLevelRestoreInitializeStream returns a Guid that every other call here except Reset
 * and Dispose takes alongside the session token, so it must come first. Tree and preview data are
 * requested by calls that return only a success flag and are read back by separate calls that
 * return lists. Extraction is queued, started, polled for progress and cancelled through separate
 * operations.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.Agent.Interface
{
    [ServiceContract]
    public interface IAgentExchangeItemLevelRestore
    {
        [OperationContract]
        ServiceReturn GetExchangeSubfolders(string sessionToken, string connectedHostId, string nodeId, Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList);

        /// <summary>
        /// Previews come back as a window of count items beginning at startItem, so a caller pages
        /// through the list by moving startItem.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, string connectedHostId, int startItem, int count, out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string hostId, string n, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string hostId, string nodeId, out bool success, Guid exchangeSessionToken);

        /// <summary>
        /// Tree nodes are paged by acknowledgement: the caller sends the last value it received and
        /// gets newAcknowledgement back to send on the next call, with max bounding the batch.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, string hostId, int max, long lastAcknowledgement, out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, string connectedHostId, string path, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, string connectedHostId, ExchangeItemID e, out ExchangeEmail exchangeEmail, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, string hostId, out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, string connectedHostId, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeQueueExtractItems(string sessionToken, string connectedHostId, List<ExchangeItemID> items, Guid exchangeSessionToken);

        /// <summary>
        /// Reset and Dispose take no Exchange session Guid, unlike every other operation in this
        /// contract.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, string connectedHostId, out bool success);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, string connectedHostId, out bool success);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, string connectedHostId, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, string connectedHostId, ExchangeColumn column, bool isAscending, Guid exchangeSessionToken);

        [OperationContract]
        ServiceReturn ExchangeItemLevelResotreGetCurrentMailboxCount(string sessionToken, string hostId, Guid exchangeSessionToken, out int currentMailboxCount);

        /// <summary>
        /// The backup to open is identified by location, VM system guid, drive path, customer,
        /// cluster and timestamp. The password travels with the encrypted flag, and the out Guid is
        /// the session token the later calls need.
        /// </summary>
        [OperationContract]
        ServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, string connectedHostId, string restoreAdditionalInformation, string vmSystemGuid, string backupDrivePath, string customerId, DateTime timestamp, string edbLocation, bool encrypted, string password, HostType hostType, BackupLocation backupLocation, string clusterId, out Guid exchangeSessionToken);
    }
}
