/*
 * Runs an Exchange restore session as the one WCF service object. It drives an asynchronous
 * library, opened as "esrdf.dll", through request calls and takes its answers as event callbacks.
 * Initialize or InitializeStreamV9 start a worker thread that opens and connects the library,
 * waits for the tree root and then sends Init; the stream variant first opens a partition of a
 * backed-up virtual disk and hands over the EDB file as InputStream. Folder nodes pass through
 * three callbacks (node, subfolder count, item count) into a cache, then into a queue polled by
 * RetrieveTreeNodes or a list awaited by GetSubfolders. Preview rows, full email details and
 * extraction progress are gathered by other callbacks under their own locks. Every public method
 * that checks the session token catches any exception and calls Reset, which tears the connection
 * down and clears all shared state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.Text;
using System.Threading;
using Lannoto.Common.Encryption;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.DataTransfer;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Factories;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Store.Services.Contracts;
using Lannoto.Vmb.SharedContracts.Data.Config;
using AsyncClient;
using AsyncClient.DataTypes.Full;
using Constants = Lannoto.Contracts.Data.DataTransfer.Constants;

namespace Lannoto.Apps.ExchangeRestore
{
    /// <summary>
    /// WCF hosts this single object for every call, so all fields below are shared between
    /// concurrent client calls and library callbacks; that is why almost every field has a lock
    /// next to it. IncludeExceptionDetailInFaults sends exception details back in faults.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single,
        IncludeExceptionDetailInFaults = true)]
    public class ExchangeRestoreProvider : AsyncClient.AsyncClient, IExchangeRestoreProvider, IDisposable
    {
        #region Static fields

        /// <summary>
        /// Set only by InitializeStreamV9 and compared with the token argument of each public
        /// query; a mismatch throws a coded message that the method's catch turns into a Reset.
        /// </summary>
        static Guid _exchangeSessionToken;

        private static readonly object instancelock = new object();
        /// <summary>
        /// Used by the parsing helpers to look up resource strings for the keys that the library
        /// puts in captions and field texts.
        /// </summary>
        private static readonly Installation inst = null;

        private static readonly ScopedTraceSource scopedTracer = null;
        private static readonly ExchangeTraceManager traceManager = null;
        /// <summary>
        /// Supplies the virtual disk, partition and file stream calls used in stream mode, and the
        /// disk close in CloseStreamMiddleLayer.
        /// </summary>
        private static readonly IFileLevelRestoreProvider ONE_PASS_RESTORE_CONTROLLER = null;
        private static readonly IProviderFactory providerFactory = null;

        /// <summary>
        /// Volatile so that the unlocked first check in Instance cannot see a reference to a
        /// half-built object.
        /// </summary>
        private static volatile ExchangeRestoreProvider _instance;

        /// <summary>
        /// Stored by InitializeSbl; OpenStreamForMiddleLayerV9 throws when it is still null, so
        /// InitializeSbl must run before a stream session starts.
        /// </summary>
        private ServiceAuthDetails _serviceAuthDetails = null;

        #endregion

        #region Static method

        /// <summary>
        /// Builds the tracing, the provider factory and the Installation once per process. The
        /// order matters: the factory takes its log provider from traceManager, and
        /// ONE_PASS_RESTORE_CONTROLLER comes from the factory. The instance field tempPath also
        /// calls providerFactory, which works because a static constructor always finishes before
        /// any instance is created.
        /// </summary>
        static ExchangeRestoreProvider()
        {
            //capture all trace in this dll in the scope of this object in the entire programm execution.
            var productBrandManager = new ProductBrandManager("");
            var profileFolderProvider = new ProfileFolderProvider(productBrandManager, null);
            traceManager = new ExchangeTraceManager(profileFolderProvider);

            scopedTracer = new ScopedTraceSource(traceManager.GetTraceSource(ExchangeTraceManager.Variety.ExchangeTraceManager));
            providerFactory = new ExchangeProviderFactory(traceManager.GetLogProvider(ExchangeTraceManager.Variety.ExchangeTraceManager));
            
            // Paired with SblStoreHelper.ReleaseInception in Dispose.
            SblStoreHelper.InitializeInception(profileFolderProvider, true, true);

            ONE_PASS_RESTORE_CONTROLLER = providerFactory.ItemLevelRestoreProvider;

            var filename = "C:\\something\\orui.exe";
            // A name ending in "_ug.exe" is mapped to the same name ending in ".exe" before it
            // goes to Installation.
            if (filename.EndsWith("_ug.exe"))
                filename = filename.Replace("_ug.exe", ".exe");

            // Set before the Installation below is constructed.
            Installation.NeedCheckLogSize = true;
            inst = new Installation(filename, true, productBrandManager);
        }

        /// <summary>
        /// Lazily creates the one instance with double-checked locking.
        /// </summary>
        public static ExchangeRestoreProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (instancelock)
                    {
                        // Checked again inside the lock because another thread may have created
                        // the instance between the first check and taking the lock.
                        if (_instance == null)
                        {
                            _instance = new ExchangeRestoreProvider();
                        }
                    }
                }

                return _instance;
            }
        }

        #endregion

        #region Constructor
        /// <summary>
        /// Private so that only Instance creates the object. Each library event is routed to a
        /// handler on this instance; the handlers for the tree, item, data and progress events fill
        /// the shared buffers below.
        /// </summary>
        ExchangeRestoreProvider()
        {
            OnGetTreeRoot += OnOnGetTreeRoot;
            OnInitFinish += OnOnInitFinish;
            OnGetNode += OnOnGetNode;
            OnGetNodes += OnOnGetNodes;
            OnGetSubCnt += OnOnGetSubCnt;
            OnGetItemsCnt += OnOnGetItemsCnt;
            OnGetItem += OnOnGetItem;
            OnGetDataItem += OnOnGetDataItem;
            OnProgressExChange += OnOnProgressExChange;
            OnRecoverFinish += OnOnRecoverFinish;
            OnReInitFinish += OnOnReInitFinish;
        }

        /// <summary>
        /// A batch of nodes is handled as single nodes, one after another; a null list does
        /// nothing.
        /// </summary>
        private QueryState OnOnGetNodes(List<NodeInfo> node)
        {
            if (node != null)
                foreach (var n in node)
                    OnOnGetNode(n);

            return QueryState.qsCompleted;
        }

        /// <summary>
        /// Re-init completion needs no work here and is just acknowledged.
        /// </summary>
        static QueryState OnOnReInitFinish()
        {
            return QueryState.qsCompleted;
        }
        #endregion


        #region Recover region
        /// <summary>
        /// statuslock guards the three flags: statusInitA is set after Open, statusConnect after
        /// Connect and statusInit after the Init reply. The workers refuse to start when any of
        /// them is set, and only Reset clears them.
        /// </summary>
        readonly object statuslock = new object();
        bool statusInitA = false;
        bool statusConnect = false;
        bool statusInit = false;
        readonly object _progresslock = new object();
        readonly object dataitemlock = new object();

        /// <summary>
        /// Per-instance temporary folder passed as WorkDir in every Init; Quit disposes it.
        /// </summary>
        readonly IDisposableTemporaryFolderProvider tempPath = providerFactory.GetIDisposableTempFolderProvider(null, "", "");

        /// <summary>
        /// Progress values are written by OnOnProgressExChange, zeroed by Extract and read by
        /// GetExtractionProgress, all under _progresslock.
        /// </summary>
        uint progressPercentage = 0;
        uint progressMessages = 0;
        uint progressMailboxes = 0;
        uint progressFolders = 0;
        /// <summary>
        /// True from Extract until OnOnRecoverFinish, CancelExtraction or Reset. While true,
        /// ResetExtractList and QueueExtractItems leave extractList unchanged.
        /// </summary>
        bool extracting = false;

        /// <summary>
        /// Hand-over between GetFullEmail and OnOnGetDataItem: the caller records the id it wants,
        /// the callback stores the reply for it, both under dataitemlock.
        /// </summary>
        DataInfo returnedDataItem = null;
        ObjId dataitemobjid = null;

        /// <summary>
        /// Marks the run as finished, so the next GetExtractionProgress shows 100 percent with
        /// Running false.
        /// </summary>
        private QueryState OnOnRecoverFinish()
        {
            lock (_progresslock)
            {
                progressPercentage = 100;
                extracting = false;
            }

            return QueryState.qsCompleted;
        }

        private QueryState OnOnProgressExChange(ProgressEx data)
        {
            if (data.Action.StartsWith("@@PSTExportingMsg"))
            {
                lock (_progresslock)
                {
                    progressPercentage = data.Percent;
                    foreach (var r in data.Report)
                    {
                        switch (r.Description)
                        {
                            case "@@MailboxesMsg@@":
                                progressMailboxes = r.Number;
                                break;
                            case "@@FoldersMsg@@":
                                progressFolders = r.Number;
                                break;
                            case "@@MessagesMsg@@":
                                progressMessages = r.Number;
                                break;

                        }
                    }
                    return QueryState.qsCompleted;
                }
            }

            return QueryState.qsCompleted;
        }

        /// <summary>
        /// Replies are accepted only while a request is pending and only for the requested id; any
        /// other reply is dropped, and no waiting caller is woken.
        /// </summary>
        private QueryState OnOnGetDataItem(ObjId objId, DataInfo data)
        {
            lock (dataitemlock)
            {
                if (dataitemobjid == null || objId != dataitemobjid)
                    return QueryState.qsCompleted;

                returnedDataItem = data;
                Monitor.Pulse(dataitemlock);
            }
            return QueryState.qsCompleted;
        }

        /// <summary>
        /// Turns the asynchronous GetDataItem into a blocking call and maps the reply's views into
        /// an ExchangeEmail. dataitemlock is held from the request until Monitor.Wait releases it,
        /// so a reply that arrives quickly blocks on the lock and cannot pulse before the caller
        /// waits. The wait lasts at most 60 seconds.
        /// </summary>
        public ExchangeEmail GetFullEmail(ExchangeItemID e, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_006");

                if (e == null)
                    throw new Exception("null email parameter");

                lock (dataitemlock)
                {
                    returnedDataItem = null;
                    dataitemobjid = ConvertToObjId(e);
                    GetDataItem(dataitemobjid);
                    Monitor.Wait(dataitemlock, 60000);

                    // Still null after the wait means no matching reply came within 60 seconds;
                    // the catch then resets the session and returns null.
                    if (returnedDataItem == null)
                        throw new Exception("Did not receive email details");
                }

                // Captions are translated through resources first, so the case labels below are
                // compared with the translated texts.
                var data = ParseDataInfo(returnedDataItem);

                var res = new ExchangeEmail();
                foreach (var d in data.Views)
                {
                    switch (d.Caption)
                    {
                        case "Html bod&y":
                            res.HtmlBody = d.StringValue;
                            break;

                        case "Proper&ties":
                            // Each row holds the property name in p[0] and its value in p[1];
                            // names not listed here are skipped. ParseDataInfo translates only the
                            // column headers, so row values reach this switch untranslated.
                            foreach (var p in d.Table.Data)
                            {
                                switch (p[0])
                                {
                                    case "Codepage":
                                        res.Codepage = p[1];
                                        break;
                                    case "InternetHeaders":
                                        res.InternetHeaders = p[1];
                                        break;
                                    case "ClientSubmitTime":
                                        res.ClientSubmitTime = ParseDate(p[1]);
                                        break;
                                    case "Subject":
                                        res.Subject = p[1];
                                        break;
                                    case "From":
                                        res.From = p[1];
                                        break;
                                    case "To":
                                        res.To = p[1];
                                        break;
                                    case "Created":
                                        res.Created = ParseDate(p[1]);
                                        break;
                                    case "Type":
                                        res.Type = p[1];
                                        break;
                                    case "MIME From":
                                        res.MIMEFrom = p[1];
                                        break;
                                    case "MIME To":
                                        res.MIMETo = p[1];
                                        break;
                                    case "SMTP From":
                                        res.SMTPFrom = p[1];
                                        break;
                                    case "SMTP To":
                                        res.SMTPTo = p[1];
                                        break;
                                    case "Plain text":
                                        res.Plaintext = p[1];
                                        break;
                                }
                            }
                            break;

                        // Only the attachment names are copied; the attachment content is not read
                        // here.
                        case "&Attachments":
                            foreach (var a in d.Files)
                            {
                                res.AttachmentFilenames.Add(a.Name);
                            }
                            break;
                    }
                }

                return res;
            }
            catch (Exception)
            {
                Reset();
                return null;
            }
        }


        /// <summary>
        /// All five values are read under one lock, so the snapshot always comes from the same
        /// progress update.
        /// </summary>
        public ExchangeExtractionProgress GetExtractionProgress(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_007");

                lock (_progresslock)
                {
                    return new ExchangeExtractionProgress()
                    {
                        Folders = progressFolders,
                        Mailboxes = progressMailboxes,
                        Messages = progressMessages,
                        Percentage = progressPercentage,
                        Running = extracting
                    };
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "GetExtractionProgress");
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Lock order is rootlock then _progresslock. Nothing happens when no tree is loaded or no
        /// extraction is running.
        /// </summary>
        public void CancelExtraction(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_008");

                lock (rootlock)
                {
                    if (root == null)
                        return;

                    lock (_progresslock)
                    {
                        //must not cancel if not converting.
                        if (!extracting)
                            return;
                        Cancel(false, true);
                        extracting = false;
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "CancelExtraction");
                Reset();
            }
        }

        /// <summary>
        /// Returns the object to its unconnected state. statuslock is held throughout, so no worker
        /// can pass its status checks halfway through. Later library callbacks are ignored because
        /// they find root null, and anyone waiting in GetSubfolders is woken and returns null.
        /// </summary>
        public void Reset()
        {
            lock (statuslock)
            {
                lock (openlock)
                {
                    // The worker calls Reset from its own catch, so the current thread is never
                    // aborted; any other worker thread is aborted and forgotten.
                    if (t != null && t != Thread.CurrentThread)
                        t.Abort();
                    t = null;
                }

                // Cancel is sent only when Connect had succeeded.
                if (statusConnect) Cancel(true, true);

                Close();

                CloseStreamMiddleLayer();

                statusInitA = false;
                statusInit = false;
                statusConnect = false;
                lock (rootlock) { root = null; }

                lock (pqlock)
                {
                    // With ack back at 0 and latestSent empty, the next RetrieveTreeNodes starts a
                    // new sequence and has no old batch to send again.
                    treeNodeBuffer = new PriorityQueue();
                    ack = 0;
                    latestSent.Clear();
                }


                lock (treeNodeGotBuffer)
                    treeNodeGotBuffer.Clear();

                lock (treeNodeSubCntBuffer)
                    treeNodeSubCntBuffer.Clear();

                lock (cachelock)
                    cacheDict.Clear();

                lock (subfolderlock)
                {
                    subfolderloading = false;
                    subfoldernodelist = new List<ExchangeTreeNode>();
                    subfolderparentid = "";
                    subfoldernodecount = 0;
                    // subfoldercanceled plus PulseAll releases every GetSubfolders thread blocked
                    // in its wait loop.
                    subfoldercanceled = true;
                    Monitor.PulseAll(subfolderlock);
                }

                lock (_progresslock)
                    extracting = false;
            }
        }

        /// <summary>
        /// Resets, drops the temporary folder and then wakes one thread waiting on
        /// Program.QuitLock. A failure while disposing is only logged, so the pulse still happens.
        /// </summary>
        public void Quit()
        {
            lock (Program.QuitLock)
            {
                Reset();
                
                try
                {
                    tempPath.Dispose();
                }
                catch (Exception ex)
                {
                    Tracer.Warn("External_Process", ex, this, "Quit");
                }

                Monitor.Pulse(Program.QuitLock);
            }
        }

        /// <summary>
        /// Reverse of ConvertFromObjId. Id and ParentId each hold three 16-digit hex fields (Id,
        /// RootId, SubId); Types holds the item's 8-digit type and then the parent's. For example,
        /// an Id of "000000000000000A" followed by "0000000000000001" and then sixteen zeros gives
        /// Id 10, RootId 1 and SubId 0. A string that is too short or is not hex throws, and the
        /// public caller's catch resets.
        /// </summary>
        private static ObjId ConvertToObjId(ExchangeItemID id)
        {
            var objId = new ObjId();
            objId.Id = ulong.Parse(id.Id.Substring(0, 16), NumberStyles.HexNumber);
            objId.RootId = ulong.Parse(id.Id.Substring(16, 16), NumberStyles.HexNumber);
            objId.SubId = ulong.Parse(id.Id.Substring(32, 16), NumberStyles.HexNumber);
            objId.Type = uint.Parse(id.Types.Substring(0, 8), NumberStyles.HexNumber);
            objId.Parent.Id = ulong.Parse(id.ParentId.Substring(0, 16), NumberStyles.HexNumber);
            objId.Parent.RootId = ulong.Parse(id.ParentId.Substring(16, 16), NumberStyles.HexNumber);
            objId.Parent.SubId = ulong.Parse(id.ParentId.Substring(32, 16), NumberStyles.HexNumber);
            objId.Parent.Type = uint.Parse(id.Types.Substring(8, 8), NumberStyles.HexNumber);
            return objId;
        }

        /// <summary>
        /// Writes each field as upper-case, zero-padded hex, so Id and ParentId are always 48
        /// characters and Types 16. For example, Type 5 with parent type 3 gives Types
        /// "0000000500000003". The Id string is the key of cacheDict.
        /// </summary>
        private static ExchangeItemID ConvertFromObjId(ObjId id)
        {
            var newid = new ExchangeItemID();

            var str = new StringBuilder(48);
            str.Append(id.Id.ToString("X16"));
            str.Append(id.RootId.ToString("X16"));
            str.Append(id.SubId.ToString("X16"));
            newid.Id = str.ToString();

            str = new StringBuilder(48);
            str.Append(id.Parent.Id.ToString("X16"));
            str.Append(id.Parent.RootId.ToString("X16"));
            str.Append(id.Parent.SubId.ToString("X16"));
            newid.ParentId = str.ToString();

            newid.Types = id.Type.ToString("X8") + id.Parent.Type.ToString("X8");
            return newid;
        }
        #endregion


        #region Preview region

        /// <summary>
        /// Preview rows for one folder: OnOnGetItem fills items; RetrievePreviewItems,
        /// SortActiveMailList and CurrentMailboxCount read it. GetItemsCount is the count the
        /// folder reported, and GetItemsParent tells which folder's items are accepted.
        /// </summary>
        readonly object ItemsLock = new object();
        readonly List<ExchangePreview> items = new List<ExchangePreview>();
        int GetItemsCount = -1;
        ObjId GetItemsParent = null;
        /// <summary>
        /// The batch returned by the last RetrieveTreeNodes call, kept so that it can be queued
        /// again if the client did not confirm it.
        /// </summary>
        List<ExchangeTreeNode> latestSent = new List<ExchangeTreeNode>();
        /// <summary>
        /// Items queued for the next Extract; Extract sends a copy of it.
        /// </summary>
        List<ObjId> extractList = new List<ObjId>();

        /// <summary>
        /// Items whose parent differs from the requested folder are dropped. After translation, a
        /// row counts as an email only when it has exactly these six columns in this order; any
        /// other row is not stored. In that case items.Count stays below GetItemsCount, and
        /// SortActiveMailList keeps returning false.
        /// </summary>
        private QueryState OnOnGetItem(ItemInfo item)
        {
            lock (ItemsLock)
            {
                if (GetItemsParent != null && item.Description.obj_id.Parent != GetItemsParent)
                    return QueryState.qsCompleted;

                item = ParseItemInfo(item);

                ExchangePreview p = null;

                if (item.Data.Count == 6 && item.Data[0].Name == "Type" && item.Data[1].Name == "" && item.Data[2].Name == "Subject" && item.Data[3].Name == "From" && item.Data[4].Name == "To" && item.Data[5].Name == "Created")
                {
                    var express = new ExchangeEmailPreview();
                    express.ItemType = GridItemType.Mail;
                    // The unnamed second column carries only an icon, and its presence marks the
                    // mail as having attachments.
                    express.ContainsAttachments = item.Data[1].HasIcon;
                    express.Subject = item.Data[2].Text;
                    express.From = item.Data[3].Text;
                    express.To = item.Data[4].Text;
                    // Created holds display text from ParseDate, while CreatedDateTime keeps the
                    // library's time value that SentTime sorting uses.
                    express.Created = ParseDate(item.Data[5].Text);
                    express.ItemID = ConvertFromObjId(item.Description);
                    express.CreatedDateTime = item.Data[5].Time;
                    p = express;
                }

                if (p != null)
                    items.Add(p);

                return QueryState.qsCompleted;
            }
        }


        /// <summary>
        /// n is a cache key, that is a folder's Id string. ItemsLock stays held while the request
        /// is set up, so item callbacks wait until GetItemsParent names the new folder and the list
        /// is empty. The expected count comes from the Count that OnOnGetItemsCnt stored on the
        /// cached node.
        /// </summary>
        public void RequestPreviewItems(string n, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_002");

                lock (ItemsLock)
                {
                    ObjId objid = null;
                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(n))
                        {
                            var parent = cacheDict[n].node;
                            objid = ConvertToObjId(parent.ItemID);
                            GetItemsCount = parent.Count;
                        }
                        else
                        {
                            throw new Exception("Item not loaded");
                        }
                    }

                    items.Clear();
                    GetItemsParent = objid;
                    SetFilter(objid.Id);
                    GetItems(objid);
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "RequestPreviewItems");
                Reset();
            }
        }

        #endregion



        #region GetTreeRoot

        /// <summary>
        /// Entry in the folder cache. The root's parent is the root itself, so parent.parent can be
        /// read for any cached node. children stays null until the first child is added.
        /// </summary>
        private class CacheTreeNode
        {
            public CacheTreeNode parent;
            public ExchangeTreeNode node;
            public List<CacheTreeNode> children;
        }


        readonly object cachelock = new object();
        /// <summary>
        /// Keyed by the 48-character Id from ConvertFromObjId. treeNodeGotBuffer holds nodes
        /// waiting for their subfolder count and treeNodeSubCntBuffer holds nodes waiting for their
        /// item count; a node leaves each buffer when its callback arrives.
        /// </summary>
        readonly SortedDictionary<string, CacheTreeNode> cacheDict = new SortedDictionary<string, CacheTreeNode>();
        readonly SortedDictionary<string, ExchangeTreeNode> treeNodeGotBuffer = new SortedDictionary<string, ExchangeTreeNode>();
        readonly SortedDictionary<string, ExchangeTreeNode> treeNodeSubCntBuffer = new SortedDictionary<string, ExchangeTreeNode>();


        /// <summary>
        /// Asks the library for the children of a cached folder: GetRootLayer for the root,
        /// GetSubLayer for anything else. The answers come back through OnOnGetNode and end up in
        /// the queue or the subfolder list. An unknown id throws and resets; when no root is loaded
        /// the call returns quietly.
        /// </summary>
        public void RequestTreeSubNodes(string id, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_003");

                lock (rootlock)
                {
                    ExchangeItemID parent = null;

                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(id))
                        {
                            parent = cacheDict[id].node.ItemID;
                        }
                    }
                    if (parent == null)
                        throw new Exception();

                    if (root == null)
                        return;

                    lock (pqlock)
                    {
                        treeNodeBuffer.UpdatePriority(parent);
                    }

                    if (root.ItemID.Id == parent.Id)
                        GetRootLayer();
                    else
                        GetSubLayer(ConvertToObjId(parent));
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "RequestTreeSubNodes");
                Reset();
            }
        }

        /// <summary>
        /// Guards treeNodeBuffer, ack and latestSent.
        /// </summary>
        readonly object pqlock = new object();
        PriorityQueue treeNodeBuffer = new PriorityQueue();


        /// <summary>
        /// Polling with acknowledgement. The client passes the newID it received last time; if that
        /// differs from ack, the previous batch is queued again. Example: a call with 0 gives batch
        /// A and newID 1; a call with 1 gives batch B and newID 2; if B is lost and the client
        /// sends 1 again, B is queued again and returned with newID 3. At most max nodes are
        /// returned; with max 0 or less the list is empty, but ack still advances.
        /// </summary>
        public List<ExchangeTreeNode> RetrieveTreeNodes(int max, long lastReceivedID, out long newID, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_004");

                var result = new List<ExchangeTreeNode>();

                lock (rootlock)
                {
                    lock (pqlock)
                    {
                        if (lastReceivedID != ack)
                        {
                            foreach (var n in latestSent)
                            {
                                treeNodeBuffer.Enqueue(n);
                            }
                        }

                        newID = ++ack;

                        while (result.Count < max)
                        {
                            if (treeNodeBuffer.Items == 0)
                                break;

                            result.Add(treeNodeBuffer.Dequeue());
                        }

                        latestSent = result;
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "RetrieveTreeNodes");
                // -1 marks a failed call for the client; the session has been reset by then.
                newID = -1;
                Reset();
                return null;
            }
        }

        /// <summary>
        /// rootlock guards root, and the tree callbacks take it first. subfolderlock guards the
        /// five subfolder fields used by GetSubfolders and OnOnGetItemsCnt.
        /// </summary>
        readonly object rootlock = new object();
        long ack = 0;
        bool subfoldercanceled = false;
        
        bool subfolderloading = false;
        List<ExchangeTreeNode> subfoldernodelist = new List<ExchangeTreeNode>();
        string subfolderparentid = "";
        int subfoldernodecount = 0;

        /// <summary>
        /// Extracts into a directory: a path naming an existing file is rejected, and a missing
        /// directory is created. The queued items are copied and the progress is reset under
        /// _progresslock before Recover is sent, so a poller sees a running extraction at 0 percent
        /// from then on. OnOnRecoverFinish ends the running state.
        /// </summary>
        public void Extract(string path, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");

                //only support pst output
                if (File.Exists(path))
                {
                    throw new Exception("path points to a file");
                }

                //create dir if needed
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);

                List<ObjId> selected;
                lock (_progresslock)
                {
                    selected = new List<ObjId>(extractList);

                    extracting = true;
                    progressPercentage = 0;
                    progressFolders = 0;
                    progressMailboxes = 0;
                    progressMessages = 0;
                }

                var recover = new Recover();
                recover.Additional = new byte[] { 0x2 };
                recover.Fname = path;
                recover.Items = selected;

                Recover(recover);
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "Extract");
                Reset();
            }
        }

        /// <summary>
        /// While an extraction runs the list is kept, and the call silently does nothing.
        /// </summary>
        public void ResetExtractList(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");

                lock (_progresslock)
                {
                    if (!extracting)
                        extractList.Clear();
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "ResetExtractList");
                Reset();
            }
        }

        /// <summary>
        /// An item without ParentId is taken as a cache key, and the cached folder's full ItemID is
        /// queued; keys not in the cache are skipped. An item with a ParentId is converted as
        /// given. The whole call does nothing while extracting or for a null list, and duplicates
        /// are added again. Lock order is _progresslock then cachelock.
        /// </summary>
        public void QueueExtractItems(List<ExchangeItemID> items, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");

                lock (_progresslock)
                {
                    lock (cachelock)
                    {
                        if (!extracting && items != null)
                        {
                            foreach (var item in items)
                            {
                                if (item.ParentId == null)
                                {
                                    if (cacheDict.ContainsKey(item.Id))
                                    {
                                        extractList.Add(ConvertToObjId(cacheDict[item.Id].node.ItemID));
                                    }
                                }
                                else
                                {
                                    extractList.Add(ConvertToObjId(item));
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "QueueExtractItems");
                Reset();
            }
        }

        /// <summary>
        /// Returns the window from startItem up to startItem + count, cut at the end of the list.
        /// With 25 items, startItem 20 and count 10 give items 20 to 24; a startItem past the end
        /// gives an empty list, and a negative one throws and resets.
        /// </summary>
        public List<ExchangePreview> RetrievePreviewItems(int startItem, int count, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");

                List<ExchangePreview> result = new List<ExchangePreview>();

                lock (ItemsLock)
                {
                    var i = startItem + count;
                    if (i > items.Count)
                        i = items.Count;

                    for (var x = startItem; x < i; x++)
                    {
                        result.Add(items[x]);
                    }
                }

                return result;
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "RetrievePreviewItems");
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Sorts the loaded previews in place, which changes the order RetrievePreviewItems
        /// returns. It refuses (false) until every expected item has arrived or when any item is
        /// not an email preview. Descending order is the ascending result reversed. A column
        /// without a case here is not sorted, but it is still reversed when isAscending is false.
        /// </summary>
        public bool SortActiveMailList(ExchangeColumn col, bool isAscending, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");

                lock (ItemsLock)
                {
                    if (items.Count != GetItemsCount)
                        return false; //operation not available right now

                    if (items.Count == 0)
                        return true;

                    if (!items.All(x => x is ExchangeEmailPreview))
                        return false;

                    switch (col)
                    {
                        case ExchangeColumn.SentTime:
                            items.Sort((x, y) => DateTime.Compare(((ExchangeEmailPreview)x).CreatedDateTime, ((ExchangeEmailPreview)y).CreatedDateTime));
                            break;
                        case ExchangeColumn.From:
                            items.Sort((x, y) => string.Compare(((ExchangeEmailPreview)x).From, ((ExchangeEmailPreview)y).From, StringComparison.Ordinal));
                            break;
                        case ExchangeColumn.Subject:
                            items.Sort((x, y) => string.Compare(((ExchangeEmailPreview)x).Subject, ((ExchangeEmailPreview)y).Subject, StringComparison.Ordinal));
                            break;
                    }

                    if (!isAscending)
                        items.Reverse();

                    return true;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "SortActiveMailList");
                Reset();
                return false;
            }
        }

        /// <summary>
        /// Returns the number of preview rows loaded so far for the current folder, or -1 after a
        /// failure.
        /// </summary>
        public int CurrentMailboxCount(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");

                lock (ItemsLock)
                {
                    return items.Count;
                }
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "CurrentMailboxCount");
                Reset();
                return -1;
            }
        }

        /// <summary>
        /// Last stage of the node path: the node waiting here gets its item count and joins the
        /// cache under its parent. Where it goes next depends on the parent's parent. With root R,
        /// its folder A, A's folder B and B's folder C: A and B have R as their parent's parent and
        /// go to the queue, while C goes to the subfolder list.
        /// </summary>
        private QueryState OnOnGetItemsCnt(ObjId objId, int count)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.qsCompleted;

                //add count to the node and add it to the queue
                ExchangeTreeNode node = null;

                var id = ConvertFromObjId(objId).Id;

                lock (treeNodeSubCntBuffer)
                {
                    if (treeNodeSubCntBuffer.ContainsKey(id))
                    {
                        node = treeNodeSubCntBuffer[id];
                        treeNodeSubCntBuffer.Remove(id);
                    }
                }

                if (node == null)
                    return QueryState.qsCompleted;

                // This Count is what RequestPreviewItems later uses as the expected number of
                // previews.
                node.Count = count;

                lock (rootlock)
                {
                    lock (cachelock)
                    {
                        // Nodes whose parent is not cached are dropped. A node already cached, from
                        // an earlier request for the same folder, is not added again.
                        if (cacheDict.ContainsKey(node.ItemID.ParentId))
                        {
                            var parent = cacheDict[node.ItemID.ParentId];

                            var cached = new CacheTreeNode { parent = parent, node = node };
                            if (parent.children == null)
                                parent.children = new List<CacheTreeNode>();

                            if (!cacheDict.ContainsKey(node.ItemID.Id))
                            {
                                parent.children.Add(cached);
                                cacheDict.Add(node.ItemID.Id, cached);
                            }

                            // The node is queued or collected even when it was already cached, so
                            // a repeated request delivers it again.
                            if (parent.parent.node.ItemID.Id == root.ItemID.Id)
                            {
                                lock (pqlock)
                                {
                                    treeNodeBuffer.Enqueue(node);
                                }
                            }
                            else
                            {
                                // Collected only for the folder GetSubfolders is waiting on and
                                // only while that load is not cancelled. The waiter is woken when
                                // the list holds exactly the expected number of children.
                                lock (subfolderlock)
                                {
                                    if (subfoldercanceled)
                                        return QueryState.qsCompleted;

                                    if (node.ItemID.ParentId != subfolderparentid)
                                        return QueryState.qsCompleted;

                                    subfoldernodelist.Add(node);
                                    if (subfoldernodecount != subfoldernodelist.Count)
                                        return QueryState.qsCompleted;

                                    subfolderloading = false;
                                    Monitor.Pulse(subfolderlock);
                                }
                            }
                        }
                    }
                }
            }
            return QueryState.qsCompleted;
        }

        /// <summary>
        /// Returns the children of a deeper folder, loading them once if needed. It returns null
        /// for an unknown id, for folders directly under the root (their children come through
        /// RetrieveTreeNodes), while another load is running, on cancel or on error. A folder with
        /// no subfolders gives an empty list, and one with cached children gets those without a
        /// request.
        /// </summary>
        public List<ExchangeTreeNode> GetSubfolders(string nodeID, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_007");

                CacheTreeNode node = null;

                lock (rootlock)
                {
                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(nodeID))
                        {
                            node = cacheDict[nodeID];
                        }
                    }

                    // An id that was never cached gives null.
                    if (node == null)
                        return null;

                    //always load root subfolders
                    if (node.parent.node.ItemID.Id == root.ItemID.Id)
                        return null;
                }

                // SubCount comes from OnOnGetSubCnt, so a folder without subfolders needs no
                // request.
                if (node.node.SubCount == 0)
                    return new List<ExchangeTreeNode>();

                List<ExchangeTreeNode> alt = null;

                lock (cachelock)
                {
                    // children is non-null once any child has been cached for this folder, from
                    // the queue path or from an earlier load.
                    if (node.children != null)
                        alt = node.children.Select(x => x.node).ToList();
                }

                if (alt != null)
                    return alt;

                //a folder only gets here if it is not a root subfolder and has a non-zero number of subfolders

                lock (subfolderlock)
                {
                    if (subfolderloading)
                        return null;

                    // Only one load can be in progress; a second caller has already got null
                    // above. The fields set here tell OnOnGetItemsCnt which parent to collect for
                    // and how many children end the wait.
                    subfolderloading = true;
                    subfoldernodelist = new List<ExchangeTreeNode>();
                    subfoldernodecount = node.node.SubCount;
                    subfolderparentid = node.node.ItemID.Id;
                    subfoldercanceled = false;
                }

                // The request is issued without holding subfolderlock, because OnOnGetItemsCnt
                // holds rootlock while it takes subfolderlock. It clears subfolderloading, so a
                // reply that arrives before the wait is still seen. There is no timeout, so only
                // completion or the PulseAll in Reset ends the wait.
                RequestTreeSubNodes(nodeID, exchangeSessionToken);

                // RequestTreeSubNodes returns without a request when there is no root, so no reply
                // would end the wait.
                bool rootgone;
                // Read under rootlock, which OnOnGetItemsCnt takes before subfolderlock, so the
                // two locks are never taken in the opposite order here.
                lock (rootlock)
                    rootgone = root == null;

                lock (subfolderlock)
                {
                    // Without a root no request was sent, so loading is cleared here so that later
                    // calls are not turned away.
                    if (rootgone)
                    {
                        subfolderloading = false;
                        return null;
                    }

                    // Loops, because a wake-up can come from Reset's PulseAll as well as from the
                    // completing callback; cancellation is checked after the loop.
                    while (subfolderloading && !subfoldercanceled)
                        Monitor.Wait(subfolderlock);
                    if (subfoldercanceled)
                        return null;

                    // Sorted by name with the default, culture-sensitive string comparison.
                    alt = subfoldernodelist.OrderBy(x => x.Name).ToList();
                }

                return alt;
            }
            catch (Exception ex)
            {
                Tracer.Warn("External_Process", ex, this, "GetSubfolders");
                Reset();
                return null;
            }
        }

        readonly object subfolderlock = new object();

        /// <summary>
        /// Second stage of the node path: the node buffered by OnOnGetNode gets its subfolder
        /// count, moves to the next buffer and the item count is requested. Replies for ids not
        /// waiting here are ignored. A second node with an Id that is already waiting makes the
        /// dictionary Add throw.
        /// </summary>
        private QueryState OnOnGetSubCnt(ObjId objId, int count)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.qsCompleted;

                ExchangeTreeNode node = null;

                var id = ConvertFromObjId(objId).Id;

                lock (treeNodeGotBuffer)
                {
                    if (treeNodeGotBuffer.ContainsKey(id))
                    {
                        node = treeNodeGotBuffer[id];
                        treeNodeGotBuffer.Remove(id);
                    }
                }

                if (node == null)
                    return QueryState.qsCompleted;

                node.SubCount = count;

                lock (treeNodeSubCntBuffer)
                    treeNodeSubCntBuffer.Add(node.ItemID.Id, node);

                GetItemsCnt(objId);

                return QueryState.qsCompleted;
            }
        }

        /// <summary>
        /// First stage of the node path: every node the library reports becomes an
        /// ExchangeTreeNode, is buffered by its Id and gets its subfolder count requested. Nothing
        /// is recorded while no root is loaded, so nodes that arrive after a Reset are dropped.
        /// </summary>
        private QueryState OnOnGetNode(NodeInfo node)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.qsCompleted;

                var fnode = new ExchangeTreeNode() { ItemID = ConvertFromObjId(node.Description.obj_id), Name = node.Name };
                lock (treeNodeGotBuffer)
                    treeNodeGotBuffer.Add(fnode.ItemID.Id, fnode);

                GetSubCnt(node.Description.obj_id);

                return QueryState.qsCompleted;
            }
        }

        readonly object _initLock = new object();

        /// <summary>
        /// Lets init tell a real Init reply from the 60-second timeout.
        /// </summary>
        bool initResponseReceived = false;
        /// <summary>
        /// Sets the flag before pulsing, so the woken worker always sees it.
        /// </summary>
        private QueryState OnOnInitFinish()
        {
            lock (_initLock)
            {
                initResponseReceived = true;
                Monitor.Pulse(_initLock);
                return QueryState.qsCompleted;
            }
        }
        readonly object _getTreeRootLock = new object();
        ExchangeTreeNode root = null;
        /// <summary>
        /// Stores the new root and caches it as its own parent, which ends the parent.parent checks
        /// at the root. The root's SubCount is fixed at 1. The worker waits on _getTreeRootLock,
        /// and the pulse here releases it.
        /// </summary>
        private QueryState OnOnGetTreeRoot(NodeInfo root, string fname)
        {
            lock (_getTreeRootLock)
            {
                lock (rootlock)
                {
                    this.root = new ExchangeTreeNode() { ItemID = ConvertFromObjId(root.Description.obj_id), Name = root.Name, SubCount = 1 };

                    lock (cachelock)
                    {
                        var cached = new CacheTreeNode { node = this.root };
                        cached.parent = cached;
                        cacheDict.Add(this.root.ItemID.Id, cached);
                    }
                }
                Monitor.Pulse(_getTreeRootLock);
            }

            return QueryState.qsCompleted;
        }

        /// <summary>
        /// The lock is held while Init is sent, so even a fast reply can only set the flag after
        /// Monitor.Wait has released the lock. The caller reads initResponseReceived after this
        /// returns.
        /// </summary>
        private void init(Init init)
        {
            lock (_initLock)
            {
                initResponseReceived = false;
                Init(init);
                Monitor.Wait(_initLock, 60000);
            }
        }

        /// <summary>
        /// t is the running worker thread: while it is set, Initialize and InitializeStreamV9 start
        /// nothing, and Reset aborts it. ONE_PASS_ID is the handle of the open virtual disk, which
        /// CloseStreamMiddleLayer uses to close it.
        /// </summary>
        readonly object openlock = new object();
        Thread t = null;
        string ONE_PASS_ID = null;

        /// <summary>
        /// Sets up a session for an EDB path: the backup location is prepared, the library is
        /// opened and connected, the root is fetched and Init is sent. The status flags make a
        /// second attempt fail until Reset has run. In the finally block the root becomes the first
        /// node for RetrieveTreeNodes, and t is cleared so that a new Initialize can start.
        /// </summary>
        private void Initialize_worker(string edbpath, BackupLocation location)
        {
            var success = false;
            var failed = false;

            try
            {
                if (location is ServerBackupLocation)
                {
                    throw new Exception("Server backup locations are not supported");
                }

                // location may be null here; the ?. keeps the log line itself from throwing.
                Tracer.Info("Initializing worker for backup location " + location?.ID, this);
                
                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(location);

                lock (statuslock)
                {
                    if (statusInit)
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");

                    if (!statusInitA)
                    {
                        Tracer.Info("Opening esrdf.dll", this);
                        Open("esrdf.dll");
                        statusInitA = true;
                    }
                    else
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");

                    if (!statusConnect)
                    {
                        Connect();
                        statusConnect = true;
                    }
                    else
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");
                }

                //get root before init. this seems to be a problem in the exchange dll.
                lock (_getTreeRootLock)
                {
                    // Cleared first so that, after the wait, a root left over from an earlier run
                    // cannot pass for a new reply.
                    lock (rootlock)
                        root = null;

                    GetTreeRoot(edbpath);
                    // Waits at most 60 seconds; OnOnGetTreeRoot's pulse ends it sooner.
                    Monitor.Wait(_getTreeRootLock, 60000);

                    lock (rootlock)
                    {
                        if (root == null)
                            throw new Exception("Did not receive root node");
                    }
                }

                SetFilter(1);
                init(new Init()
                {
                    Data = null,
                    Fname = edbpath,
                    FullScan = false,
                    InContainer = false,
                    InitParams = new List<InitParam>(),
                    LicenseVersion = 6,
                    OpenExisting = false,
                    SilentMode = false,
                    WorkDir = tempPath.FolderPath
                });

                // false here means Init got no reply within the 60 seconds.
                if (!initResponseReceived)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                {
                    statusInit = true;
                }

                success = true;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to Initialize worker", ex, this);
                failed = true;
                Reset();
            }
            finally
            {
                if (success)
                {
                    lock (rootlock)
                    {
                        lock (pqlock)
                        {
                            // The root is the first node a polling client receives.
                            treeNodeBuffer.Enqueue(root);
                        }
                    }
                }
                else
                {
                    // When the try neither finished nor reached the catch, a node with -1 counts
                    // and empty ids is queued, as the existing comment says; RetrieveTreeNodes
                    // hands it out like any other node.
                    if (!failed)
                    {
                        //root will never be delivered
                        //supplying empty node
                        lock (pqlock)
                        {
                            treeNodeBuffer.Enqueue(new ExchangeTreeNode { Count = -1, ItemID = new ExchangeItemID() { Id = "", ParentId = "", Types = "" }, Name = "", SubCount = -1 });
                        }
                    }
                }

                lock (openlock)
                    t = null;
            }
        }

        /// <summary>
        /// Starts Initialize_worker on a new thread, unless a worker is already running, in which
        /// case the call returns without effect. Unlike InitializeStreamV9 it issues no session
        /// token.
        /// </summary>
        public void Initialize(string edbpath, BackupLocation location)
        {
            lock (openlock)
            {
                if (t != null)
                    return;

                t = new Thread(() =>
                {
                    // Traces written on the worker thread are captured by this ScopedTraceSource
                    // until the worker returns.
                    using (new ScopedTraceSource(traceManager.GetTraceSource(ExchangeTraceManager.Variety.ExchangeTraceManager)))
                    {
                        Initialize_worker(edbpath, location);
                    }
                });

                t.Start();
            }
        }


        /// <summary>
        /// Same sequence as Initialize_worker, except that it opens the backed-up EDB file as a
        /// stream before the root is requested, and waits up to 120 seconds for the root.
        /// </summary>
        private void InitializeStreamV9_worker(Guid realmId, string customerID, string clusterID, string vmID, DateTime version, string originalPath, string edbLocation, string password, HostType hostType, BackupLocation location)
        {
            var success = false;
            var failed = false;
            try
            {
                Tracer.Info($"Initializing V9 stream for : Location {location.ID}, Realm {realmId}, VMId: {vmID}, Version: {version}", this);

                if (location is ServerBackupLocation)
                {
                    throw new Exception("Server backup locations are not supported");
                }
                
                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(location);

                lock (statuslock)
                {
                    if (statusInit)
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");

                    if (!statusInitA)
                    {
                        Tracer.Info("Opening esrdf.dll", this);
                        Open("esrdf.dll");
                        statusInitA = true;
                    }
                    else
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");

                    if (!statusConnect)
                    {
                        Connect();
                        statusConnect = true;
                    }
                    else
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");
                }

                // When the stream cannot be opened, Reset runs here and again in the catch after
                // the throw.
                if (!OpenStreamForMiddleLayerV9(realmId, customerID, clusterID, vmID, version, originalPath, edbLocation, password, hostType, location))
                {
                    Reset();
                    throw new Exception(string.Format("Could not open EDB stream"));
                }

                //get root before init. this seems to be a problem in the exchange dll.
                lock (_getTreeRootLock)
                {
                    lock (rootlock)
                        root = null;

                    // ":stream:" stands in for a file path, and the EDB data comes from the
                    // InputStream set by OpenStreamForMiddleLayerV9.
                    GetTreeRoot(":stream:");
                    Monitor.Wait(_getTreeRootLock, 120000);

                    lock (rootlock)
                    {
                        if (root == null)
                            throw new Exception("Did not receive root node");
                    }
                }

                SetFilter(1);
                init(new Init()
                {
                    Data = null,
                    Fname = ":stream:",
                    FullScan = false,
                    InContainer = false,
                    InitParams = new List<InitParam>(),
                    LicenseVersion = 6,
                    OpenExisting = false,
                    SilentMode = false,
                    WorkDir = tempPath.FolderPath
                });

                if (!initResponseReceived)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                {
                    statusInit = true;
                }

                success = true;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to initialize stream", ex, this);
                failed = true;
                Reset();
            }
            finally
            {
                if (success)
                {
                    lock (rootlock)
                    {
                        lock (pqlock)
                        {
                            treeNodeBuffer.Enqueue(root);
                        }
                    }
                }
                else
                {
                    if (!failed)
                    {
                        //root will never be delivered
                        //supplying empty node
                        lock (pqlock)
                        {
                            treeNodeBuffer.Enqueue(new ExchangeTreeNode { Count = -1, ItemID = new ExchangeItemID() { Id = "", ParentId = "", Types = "" }, Name = "", SubCount = -1 });
                        }
                    }
                }

                lock (openlock)
                    t = null;
            }
        }

        /// <summary>
        /// edbLocation starts with the partition number, followed by a backslash and the path in
        /// that partition: "2\\db.edb" means partition 2. It finds the disk named exactly
        /// originalPath, opens it and the partition, and sets the file stream as InputStream. On
        /// any failure the finally block closes whatever was opened and false is returned.
        /// </summary>
        bool OpenStreamForMiddleLayerV9(Guid realmId, string customerID, string clusterID, string vmID, DateTime version, string originalPath, string edbLocation, string password, HostType hostType, BackupLocation location)
        {
            var fileopen = false;

            var streamopen = false;
            var inputopen = false;
            Stream s = null;

            try
            {
                // A location without a backslash makes Substring throw, and the catch turns that
                // into a false result.
                var partitionNumber = int.Parse(edbLocation.Substring(0, edbLocation.IndexOf("\\", StringComparison.Ordinal)));
                var vhd = string.Empty;
                // Without a password no key is built, and null is passed to the disk calls.
                var key = string.IsNullOrEmpty(password) ? null : EncryptionKey.Create(EncryptionAlgorithm.Aes256, password, Constants.DedupPwdPepper, 100000);

                if (_serviceAuthDetails == null)
                    throw new NullReferenceException("InitializeSbl was not called");

                // First throws when no listed disk equals originalPath; the catch turns that into
                // a false result.
                vhd = ONE_PASS_RESTORE_CONTROLLER.ListVirtualDisks(location, realmId, null, customerID, clusterID, vmID, DateTime.SpecifyKind(version, DateTimeKind.Utc), key, hostType, _serviceAuthDetails, null)
                    .First(x => x == originalPath);

                ONE_PASS_ID = ONE_PASS_RESTORE_CONTROLLER.OpenVirtualDisk(location, realmId, customerID, clusterID, vmID, version, vhd, key, hostType, _serviceAuthDetails, true, null);
                if (ONE_PASS_ID == null)
                    throw new Exception("Could not open vhd at " + vhd);
                fileopen = true;

                var partitions = ONE_PASS_RESTORE_CONTROLLER.ListValidPartitions(ONE_PASS_ID);
                if (partitions == null)
                    throw new Exception("Could not retrieve list of valid partitions for vhd");
                if (!partitions.Any(t => t == partitionNumber))
                    throw new Exception(partitionNumber + " is not a valid partition id");


                if (ONE_PASS_RESTORE_CONTROLLER.OpenPartition(ONE_PASS_ID, partitionNumber) != FileLevelRestoreOpenPartitionResult.Success)
                    throw new Exception("Could not open partition " + partitionNumber);

                s = ONE_PASS_RESTORE_CONTROLLER.GetFileStream(ONE_PASS_ID, edbLocation);
                if (s == null)
                    throw new Exception("Could not open EDB at " + edbLocation);
                inputopen = true;

                InputStream = s;
                streamopen = true;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to open stream", ex, this);
            }
            finally
            {
                // The stream and disk are released in reverse order of opening, and only as far as
                // they were opened.
                if (!streamopen)
                {
                    if (inputopen)
                        s.Dispose();

                    if (fileopen)
                    {
                        ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                        ONE_PASS_ID = null;
                    }
                }
            }

            // streamopen is set only after the other two, so this is true only when every step
            // succeeded.
            return fileopen && inputopen && streamopen;
        }

        /// <summary>
        /// Must be called before InitializeStreamV9, otherwise opening the stream fails.
        /// </summary>
        public void InitializeSbl(ServiceAuthDetails serviceAuthDetails)
        {
            _serviceAuthDetails = serviceAuthDetails;
        }

        /// <summary>
        /// A new token is issued only when no worker is running; otherwise exchangeSessionToken
        /// stays Guid.Empty and nothing starts. The shared token changes at once, before the worker
        /// finishes, so calls carrying the previous token fail from that point on.
        /// </summary>
        public void InitializeStreamV9(Guid realmId, string customerID, string clusterID, string vmID, DateTime version, string originalPath, string edbLocation, string password, HostType hostType, BackupLocation location, out Guid exchangeSessionToken)
        {
            exchangeSessionToken = default(Guid);
            lock (openlock)
            {
                if (t != null)
                    return;

                exchangeSessionToken = Guid.NewGuid();
                _exchangeSessionToken = exchangeSessionToken;

                t = new Thread(() =>
                {
                    using (new ScopedTraceSource(traceManager.GetTraceSource(ExchangeTraceManager.Variety.ExchangeTraceManager)))
                    {
                        InitializeStreamV9_worker(realmId, customerID, clusterID, vmID, version, originalPath, edbLocation, password, hostType, location);
                    }
                });

                t.Start();
            }
        }
        #endregion

        /// <summary>
        /// Releases the process-wide SBL store from the static constructor, disposes the static
        /// tracer and trace manager and disconnects the library.
        /// </summary>
        public void Dispose()
        {
            Tracer.Info("Disposing", this);
            //release static third layer instance
            SblStoreHelper.ReleaseInception();

            scopedTracer.Dispose();
            traceManager.Dispose();

            Disconnect();
        }


        #region Stream helper methods
        /// <summary>
        /// Clears InputStream before disposing it, then closes the virtual disk and forgets its
        /// handle. Errors are logged and swallowed, so Reset carries on with the rest of its
        /// cleanup.
        /// </summary>
        private void CloseStreamMiddleLayer()
        {
            try
            {
                if (ONE_PASS_RESTORE_CONTROLLER == null)
                    return;

                if (InputStream != null)
                {
                    var p = InputStream;
                    InputStream = null;
                    p.Dispose();
                }

                if (ONE_PASS_ID == null)
                    return;

                ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                ONE_PASS_ID = null;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to close middle layer stream", ex, this);
            }
        }
        #endregion

        #region Parsing region
        /// <summary>
        /// Changes the item in place and returns the same object. Field texts are translated only
        /// when bit 0 of Type is set, while names are always translated.
        /// </summary>
        private static ItemInfo ParseItemInfo(ItemInfo item)
        {
            foreach (var field in item.Data.Where(field => field != null))
            {
                field.Name = ParseString(field.Name, inst);
                ParseImageIndex(field);
                if ((field.Type & 1) != 0)
                {
                    field.Text = ParseString(field.Text, inst);
                }
            }
            return item;
        }

        /// <summary>
        /// Skips the first three characters, then an optional S, L or G marker in either case. S
        /// selects day/month/year without a time, so the result shows 00:00; L, G or no marker use
        /// the longer format with time. The value is parsed with the invariant culture and written
        /// back without seconds. On any failure, including null or a too-short string, the input is
        /// returned unchanged.
        /// </summary>
        private static string ParseDate(string datestr)
        {
            try
            {
                var val = datestr.Substring(3);
                var format = "dd MMM yyyy, HH:mm:ss";
                if (val.ToUpper().StartsWith("S") || val.ToUpper().StartsWith("L") || val.ToUpper().StartsWith("G"))
                {
                    if (val.ToUpper().StartsWith("S"))
                        format = "dd/MM/yyyy";

                    val = val.Substring(1);
                }
                datestr = DateTime.ParseExact(val, format, CultureInfo.InvariantCulture).ToString("dd MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
            return datestr;
        }

        /// <summary>
        /// Names not wrapped in "[[icon:" and "]]" are left unchanged; a wrapped name ends up
        /// empty.
        /// </summary>
        private static void ParseImageIndex(Field field)
        {
            //the library marks overlay icons in the field name;
            //the numbers specify the overlay image index.
            if (!field.Name.ToLower().StartsWith("[[icon:") || !field.Name.EndsWith("]]"))
                return;

            try
            {
                field.Name = String.Empty;
                field.ColumnImageIndex = Convert.ToInt32(field.Name) + 2;
            }
            catch (Exception)
            {
                //if anything goes wrong, purge the whole name field
                field.Name = "";
                return;
            }
        }

        /// <summary>
        /// Translates the captions, text values and table column headers in place; table rows are
        /// left as they are.
        /// </summary>
        private static DataInfo ParseDataInfo(DataInfo data)
        {
            foreach (var info in data.Views.Where(info => info != null))
            {
                info.Caption = ParseString(info.Caption, inst);

                if (info.ByteValue != null)
                {
                    info.StringValue = ParseString(info.StringValue, inst);
                }

                //display :stream: as STREAM
                if (info.ByteValue != null) info.StringValue = info.StringValue.Replace(":stream:", "STREAM");

                if (info.Table != null)
                {
                    for (var k = 0; k < info.Table.Columns.Count; k++)
                    {
                        info.Table.Columns[k] = ParseString(info.Table.Columns[k], inst);
                    }
                }
            }

            return data;
        }

        /// <summary>
        /// Joins the non-empty translated pieces. A string that yields no pieces gives an empty
        /// string, for example one whose resource keys are all missing.
        /// </summary>
        private static string ParseString(string str, Installation Inst)
        {
            var l = ParseListString(str, Inst);

            if (l == null || l.Count == 0)
                return "";

            return l.Where(stringColor => !string.IsNullOrEmpty(stringColor.Text)).Aggregate(string.Empty, (current, stringColor) => current + stringColor.Text);
        }

        struct StringColor
        {
            public string Text;
        }

        /// <summary>
        /// A string that does not start with "@@", including null or empty, comes back as a single
        /// piece. Otherwise each "@@" part has the form key|arg|arg: the key is looked up under the
        /// current product's DllStrings resources, and the remaining parts fill its format
        /// placeholders. With a resource "Found {0} of {1}", the part "Key|5|7" gives "Found 5 of
        /// 7".
        /// </summary>
        private static List<StringColor> ParseListString(string str, Installation Inst)
        {
            try
            {
                var result = new List<StringColor>();
                if (string.IsNullOrEmpty(str) || !str.StartsWith("@@"))
                {
                    result.Add(new StringColor() { Text = str });
                    return result;
                }
                var strs =
                    str.Split(new[] { "@@" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var sr in strs)
                {
                    if (!string.IsNullOrEmpty(sr))
                    {
                        var parts = sr.Split('|');
                        var stringColor = new StringColor();
                        // When a key starts with "##", its first three characters are removed
                        // before the lookup.
                        if (parts[0].StartsWith("##"))
                        {
                            parts[0] = parts[0].Substring(3);
                        }
                        var resstr = Inst.Resource("App/Resources/DllStrings/" + Inst.CurrentProduct + "/" + parts[0], "");
                        // Pieces whose key has no resource text are dropped, and so are pieces
                        // whose format call throws.
                        if (string.IsNullOrEmpty(resstr))
                            continue;
                        if (parts.Length == 1)
                        {
                            stringColor.Text = resstr;
                            result.Add(stringColor);
                        }
                        else
                        {
                            try
                            {
                                var formatArgs = new string[parts.Length - 1];
                                Array.Copy(parts, 1, formatArgs, 0, formatArgs.Length);
                                stringColor.Text = String.Format(resstr, formatArgs);
                                result.Add(stringColor);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                return result;
            }
            catch (Exception)
            {
                // Any other exception gives an empty list, which ParseString turns into an empty
                // string.
                return new List<StringColor>();
            }
        }

        #endregion
    }
}
