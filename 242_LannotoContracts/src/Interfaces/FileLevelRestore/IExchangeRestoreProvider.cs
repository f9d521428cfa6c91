/*
 * Declares a WCF service contract for browsing and extracting Exchange mailbox data from a
 * backed-up database. Setup goes through Initialize, InitializeSbl or InitializeStreamV9. The last
 * of these hands back the session Guid that most later operations take to select their session.
 * Tree nodes and preview items have separate Request and Retrieve calls. Extraction has calls to
 * reset a list, queue items, extract to a path, read progress and cancel.
 */
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceProcess;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using HostType = Lannoto.Vmb.SharedContracts.Data.Config.HostType;

namespace Lannoto.Contracts.Interfaces.FileLevelRestore
{
    /// <summary>
    /// Every member declared here carries OperationContract and so is exposed to service clients,
    /// and IDisposable lets a holder release the provider with a using block.
    /// </summary>
    [ServiceContract]
    public interface IExchangeRestoreProvider : IDisposable
    {
        [OperationContract]
        void Initialize(string edbpath, BackupLocation location);

        /// <summary>
        /// Pages preview items by a start index and a count within the given session.
        /// </summary>
        [OperationContract]
        List<ExchangePreview> RetrievePreviewItems(int startItem, int count, Guid exchangeSessionToken);

        [OperationContract]
        void RequestPreviewItems(string n, Guid exchangeSessionToken);

        [OperationContract]
        void RequestTreeSubNodes(string id, Guid exchangeSessionToken);

        /// <summary>
        /// Takes the last received id and a maximum count, and returns a new id through newID
        /// alongside the nodes.
        /// </summary>
        [OperationContract]
        List<ExchangeTreeNode> RetrieveTreeNodes(int max, long lastReceivedID, out long newID,
            Guid exchangeSessionToken);

        [OperationContract]
        bool SortActiveMailList(ExchangeColumn col, bool isAscending, Guid exchangeSessionToken);

        [OperationContract]
        int CurrentMailboxCount(Guid exchangeSessionToken);

        [OperationContract]
        ExchangeEmail GetFullEmail(ExchangeItemID e, Guid exchangeSessionToken);

        [OperationContract]
        ExchangeExtractionProgress GetExtractionProgress(Guid exchangeSessionToken);

        [OperationContract]
        void CancelExtraction(Guid exchangeSessionToken);

        [OperationContract]
        void InitializeSbl(ServiceAuthDetails serviceAuthDetails);

        /// <summary>
        /// Of the setup calls, only this one returns a session Guid, through its out parameter,
        /// matching the Guid the session-scoped operations take.
        /// </summary>
        [OperationContract]
        void InitializeStreamV9(Guid realmId, string customerID, string clusterID, string vmID, DateTime version, string originalPath,
            string edbLocation, string password, HostType hostType, BackupLocation location, out Guid exchangeSessionToken);

        [OperationContract]
        void Reset();

        [OperationContract]
        void Quit();

        [OperationContract]
        List<ExchangeTreeNode> GetSubfolders(string nodeID, Guid exchangeSessionToken);

        [OperationContract]
        void ResetExtractList(Guid exchangeSessionToken);

        [OperationContract]
        void QueueExtractItems(List<ExchangeItemID> items, Guid exchangeSessionToken);

        [OperationContract]
        void Extract(string path, Guid exchangeSessionToken);
    }
}
