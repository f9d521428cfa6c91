/*
 * Defines the WCF contract for browsing an Exchange database held in a backup and restoring single
 * items from it. ExchangeItemLevelRestoreInitializeStream returns a Guid, and it is the only call
 * here that produces the exchangeSessionToken the folder, preview, tree, extraction, sort and
 * count calls take. Browsing is split between request calls that return only a success flag and
 * retrieve calls that return lists, while items to extract are queued with
 * ExchangeQueueExtractItems. ExchangeItemLevelRestoreInitialize, Reset and Dispose take only the
 * string session token.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.SubAgent.Interface {
    [ServiceContract]
    public interface ISubAgentExchangeItemLevelRestore {
        /// <summary>
        /// Takes the backup drive path, the EDB location and the encryption and Hyper-V settings as
        /// separate arguments; its Guid output has to be kept and passed to the later calls of the
        /// same restore.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, string backupDrivePath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted, string password, bool isHyperV, BackupLocation backupLocation, out Guid exchangeSessionToken);

		[OperationContract]
        SubAgentServiceReturn GetExchangeSubfolders(string sessionToken, string nodeId, Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreInitialize(string sessionToken, string edbpath, BackupLocation backupLocation);

        /// <summary>
        /// startItem and count choose a window of preview items; the out list comes before the Guid
        /// here, so positional callers must keep that order.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, int startItem, int count, out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, string n,
            out bool success, Guid exchangeSessionToken);
		
		[OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, string nodeId,
            out bool success, Guid exchangeSessionToken);

        /// <summary>
        /// max and lastAcknowledgement go in, newAcknowledgement and the node list come out; both
        /// acknowledgements are long, so a caller can feed each reply's value into the next call.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, int max,
            long lastAcknowledgement, out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList,
            Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, string path, out bool success,
            Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, ExchangeItemID e,
            out ExchangeEmail exchangeEmail, Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken,
            out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, out bool success,
            Guid exchangeSessionToken);

        /// <summary>
        /// Takes a List of ExchangeItemID, so several items go out in one call, unlike
        /// ExchangeItemLevelRestoreExtract, which takes a single path.
        /// </summary>
        [OperationContract]
        SubAgentServiceReturn ExchangeQueueExtractItems(string sessionToken,
            List<ExchangeItemID> items, Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, out bool success);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, out bool success);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, ExchangeColumn column, bool isAscending, Guid exchangeSessionToken);

        [OperationContract]
        SubAgentServiceReturn ExchangeItemLevelRestoreGetCurrentMailboxCount(string sessionToken, Guid exchangeSessionToken, out int currentMailboxCount);
    }
}
