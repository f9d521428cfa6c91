/*
 * Declares the WCF contract for browsing and restoring items from an Exchange database held in a
 * backup. ExchangeItemLevelRestoreInitializeStream hands out a Guid exchange session token, which
 * most later calls take along with the session token and Host. Tree nodes and previews are
 * requested by one call and collected by another, and extraction is queued, started, polled and
 * cancelled.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;

using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Agent.Interface.Data;

namespace Lannoto.Agent.Interface
{
    [ServiceContract]
    public interface IAgentExchangeItemLevelRestore
    {
        /// <summary>
        /// The out Guid is the handle for this restore session and must be kept for every call
        /// below that asks for exchangeSessionToken.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, Host host, string backupDrivePath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted, string password, bool isHyperV, BackupLocation backupLocation, out Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn GetExchangeSubfolders(string sessionToken, Host host, string nodeId, Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreRetrievePreviewItems(string sessionToken, Host host, int startItem, int count, out List<ExchangePreview> exchangePreviewList, Guid exchangeSessionToken);

        /// <summary>
        /// No preview items are returned here; they are only exposed through
        /// ExchangeItemLevelRestoreRetrievePreviewItems.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreRequestPreviewItems(string sessionToken, Host host, string n, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreRequestTreeSubNodes(string sessionToken, Host host, string nodeId, out bool success, Guid exchangeSessionToken);

        /// <summary>
        /// The caller sends lastAcknowledgement and receives newAcknowledgement, which it can pass
        /// back on its next call.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreRetrieveTreeNodes(string sessionToken, Host host, int max, long lastAcknowledgement, out long newAcknowledgement, out List<ExchangeTreeNode> exchangeTreeNodeList, Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreExtract(string sessionToken, Host host, string path, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreGetFullEmail(string sessionToken, Host host, ExchangeItemID e, out ExchangeEmail exchangeEmail, Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreGetExtractionProgress(string sessionToken, Host host, out ExchangeExtractionProgress exchangeExtractionProgress, Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreCancelExtraction(string sessionToken, Host host, out bool success, Guid exchangeSessionToken);

        [OperationContract]
        AgentServiceReturn ExchangeQueueExtractItems(string sessionToken, Host host, List<ExchangeItemID> items, Guid exchangeSessionToken);

        /// <summary>
        /// Reset and Dispose take no exchange session token, so they cannot single out one exchange
        /// session.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, Host host, out bool success);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, Host host, out bool success);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, Host host, Guid exchangeSessionToken);

        /// <summary>
        /// Takes an edb path and a backup location, but unlike
        /// ExchangeItemLevelRestoreInitializeStream it returns no exchange session token.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreInitialize(string sessionToken, Host host, string edbpath, BackupLocation backupLocation);

        [OperationContract]
        AgentServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, Host host, ExchangeColumn column, bool isAscending, Guid exchangeSessionToken);

        /// <summary>
        /// The count comes back through the out parameter, while the return value still carries the
        /// call's status.
        /// </summary>
        [OperationContract]
        AgentServiceReturn ExchangeItemLevelResotreGetCurrentMailboxCount(string sessionToken, Host host, Guid exchangeSessionToken, out int currentMailboxCount);
    }
}
