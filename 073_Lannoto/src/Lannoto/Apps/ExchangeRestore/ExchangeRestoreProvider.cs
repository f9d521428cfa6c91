/*
 * Serves a browsing and extraction session over a mailbox database through the AsyncClient base. A
 * worker thread opens esrdf.dll, connects, obtains a tree root and runs Init. Callers that hold
 * the session token from InitializeStream or InitializeStreamV7 can then page through folder
 * nodes, load message previews and full messages, and queue items to extract into a directory.
 * Requests go out through base-class calls, and results come back through event handlers
 * registered in the constructor, which fill shared buffers that the public methods read under
 * locks or wait on with Monitor. Folder nodes pass through three stages (name, subfolder count,
 * item count) before landing in cacheDict and then in either the queue served by RetrieveTreeNodes
 * or the pending GetSubfolders list. Any exception inside a public method calls Reset, which tears
 * down the connection and all tree state.
 */
namespace Lannoto.Apps.ExchangeRestore
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.ServiceModel;
    using System.Text;
    using System.Threading;
    using AsyncClient;
    using AsyncClient.DataTypes.Full;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.FileLevelRestore;

    /// <summary>
    /// InstanceContextMode.Single makes WCF route every call to one service object, so all instance
    /// fields below are shared between concurrent callers and are protected by the dedicated lock
    /// objects.
    /// </summary>
    [ServiceBehavior(
       InstanceContextMode = InstanceContextMode.Single,
       IncludeExceptionDetailInFaults = true)]
    public class ExchangeRestoreProvider : AsyncClient, IExchangeRestoreProvider, IDisposable
    {
        #region Singleton 
        /// <summary>
        /// Set by InitializeStream and InitializeStreamV7; each token-checked method compares its
        /// argument against this value and treats a mismatch as an error that ends in Reset.
        /// Initialize leaves it unchanged, and Reset does not clear it.
        /// </summary>
        private static Guid _exchangeSessionToken;

        private static readonly object instancelock = new object();

        /// <summary>
        /// volatile lets the unlocked null check in Instance see a fully constructed object
        /// published by another thread.
        /// </summary>
        private static volatile ExchangeRestoreProvider _instance;

        /// <summary>
        /// Used only by ParseListString to look up display strings for the '@@'-keyed text the
        /// library returns.
        /// </summary>
        private static readonly Installation inst;

        /// <summary>
        /// Source of the virtual-disk, partition and file-stream calls used to open a database as a
        /// stream; assigned once in the static constructor.
        /// </summary>
        private static readonly Contracts.Interfaces.FileLevelRestore.IFileLevelRestoreProvider ONE_PASS_RESTORE_CONTROLLER;

        private static readonly IProviderFactory providerFactory =  new Lannoto.Factories.ExchangeProviderFactory();

        /// <summary>
        /// Guards the three status flags and serialises Reset against the Open/Connect step of the
        /// initialize workers.
        /// </summary>
        private readonly object statuslock = new object();

        private readonly object _progresslock = new object();

        /// <summary>
        /// statusInitA, statusConnect and statusInit record Open, Connect and a completed Init, in
        /// that order; a worker refuses to start while any of them is set, and only Reset clears
        /// them.
        /// </summary>
        private bool statusInitA;

        private bool statusConnect;

        private bool statusInit;

        private readonly object dataitemlock = new object();

        /// <summary>
        /// Working folder handed to the library as WorkDir in every Init; only Quit disposes it, so
        /// it outlives Reset.
        /// </summary>
        private readonly Contracts.Interfaces.PathBuilders.IDisposableTemporaryFolderProvider tempPath = providerFactory.GetIDisposableTempFolderProvider(null, "", "");

        private readonly object ItemsLock = new object();

        /// <summary>
        /// Preview rows for the folder most recently requested in RequestPreviewItems, filled by
        /// OnOnGetItem and guarded by ItemsLock; Reset leaves this list untouched.
        /// </summary>
        private readonly List<ExchangePreview> items = new List<ExchangePreview>();

        /// <summary>
        /// Instance of this singleton
        /// Double check locking pattern
        /// </summary>
        public static ExchangeRestoreProvider Instance
        {
            get
            {
                // Fast path without the lock; the second check inside the lock stops two threads
                // that both saw null from constructing two instances.
                if (_instance != null)
                    return _instance;

                lock (instancelock)
                {
                    if (_instance == null)
                    {
                        _instance = new ExchangeRestoreProvider();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Static class constructor
        /// Setup static variables
        /// </summary>
        static ExchangeRestoreProvider()
        {
            // Resolved once here so every call uses the same controller that issues and closes the
            // ONE_PASS_ID handles.
            ONE_PASS_RESTORE_CONTROLLER = providerFactory.ItemLevelRestoreProvider;

            //hack to have the installation object load the path from Resources/$currentproduct$/installpath.csv
            string filename = "C:\\something\\orui.exe";
            if (filename.EndsWith("_ug.exe"))
                filename = filename.Replace("_ug.exe", ".exe");

            Installation.NeedCheckLogSize = true;
            // inst serves only as a resource lookup for ParseString; if this constructor throws,
            // the type initializer fails and every later use of ExchangeRestoreProvider throws
            // TypeInitializationException.
            inst = new Installation(filename, true);
        }
        #endregion

        /// <summary>
        /// The progress counters and extracting are written by the progress and finish handlers and
        /// by Extract, and read by GetExtractionProgress, all under _progresslock.
        /// </summary>
        private uint progressPercentage;

        private uint progressMessages;

        private uint progressMailboxes;

        private uint progressFolders;

        private bool extracting;

        /// <summary>
        /// returnedDataItem and dataitemobjid form a single-slot hand-off between GetFullEmail and
        /// OnOnGetDataItem under dataitemlock, so only one full-email request can be pending at a
        /// time.
        /// </summary>
        DataInfo returnedDataItem = null;

        ObjId dataitemobjid = null;

        /// <summary>
        /// Parent id of the folder whose items are loading; OnOnGetItem drops items from any other
        /// parent. GetItemsCount starts at -1, so SortActiveMailList refuses to sort before any
        /// request; a request then sets it to that folder's item count.
        /// </summary>
        private ObjId GetItemsParent;

        private int GetItemsCount = -1;

        /// <summary>
        /// Batch counter for RetrieveTreeNodes: the caller echoes the last id it received, so a
        /// batch that was never acknowledged can be resent.
        /// </summary>
        private long ack;

        /// <summary>
        /// The subfolder fields describe the single GetSubfolders load in progress and are guarded
        /// by subfolderlock: the parent being loaded, how many children are expected, those
        /// received so far, and the loading and cancellation flags.
        /// </summary>
        private bool subfoldercanceled;

        private bool subfolderloading;

        private List<ExchangeTreeNode> subfoldernodelist;

        private string subfolderparentid;

        private int subfoldernodecount;

        /// <summary>
        /// Cached folder node stored in cacheDict; the root is its own parent, so the parent.parent
        /// lookups in OnOnGetItemsCnt and GetSubfolders never meet null.
        /// </summary>
        private class CacheTreeNode
        {
            public ExchangeRestoreProvider.CacheTreeNode parent;

            public ExchangeTreeNode node;

            public List<ExchangeRestoreProvider.CacheTreeNode> children;
        }

        /// <summary>
        /// Every known folder, keyed by ItemID.Id, the 48-character hex string built by
        /// ConvertFromObjId; guarded by cachelock.
        /// </summary>
        private readonly SortedDictionary<string, ExchangeRestoreProvider.CacheTreeNode> cacheDict = new SortedDictionary<string, ExchangeRestoreProvider.CacheTreeNode>();

        /// <summary>
        /// Nodes that have a name but still wait for their subfolder count (treeNodeGotBuffer) or
        /// for their item count (treeNodeSubCntBuffer); each dictionary is locked on itself.
        /// </summary>
        private readonly SortedDictionary<string, ExchangeTreeNode> treeNodeGotBuffer = new SortedDictionary<string, ExchangeTreeNode>();

        private readonly SortedDictionary<string, ExchangeTreeNode> treeNodeSubCntBuffer = new SortedDictionary<string, ExchangeTreeNode>();

        /// <summary>
        /// Nodes ready to be handed out by RetrieveTreeNodes, guarded by pqlock; Reset replaces it
        /// with a new queue rather than emptying it.
        /// </summary>
        private PriorityQueue treeNodeBuffer = new PriorityQueue();

        private bool initResponseReceived;

        private ExchangeTreeNode root;

        private readonly object pqlock = new object();

        private readonly object cachelock = new object();

        private readonly object rootlock = new object();

        private readonly object _initLock = new object();

        private readonly object _getTreeRootLock = new object();

        /// <summary>
        /// The last batch returned by RetrieveTreeNodes, kept so it can be re-enqueued if the
        /// caller did not receive it.
        /// </summary>
        private List<ExchangeTreeNode> latestSent = new List<ExchangeTreeNode>();

        /// <summary>
        /// ObjIds queued by QueueExtractItems for the next Extract; they are changed only while no
        /// extraction runs.
        /// </summary>
        private List<ObjId> extractList = new List<ObjId>();

        private object subfolderlock = new object();

        /// <summary>
        /// The running initialize worker, guarded by openlock; while it is non-null, new Initialize
        /// calls are ignored, until the worker's finally block clears it.
        /// </summary>
        private Thread t;

        private readonly object openlock = new object();

        /// <summary>
        /// Handle of the virtual disk opened by an OpenStreamForMiddleLayer method;
        /// CloseStreamMiddleLayer or a failed open closes it and clears it.
        /// </summary>
        private string ONE_PASS_ID;

        /// <summary>
        /// Private constructor
        /// Register all delegates
        /// </summary>
        private ExchangeRestoreProvider()
        {
            // Handlers are attached only here, in the sole constructor, so this instance
            // subscribes to each base-class event once.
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
        /// Batch form of OnOnGetNode: a null list is ignored, and each node goes through the same
        /// single-node path.
        /// </summary>
        private QueryState OnOnGetNodes(List<NodeInfo> node)
        {
            if (node != null)
                foreach (NodeInfo n in node)
                    OnOnGetNode(n);
            return QueryState.False;
        }

        /// <summary>
        /// Re-init completion needs no handling.
        /// </summary>
        private static QueryState OnOnReInitFinish()
        {
            return QueryState.False;
        }

        /// <summary>
        /// Marks the extraction finished at 100 percent, so GetExtractionProgress then reports
        /// Running as false.
        /// </summary>
        private QueryState OnOnRecoverFinish()
        {
            lock (_progresslock)
            {
                progressPercentage = 100;
                extracting = false;
            }

            return QueryState.False;
        }

        private QueryState OnOnProgressExChange(ProgressEx data)
        {
            // Only progress whose Action starts with '@@PSTExportingMsg' is counted; every other
            // progress event is ignored.
            if (!data.Action.StartsWith("@@PSTExportingMsg"))
                return QueryState.False;
            lock (_progresslock)
            {
                progressPercentage = data.Percent;

                // Each report row updates the one counter its description names; rows with other
                // descriptions are skipped, and a counter missing from this event keeps its
                // previous value.
                foreach (ReportRow s in data.Report)
                {
                    switch (s.Description)
                    {
                        case "@@MailboxesMsg@@":
                            progressMailboxes = s.Number;
                            break;
                        case "@@FoldersMsg@@":
                            progressFolders = s.Number;
                            break;
                        case "@@MessagesMsg@@":
                            progressMessages = s.Number;
                            break;
                    }
                }
                return QueryState.False;
            }
        }

        private QueryState OnOnGetDataItem(ObjId objId, DataInfo data)
        {
            lock (dataitemlock)
            {
                // A reply is accepted only while a request is pending and its objId does not
                // differ from it by the != operator; Pulse then wakes the GetFullEmail call
                // waiting on dataitemlock.
                if (dataitemobjid == null || objId != dataitemobjid)
                    return QueryState.False;
                returnedDataItem = data;
                Monitor.Pulse(dataitemlock);
            }
            return QueryState.False;
        }

        /// <summary>
        /// Provides detailed information about an email
        /// </summary>
        /// <param name="e">Id of an email</param>
        /// <param name="exchangeSessionToken"></param>
        /// <returns>A fully filled ExchangeEmail object if successful, null on error</returns>
        public ExchangeEmail GetFullEmail(ExchangeItemID e, Guid exchangeSessionToken)
        {
            try
            {
                // Token checks like this one throw into the method's own catch, which calls Reset
                // and returns null, so the message text never reaches the caller.
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_006");

                if (e == null)
                    throw new Exception("null email parameter");

                // The request is sent while dataitemlock is held, so a handler on another thread
                // cannot store and pulse the reply until Monitor.Wait releases the lock.
                lock (dataitemlock)
                {
                    returnedDataItem = null;
                    dataitemobjid = ConvertToObjId(e);
                    GetDataItem(dataitemobjid);
                    // Waits up to 60 seconds; if returnedDataItem is still null afterwards, no
                    // matching reply came and the call fails.
                    Monitor.Wait(dataitemlock, 60 * 1000);
                    if (returnedDataItem == null)
                        throw new Exception("Did not receive email details");
                }

                // ParseDataInfo translates captions in place, so the captions compared below are
                // the translated ones, ampersands included.
                DataInfo data = ParseDataInfo(returnedDataItem);
                ExchangeEmail ret = new ExchangeEmail();

                foreach (Data info in data.Views)
                {
                    switch (info.Caption)
                    {
                        case "Html bod&y":
                            ret.HtmlBody = info.StringValue;
                            break;
                        // Each table row is a name/value pair: r[0] selects the property and r[1]
                        // holds its text. Unknown names are skipped, and dates stay strings
                        // formatted by ParseDate.
                        case "Proper&ties":
                            foreach (List<string> r in info.Table.Data)
                            {
                                switch (r[0])
                                {
                                    case "Codepage":
                                        ret.Codepage = r[1];
                                        break;
                                    case "InternetHeaders":
                                        ret.InternetHeaders = r[1];
                                        break;
                                    case "ClientSubmitTime":
                                        ret.ClientSubmitTime = ParseDate(r[1]);
                                        break;
                                    case "Subject":
                                        ret.Subject = r[1];
                                        break;
                                    case "From":
                                        ret.From = r[1];
                                        break;
                                    case "To":
                                        ret.To = r[1];
                                        break;
                                    case "Created":
                                        ret.Created = ParseDate(r[1]);
                                        break;
                                    case "Type":
                                        ret.Type = r[1];
                                        break;
                                    case "MIME From":
                                        ret.MIMEFrom = r[1];
                                        break;
                                    case "MIME To":
                                        ret.MIMETo = r[1];
                                        break;
                                    case "SMTP From":
                                        ret.SMTPFrom = r[1];
                                        break;
                                    case "SMTP To":
                                        ret.SMTPTo = r[1];
                                        break;
                                    case "Plain text":
                                        ret.Plaintext = r[1];
                                        break;
                                }
                            }
                            break;
                        // Only the attachment file names are copied; their contents are not read
                        // here.
                        case "&Attachments":
                            foreach (var fileinfo in info.Files)
                            {
                                ret.AttachmentFilenames.Add(fileinfo.Name);
                            }
                            break;
                    }
                }
                return ret;
            }
            catch
            {
                // Any failure, including a wrong token, a timeout or a malformed id, resets the
                // whole session and returns null.
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Gets the current progress of the extraction operation
        /// </summary>
        /// <param name="exchangeSessionToken"></param> 
        /// <returns>null on error</returns>
        public ExchangeExtractionProgress GetExtractionProgress(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_007");

                // All counters are copied in one locked snapshot, so no handler update can land
                // between reading one field and the next.
                lock (_progresslock)
                {
                    return new ExchangeExtractionProgress
                    {
                        Folders = progressFolders,
                        Mailboxes = progressMailboxes,
                        Messages = progressMessages,
                        Percentage = progressPercentage,
                        Running = extracting
                    };
                }
            }
            catch
            {
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Cancels a currently running extraction
        /// </summary>
        /// <param name="exchangeSessionToken"></param>
        public void CancelExtraction(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_008");

                // Locks are taken as rootlock, then _progresslock; nothing is sent if the tree is
                // gone or no extraction is running.
                lock (rootlock)
                {
                    if (root == null)
                        return;
                    lock (_progresslock)
                    {
                        if (!extracting)
                            return;
                        Cancel(false, true);
                        // extracting is cleared here rather than waiting for OnOnRecoverFinish, so
                        // progress reports stop showing a running extraction at once.
                        extracting = false;
                    }
                }
            }
            catch
            {
                Reset();
            }
        }

        /// <summary>
        /// Resets the library to it's default state, disposes of all resources.
        /// </summary>
        public void Reset()
        {
            // Everything runs under statuslock, so a Reset cannot interleave with a worker's
            // Open/Connect step.
            lock (statuslock)
            {
                lock (openlock)
                {
                    // A running initialize worker is aborted unless Reset was called from that
                    // worker itself, whose catch block calls Reset; aborting the current thread
                    // would cut the cleanup short.
                    if (t != null && t != Thread.CurrentThread)
                        t.Abort();
                    t = null;
                }

                // Cancel is sent only after a successful Connect; Close and CloseStreamMiddleLayer
                // run regardless.
                if (statusConnect)
                {
                    Cancel(true, true);
                }

                base.Close();
                CloseStreamMiddleLayer();

                statusInitA = false;
                statusInit = false;
                statusConnect = false;

                lock (rootlock)
                {
                    root = null;
                }

                lock (pqlock)
                {
                    // With a fresh queue and ack back at 0, the next RetrieveTreeNodes call starts
                    // a new batch sequence; an old id from the caller only re-enqueues the now
                    // empty latestSent.
                    treeNodeBuffer = new PriorityQueue();
                    ack = 0;
                    latestSent.Clear();
                }

                lock (treeNodeGotBuffer)
                {
                    treeNodeGotBuffer.Clear();
                }

                lock (treeNodeSubCntBuffer)
                {
                    treeNodeSubCntBuffer.Clear();
                }

                lock (cachelock)
                {
                    cacheDict.Clear();
                }

                // Setting the cancelled flag and pulsing all waiters releases any GetSubfolders
                // call blocked on subfolderlock, which then returns null.
                lock (subfolderlock)
                {
                    subfolderloading = false;
                    subfoldernodelist = new List<ExchangeTreeNode>();
                    subfolderparentid = "";
                    subfoldernodecount = 0;
                    subfoldercanceled = true;
                    Monitor.PulseAll(subfolderlock);
                }

                lock (_progresslock)
                {
                    extracting = false;
                }
            }
        }

        /// <summary>
        /// Resets the library and disposes of the singleton instance
        /// </summary>
        public void Quit()
        {
            // Reset and disposal happen while Program.QuitLock is held, so the Pulse at the end
            // wakes one thread waiting on that lock, if any, only after cleanup.
            lock (Program.QuitLock)
            {
                Reset();

                try
                {
                    // Errors from the temporary folder are swallowed so the Pulse below is still
                    // sent.
                    tempPath.Dispose();
                }
                catch { }

                Monitor.Pulse(Program.QuitLock);
            }
        }

        /// <summary>
        /// Reverses ConvertFromObjId: Id holds three 16-digit hex fields (Id, RootId, SubId),
        /// ParentId holds the same three for the parent, and Types holds two 8-digit hex fields
        /// (own type, then parent type). Shorter strings make Substring throw, and non-hex text
        /// makes Parse throw; both end in the caller's Reset.
        /// </summary>
        private static ObjId ConvertToObjId(ExchangeItemID id)
        {
            ObjId ret = new ObjId();
            // For example, an Id of 00000000000000FF followed by 32 zeros parses to Id 255, RootId
            // 0 and SubId 0.
            ret.Id = UInt64.Parse(id.Id.Substring(0, 16), NumberStyles.HexNumber);
            ret.RootId = UInt64.Parse(id.Id.Substring(16, 16), NumberStyles.HexNumber);
            ret.SubId = UInt64.Parse(id.Id.Substring(32, 16), NumberStyles.HexNumber);
            ret.Type = UInt32.Parse(id.Types.Substring(0, 8), NumberStyles.HexNumber);

            ret.Parent.Id = UInt64.Parse(id.ParentId.Substring(0, 16), NumberStyles.HexNumber);
            ret.Parent.RootId = UInt64.Parse(id.ParentId.Substring(16, 16), NumberStyles.HexNumber);
            ret.Parent.SubId = UInt64.Parse(id.ParentId.Substring(32, 16), NumberStyles.HexNumber);
            ret.Parent.Type = UInt32.Parse(id.Types.Substring(8, 8), NumberStyles.HexNumber);

            return ret;
        }

        /// <summary>
        /// Pads each 64-bit field to 16 uppercase hex digits and each type to 8, so Id and ParentId
        /// are always 48 characters and Types is 16; these strings are the keys of cacheDict and of
        /// the node buffers.
        /// </summary>
        private static ExchangeItemID ConvertFromObjId(ObjId id)
        {
            ExchangeItemID ret = new ExchangeItemID();

            StringBuilder d = new StringBuilder(48);
            d.Append(id.Id.ToString("X16"));
            d.Append(id.RootId.ToString("X16"));
            d.Append(id.SubId.ToString("X16"));
            ret.Id = d.ToString();

            d = new StringBuilder(48);
            d.Append(id.Parent.Id.ToString("X16"));
            d.Append(id.Parent.RootId.ToString("X16"));
            d.Append(id.Parent.SubId.ToString("X16"));
            ret.ParentId = d.ToString();

            // For example, Type 1 with parent type 2 gives 0000000100000002.
            ret.Types = id.Type.ToString("X8") + id.Parent.Type.ToString("X8");

            return ret;
        }

        #region preview

        private QueryState OnOnGetItem(ItemInfo item)
        {
            lock (ItemsLock)
            {
                // While a preview request is active, items from any other folder are dropped;
                // while GetItemsParent is null, every item is accepted.
                if (GetItemsParent != null && item.Description.obj_id.Parent != GetItemsParent)
                {
                    return QueryState.False;
                }

                // ParseItemInfo rewrites names and texts in place, and an icon marker in a column
                // name becomes an empty name, which is how the second column can match "" below.
                item = ParseItemInfo(item);
                ExchangePreview value = null;
                // Only rows with exactly these six columns become email previews; any other layout
                // is dropped, so items.Count may stay below GetItemsCount.
                if (item.Data.Count == 6 &&
                    item.Data[0].Name == "Type" &&
                    item.Data[1].Name == "" &&
                    item.Data[2].Name == "Subject" &&
                    item.Data[3].Name == "From" &&
                    item.Data[4].Name == "To" &&
                    item.Data[5].Name == "Created")
                {
                    value = new ExchangeEmailPreview
                                {
                                    ItemType = GridItemType.Email,
                                    ContainsAttachments = item.Data[1].HasIcon,
                                    Subject = item.Data[2].Text,
                                    From = item.Data[3].Text,
                                    To = item.Data[4].Text,
                                    Created = ParseDate(item.Data[5].Text),
                                    ItemID = ConvertFromObjId(item.Description),
                                    CreatedDateTime = item.Data[5].Time
                                };
                }

                if (value != null)
                {
                    items.Add(value);
                }

                return QueryState.False;
            }
        }

        /// <summary>
        /// Provides preview information from a mailbox or a calendar
        /// </summary>
        /// <param name="node">Mailbox identifier</param>
        /// <param name="exchangeSessionToken"></param>
        public void RequestPreviewItems(string node, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_002");

                // ItemsLock is held across the request, so OnOnGetItem cannot add rows for the new
                // folder before items is cleared and the parent filter is set.
                lock (ItemsLock)
                {
                    ObjId id = null;
                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(node))
                        {
                            ExchangeTreeNode n = cacheDict[node].node;
                            id = ConvertToObjId(n.ItemID);
                            // The folder's item count is recorded so SortActiveMailList can tell
                            // when all of its rows have arrived.
                            GetItemsCount = n.Count;
                        }
                        else
                            throw new Exception("Item not loaded");
                    }
                    items.Clear();
                    GetItemsParent = id;
                    // SetFilter and GetItems only send the requests; the rows come back
                    // asynchronously through OnOnGetItem.
                    SetFilter(id.Id);
                    GetItems(id);
                }
            }
            catch
            {
                Reset();
            }
        }

        #endregion

        #region treelookup

        /// <summary>
        /// Schedules a query for the subnodes of a specified node
        /// </summary>
        /// <param name="id">node node to fetch the children of</param>
        /// <param name="exchangeSessionToken"></param>
        public void RequestTreeSubNodes(string id, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_003");

                lock (rootlock)
                {
                    ExchangeItemID itemid = null;
                    lock (cachelock)
                    {
                        // Only nodes already reported into cacheDict can be expanded; an unknown
                        // id throws, and the session is reset.
                        if (cacheDict.ContainsKey(id))
                        {
                            itemid = cacheDict[id].node.ItemID;
                        }
                    }
                    if (itemid == null)
                        throw new Exception();

                    // Without a root there is no tree to expand, so the call returns without
                    // sending a request.
                    if (root == null)
                        return;
                    lock (pqlock)
                    {
                        // The queue's UpdatePriority is called with the node being expanded before
                        // its children are requested.
                        treeNodeBuffer.UpdatePriority(itemid);
                    }

                    // The root is expanded with GetRootLayer; every other folder is requested
                    // through GetSubLayer with its full ObjId.
                    if (root.ItemID.Id == itemid.Id)
                    {
                        GetRootLayer();
                    }
                    else
                    {
                        GetSubLayer(ConvertToObjId(itemid));
                    }
                }
            }
            catch
            {
                Reset();
            }
        }

        #endregion

        /// <summary>
        /// Provides an arraylist of ExchangeTreeNode objects, representing the nodes of a basic outlook tree
        /// </summary>
        /// <param name="max">Number of nodes to return</param>
        /// <param name="lastReceivedID"></param>
        /// <param name="newID"></param>
        /// <param name="exchangeSessionToken"></param>
        /// <returns>null on error</returns>
        public List<ExchangeTreeNode> RetrieveTreeNodes(int max, long lastReceivedID, out long newID, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_004");

                // The caller passes the id it received last time. Example: with ack at 3, a call
                // passing 3 gets a new batch and id 4. A call passing 2, meaning the reply that
                // carried 3 was lost, first re-enqueues the nodes sent with 3 and then also gets
                // id 4.
                List<ExchangeTreeNode> ret = new List<ExchangeTreeNode>();
                lock (rootlock)
                {
                    lock (pqlock)
                    {
                        if (lastReceivedID != ack)
                        {
                            foreach (ExchangeTreeNode s in latestSent)
                                treeNodeBuffer.Enqueue(s);
                        }
                        newID = ++ack;

                        // At most max nodes are taken. A max of zero or less returns an empty
                        // list, but it still advances ack and replaces latestSent with that empty
                        // list.
                        while (ret.Count < max)
                        {
                            if (treeNodeBuffer.Items == 0)
                                break;
                            ret.Add(treeNodeBuffer.Dequeue());
                        }
                        // The returned list itself becomes latestSent, so the batch can be resent
                        // after a missed acknowledgement.
                        latestSent = ret;
                    }
                }
                return ret;
            }
            catch
            {
                newID = -1;
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Starts a new extraction procedure
        /// </summary>
        /// <param name="path"></param>
        /// <param name="exchangeSessionToken"></param>
        public void Extract(string path, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");
                // An existing file at path is rejected; a missing directory is created together
                // with any missing parent directories.
                if (File.Exists(path))
                    throw new Exception("path points to a file");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                List<ObjId> o;
                // The queued ids are copied and the counters zeroed in one locked step; from here
                // on QueueExtractItems and ResetExtractList, which both check extracting, leave
                // extractList alone.
                lock (_progresslock)
                {
                    o = new List<ObjId>(extractList);
                    extracting = true;
                    progressPercentage = 0;
                    progressFolders = 0;
                    progressMailboxes = 0;
                    progressMessages = 0;
                }

                Recover m = new Recover
                                {
                                    Additional = new byte[] { 0x02 },
                                    Fname = path,
                                    Items = o
                                };
                // Recover only starts the extraction; progress and completion arrive later through
                // OnOnProgressExChange and OnOnRecoverFinish.
                Recover(m);
            }
            catch
            {
                Reset();
            }
        }

        /// <summary>
        /// Clears the queued ids only when no extraction is running; during one, the call has no
        /// effect.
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
            catch
            {
                Reset();
            }
        }

        /// <summary>
        /// Appends ids to extractList unless an extraction is running or items is null; an id
        /// queued twice is added twice.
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
                            foreach (ExchangeItemID item in items)
                            {
                                // An item without ParentId is treated as a folder reference by Id:
                                // its full id is taken from the cached tree node, and ids missing
                                // from cacheDict are skipped. Every other item is converted
                                // directly and must carry full hex ids.
                                if (item.ParentId == null)
                                {
                                    if (cacheDict.ContainsKey(item.Id))
                                        extractList.Add(ConvertToObjId(cacheDict[item.Id].node.ItemID));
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
            catch
            {
                Reset();
            }
        }

        public List<ExchangePreview> RetrievePreviewItems(int startItem, int count, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");

                List<ExchangePreview> ret = new List<ExchangePreview>();
                lock (ItemsLock)
                {
                    // Returns the slice from startItem up to startItem+count, clipped to the
                    // loaded rows. Example: with 25 rows, startItem 10 and count 20 give rows 10
                    // to 24. A startItem past the end returns an empty list, while a negative
                    // startItem makes items[i] throw and resets the session.
                    int countF = startItem + count;
                    if (countF > items.Count)
                        countF = items.Count;
                    for (int i = startItem; i < countF; i++)
                    {
                        ret.Add(items[i]);
                    }
                }
                return ret;
            }
            catch
            {
                Reset();
                return null;
            }
        }

        /// <summary>
        /// If possible, sort all displayed mail items by a specified criteria using a specified direction
        /// </summary>
        /// <param name="col">Target criteria</param>
        /// <param name="isAscending">True for ascending order</param>
        /// <param name="exchangeSessionToken"></param>
        /// <returns>True on success</returns>
        public bool SortActiveMailList(ExchangeColumn col, bool isAscending, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");
                lock (ItemsLock)
                {
                    // Sorting is refused until every expected row has arrived; an empty list that
                    // is complete counts as sorted.
                    if (items.Count != GetItemsCount)
                        return false;
                    if (items.Count == 0)
                        return true;
                    // Every row must be an email preview, because each comparer below casts to
                    // ExchangeEmailPreview.
                    if (!items.All(x => x is ExchangeEmailPreview))
                        return false;
                    // Columns other than Created, From and Subject leave the current order
                    // unsorted.
                    switch (col)
                    {
                        case ExchangeColumn.Created:
                            items.Sort(delegate (ExchangePreview x, ExchangePreview y)
                            {
                                return DateTime.Compare(((ExchangeEmailPreview)x).CreatedDateTime, ((ExchangeEmailPreview)y).CreatedDateTime);
                            });
                            break;
                        case ExchangeColumn.From:
                            items.Sort(delegate (ExchangePreview x, ExchangePreview y)
                            {
                                return String.Compare(((ExchangeEmailPreview)x).From, ((ExchangeEmailPreview)y).From, StringComparison.Ordinal);
                            });
                            break;
                        case ExchangeColumn.Subject:
                            items.Sort(delegate (ExchangePreview x, ExchangePreview y)
                            {
                                return String.Compare(((ExchangeEmailPreview)x).Subject, ((ExchangeEmailPreview)y).Subject, StringComparison.Ordinal);
                            });
                            break;
                    }

                    // Descending order comes from reversing the ascending sort; List.Sort is not
                    // stable, so rows with equal keys may come out in any order.
                    if (!isAscending)
                        items.Reverse();
                    return true;
                }
            }
            catch
            {
                Reset();
                return false;
            }
        }

        /// <summary>
        /// The number of preview items currently loaded
        /// </summary>
        /// <param name="exchangeSessionToken"></param>
        /// <returns>Number of items or -1 on error</returns>
        public int CurrentMailboxCount(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");

                lock (ItemsLock)
                {
                    // Counts only rows accepted by OnOnGetItem, so it can be below the folder's
                    // item count while rows are loading or when rows were dropped.
                    return items.Count;
                }
            }
            catch
            {
                Reset();
                return -1;
            }
        }

        #region Delegates

        /// <summary>
        /// Third and last stage of node loading: the node waiting in treeNodeSubCntBuffer gets its
        /// item count and is attached under its parent in cacheDict. Replies for unknown ids, or
        /// replies that arrive after Reset cleared the root, are dropped.
        /// </summary>
        private QueryState OnOnGetItemsCnt(ObjId objId, int count)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.False;

                ExchangeTreeNode n = null;
                string id = ConvertFromObjId(objId).Id;
                lock (treeNodeSubCntBuffer)
                {
                    if (treeNodeSubCntBuffer.ContainsKey(id))
                    {
                        n = treeNodeSubCntBuffer[id];
                        treeNodeSubCntBuffer.Remove(id);
                    }
                }
                if (n == null)
                    return QueryState.False;

                n.Count = count;

                lock (rootlock)
                {
                    lock (cachelock)
                    {
                        // A node whose parent is not cached is discarded, because it has already
                        // left both waiting buffers.
                        if (cacheDict.ContainsKey(n.ItemID.ParentId))
                        {
                            ExchangeRestoreProvider.CacheTreeNode parent = cacheDict[n.ItemID.ParentId];

                            ExchangeRestoreProvider.CacheTreeNode child =
                                new ExchangeRestoreProvider.CacheTreeNode
                                {
                                    parent = parent,

                                    node = n
                                };
                            if (parent.children == null)
                            {
                                parent.children = new List<ExchangeRestoreProvider.CacheTreeNode>();
                            }

                            // A node reported again is not cached twice, but it still passes on to
                            // the queue or the subfolder list below.
                            if (!cacheDict.ContainsKey(n.ItemID.Id))
                            {
                                parent.children.Add(child);

                                cacheDict.Add(n.ItemID.Id, child);
                            }

                            // parent.parent is the root for children of the root (the root is its
                            // own parent) and also for grandchildren, so both top levels go to the
                            // RetrieveTreeNodes queue, while deeper nodes feed the pending
                            // GetSubfolders call.
                            if (parent.parent.node.ItemID.Id == root.ItemID.Id)
                            {
                                lock (pqlock)
                                {
                                    treeNodeBuffer.Enqueue(n);
                                }
                            }
                            else
                            {
                                // A deeper node counts only toward the current load for its own
                                // parent; once the collected count equals the expected SubCount,
                                // the waiting GetSubfolders call is woken.
                                lock (subfolderlock)
                                {
                                    if (subfoldercanceled)
                                        return QueryState.False;
                                    if (n.ItemID.ParentId != subfolderparentid)
                                        return QueryState.False;
                                    subfoldernodelist.Add(n);
                                    if (subfoldernodecount != subfoldernodelist.Count)
                                        return QueryState.False;
                                    subfolderloading = false;
                                    Monitor.Pulse(subfolderlock);
                                }
                            }
                        }
                    }
                }
            }

            return QueryState.False;
        }

        /// <summary>
        /// Gets all subfolders of a specified folder
        /// </summary>
        /// <param name="nodeID">ID of a folder</param>
        /// <param name="exchangeSessionToken"></param>
        /// <returns>All direct sub folders of a given folder or null if undeterminable yet (sufficient hint for asynchronous refetching)</returns>
        public List<ExchangeTreeNode> GetSubfolders(string nodeID, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_007");

                CacheTreeNode n = null;
                lock (rootlock)
                {
                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(nodeID))
                            n = cacheDict[nodeID];
                    }
                    // null here means not known yet or served elsewhere: unknown ids, the root and
                    // the root's children all return null, because their subfolders arrive through
                    // RetrieveTreeNodes.
                    if (n == null)
                        return null;
                    if (n.parent.node.ItemID.Id == root.ItemID.Id)
                        return null;
                }

                // A folder that reports no subfolders gets an empty list without any request.
                if (n.node.SubCount == 0)
                {
                    return new List<ExchangeTreeNode>();
                }

                List<ExchangeTreeNode> c1 = null;

                lock (cachelock)
                {
                    // Children that are already cached are returned at once, in arrival order; the
                    // fresh load below is sorted by Name instead.
                    if (n.children != null)
                        c1 = n.children.Select(x => x.node).ToList();
                }

                if (c1 != null)
                    return c1;

                lock (subfolderlock)
                {
                    // Only one subfolder load can run at a time, so a concurrent call for any
                    // folder returns null and can retry later.
                    if (subfolderloading)
                        return null;
                    subfolderloading = true;
                    subfoldernodelist = new List<ExchangeTreeNode>();
                    subfoldernodecount = n.node.SubCount;
                    subfolderparentid = n.node.ItemID.Id;
                    subfoldercanceled = false;
                }

                // The subnode request is issued without holding subfolderlock. The completion
                // handler clears subfolderloading, so a reply that arrives before the wait is
                // still seen.
                RequestTreeSubNodes(nodeID, exchangeSessionToken);

                // Without a root the request returns without asking, so no reply would end the
                // wait.
                bool rootgone;
                lock (rootlock)
                    rootgone = root == null;

                lock (subfolderlock)
                {
                    if (rootgone)
                    {
                        subfolderloading = false;
                        return null;
                    }

                    // This wait has no timeout: it ends when the expected number of children has
                    // arrived or when Reset cancels the load.
                    while (subfolderloading && !subfoldercanceled)
                        Monitor.Wait(subfolderlock);
                    if (subfoldercanceled)
                        return null;
                    // Children are returned sorted by Name with the default string comparer.
                    c1 = subfoldernodelist.OrderBy(x => x.Name).ToList();
                }

                return c1;
            }
            catch
            {
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Second stage: moves the node from treeNodeGotBuffer to treeNodeSubCntBuffer with its
        /// subfolder count, then asks for its item count; replies for unknown ids are dropped.
        /// </summary>
        private QueryState OnOnGetSubCnt(ObjId objId, int count)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.False;

                ExchangeTreeNode node = null;
                string nid = ConvertFromObjId(objId).Id;
                lock (treeNodeGotBuffer)
                {
                    if (treeNodeGotBuffer.ContainsKey(nid))
                    {
                        node = treeNodeGotBuffer[nid];
                        treeNodeGotBuffer.Remove(nid);
                    }
                }
                if (node == null)
                    return QueryState.False;

                node.SubCount = count;
                lock (treeNodeSubCntBuffer)
                {
                    // Add throws if the same id is already waiting for its item count.
                    treeNodeSubCntBuffer.Add(node.ItemID.Id, node);
                }
                GetItemsCnt(objId);
            }

            return QueryState.False;
        }

        /// <summary>
        /// First stage: builds a tree node from the reported name and id, parks it in
        /// treeNodeGotBuffer and requests its subfolder count. Nothing is recorded while no root
        /// exists, which keeps stray replies out after Reset.
        /// </summary>
        private QueryState OnOnGetNode(NodeInfo node)
        {
            lock (rootlock)
            {
                if (root == null)
                {
                    return QueryState.False;
                }

                ExchangeTreeNode n = new ExchangeTreeNode
                {
                    ItemID = ConvertFromObjId(node.Description.obj_id),
                    Name = node.Name
                };

                lock (treeNodeGotBuffer)
                {
                    // Add throws if a node with the same id is already waiting, for example when a
                    // folder is reported twice before its count arrives.
                    treeNodeGotBuffer.Add(n.ItemID.Id, n);
                }
                GetSubCnt(node.Description.obj_id);
                return QueryState.False;
            }
        }

        /// <summary>
        /// The flag is set before the Pulse, so init's caller can tell a real reply from a
        /// 60-second timeout.
        /// </summary>
        private QueryState OnOnInitFinish()
        {
            lock (_initLock)
            {
                initResponseReceived = true;
                Monitor.Pulse(_initLock);
                return QueryState.False;
            }
        }

        /// <summary>
        /// Stores the root and seeds cacheDict with it: the root's SubCount is set to 1, and its
        /// CacheTreeNode is its own parent. cacheDict.Add throws if this id is already cached,
        /// which happens when a root arrives twice without a Reset in between.
        /// </summary>
        private QueryState OnOnGetTreeRoot(NodeInfo root, string fname)
        {
            lock (_getTreeRootLock)
            {
                lock (rootlock)
                {
                    this.root = new ExchangeTreeNode
                    {
                        ItemID = ConvertFromObjId(root.Description.obj_id),
                        Name = root.Name,
                        SubCount = 1
                    };

                    lock (cachelock)
                    {
                        ExchangeRestoreProvider.CacheTreeNode cRoot = new ExchangeRestoreProvider.CacheTreeNode
                        {
                            node = this.root
                        };
                        cRoot.parent = cRoot;

                        cacheDict.Add(this.root.ItemID.Id, cRoot);
                    }
                }

                // Wakes the initialize worker waiting on _getTreeRootLock.
                Monitor.Pulse(_getTreeRootLock);
            }

            return QueryState.False;
        }

        /// <summary>
        /// Init is sent while _initLock is held, so OnOnInitFinish, which takes the same lock, can
        /// only pulse once the wait has started; the caller then checks initResponseReceived to
        /// tell a reply from a timeout.
        /// </summary>
        private void init(Init init)
        {
            lock (_initLock)
            {
                initResponseReceived = false;
                Init(init);
                Monitor.Wait(_initLock, 60 * 1000);
            }
        }

        /// <summary>
        /// Runs on the thread started by Initialize. It refuses server backup locations, prepares
        /// the location, opens and connects the library, waits up to 60 seconds for the tree root,
        /// sets filter 1 and waits for Init. On success the root is queued for RetrieveTreeNodes,
        /// followed by a node with empty ids and counts of -1; on failure everything is reset and
        /// nothing is queued.
        /// </summary>
        private void Initialize_worker(string edbpath, BackupLocation location)
        {
            bool success = false;
            bool failed = false;
            try
            {
                if (location is ServerBackupLocation)
                    throw new Exception("Server backup locations are not supported");

                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, providerFactory.DefaultLogger, location, false, false);

                lock (statuslock)
                {
                    // Any set flag blocks a second attempt until Reset clears them, so Open and
                    // Connect run only on a fresh session.
                    if (statusInit)
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");
                    if (!statusInitA)
                    {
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

                // The root is cleared and requested while _getTreeRootLock is held, so
                // OnOnGetTreeRoot cannot pulse before the wait starts; a null root afterwards
                // means the 60-second wait timed out.
                lock (_getTreeRootLock)
                {
                    lock (rootlock)
                    {
                        root = null;
                    }

                    GetTreeRoot(edbpath);
                    Monitor.Wait(_getTreeRootLock, 60 * 1000);

                    lock (rootlock)
                    {
                        if (root == null)
                            throw new Exception("Did not receive root node");
                    }
                }

                SetFilter(1);
                Init initData = new Init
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
                                };
                init(initData);
                // init returns after a reply or after the timeout, and only this flag tells the
                // two apart.
                if (!initResponseReceived)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                {
                    statusInit = true;
                }

                success = true;
            }
            catch (Exception)
            {
                failed = true;
                Reset();
            }
            finally
            {
                // The root is queued first, and only after success, so RetrieveTreeNodes hands it
                // out ahead of every other node.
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

                // The node with empty ids and -1 counts is queued only when the catch block did
                // not run.
                if (!failed)
                {
                    lock (pqlock)
                    {
                        treeNodeBuffer.Enqueue(new ExchangeTreeNode
                        {
                            Count = -1,
                            ItemID = new ExchangeItemID
                            {
                                Id = "",
                                ParentId = "",
                                Types = ""
                            },
                            Name = "",
                            SubCount = -1
                        });
                    }
                }

                // Clearing t lets the next Initialize call start a new worker.
                lock (openlock)
                {
                    t = null;
                }
            }
        }

        /// <summary>
        /// Starts Initialize_worker on a new thread and returns immediately; the call is ignored
        /// while a worker is still running. Unlike the stream variants, it issues no session token.
        /// </summary>
        public void Initialize(string edbpath, BackupLocation location)
        {
            lock (openlock)
            {
                if (t != null)
                    return;

                t = new Thread(delegate ()
                {
                    Initialize_worker(edbpath, location);
                });
                t.Start();
            }
        }

        /// <summary>
        /// Follows the same sequence as Initialize_worker, but first opens the database from a
        /// virtual disk through OpenStreamForMiddleLayer, installs it as InputStream and then
        /// addresses it as ':stream:'; the wait for the root is 120 seconds.
        /// </summary>
        private void InitializeStream_worker(string vmSystemGuid, string backupDrivePath, string dtrestorePath,
            DateTime timestamp, string edbLocation, bool encrypted, string password, bool IsHyperV, BackupLocation location)
        {
            bool success = false;
            bool failed = false;
            try
            {
                if (location is ServerBackupLocation)
                    throw new Exception("Server backup locations are not supported");

                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, providerFactory.DefaultLogger, location, false, false);

                lock (statuslock)
                {
                    if (statusInit)
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");
                    if (!statusInitA)
                    {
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

                // The stream must be open before GetTreeRoot, which is then asked for ':stream:'
                // instead of a file path.
                if (!OpenStreamForMiddleLayer(vmSystemGuid, backupDrivePath, dtrestorePath, timestamp, edbLocation, encrypted, password, IsHyperV))
                {
                    Reset();
                    throw new Exception("Could not open EDB stream");
                }

                lock (_getTreeRootLock)
                {
                    lock (rootlock)
                    {
                        root = null;
                    }

                    GetTreeRoot(":stream:");
                    Monitor.Wait(_getTreeRootLock, 120 * 1000);

                    lock (rootlock)
                    {
                        if (root == null)
                            throw new Exception("Did not receive root node");
                    }
                }

                SetFilter(1);
                Init initData = new Init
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
                };
                init(initData);
                if (!initResponseReceived)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                {
                    statusInit = true;
                }

                success = true;
            }
            catch
            {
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

                if (!failed)
                {
                    lock (pqlock)
                    {
                        treeNodeBuffer.Enqueue(new ExchangeTreeNode
                        {
                            Count = -1,
                            ItemID = new ExchangeItemID
                            {
                                Id = "",
                                ParentId = "",
                                Types = ""
                            },
                            Name = "",
                            SubCount = -1
                        });
                    }
                }

                lock (openlock)
                {
                    t = null;
                }
            }
        }

        /// <summary>
        /// Issues a new session token only when a worker can start; if one is already running, the
        /// out parameter stays Guid.Empty and the current token is kept. The token is valid at
        /// once, before the background initialization finishes.
        /// </summary>
        public void InitializeStream(string vmSystemGuid, string backupDrivePath, string dtrestorePath,
            DateTime timestamp, string edbLocation, bool encrypted, string password, bool IsHyperV, BackupLocation location,
            out Guid exchangeSessionToken)
        {
            exchangeSessionToken = default(Guid);
            lock (openlock)
            {
                if (t != null)
                    return;

                exchangeSessionToken = Guid.NewGuid();
                _exchangeSessionToken = exchangeSessionToken;

                t = new Thread(delegate ()
                {
                    InitializeStream_worker(vmSystemGuid, backupDrivePath, dtrestorePath,
                        timestamp, edbLocation, encrypted, password, IsHyperV, location);
                });
                t.Start();
            }
        }

        /// <summary>
        /// Follows the same sequence as InitializeStream_worker, opening the database through
        /// OpenStreamForMiddleLayerV7 instead.
        /// </summary>
        private void InitializeStreamV7_worker(string customerID, string clusterID, string vmID,
            DateTime version, string originalPath, string edbLocation, string password, bool IsHyperV, BackupLocation location)
        {
            bool success = false;
            bool failed = false;
            try
            {
                if (location is ServerBackupLocation)
                    throw new Exception("Server backup locations are not supported");

                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider, providerFactory.DefaultLogger, location, false, false);

                lock (statuslock)
                {
                    if (statusInit)
                        throw new Exception("Earlier connection attempt still active. Please reset the library before retrying");
                    if (!statusInitA)
                    {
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

                if (!OpenStreamForMiddleLayerV7(customerID, clusterID, vmID, version, originalPath, edbLocation, password, IsHyperV, location))
                {
                    Reset();
                    throw new Exception("Could not open EDB stream");
                }

                lock (_getTreeRootLock)
                {
                    lock (rootlock)
                    {
                        root = null;
                    }

                    GetTreeRoot(":stream:");
                    Monitor.Wait(_getTreeRootLock, 120 * 1000);

                    lock (rootlock)
                    {
                        if (root == null)
                            throw new Exception("Did not receive root node");
                    }
                }

                SetFilter(1);
                Init initData = new Init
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
                };
                init(initData);
                if (!initResponseReceived)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                {
                    statusInit = true;
                }

                success = true;
            }
            catch
            {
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

                if (!failed)
                {
                    lock (pqlock)
                    {
                        treeNodeBuffer.Enqueue(new ExchangeTreeNode
                        {
                            Count = -1,
                            ItemID = new ExchangeItemID
                            {
                                Id = "",
                                ParentId = "",
                                Types = ""
                            },
                            Name = "",
                            SubCount = -1
                        });
                    }
                }

                lock (openlock)
                {
                    t = null;
                }
            }
        }

        /// <summary>
        /// Opens the virtual disk whose listed path equals originalPath, checks and opens the
        /// partition named at the start of edbLocation, and sets InputStream to the file stream.
        /// Exceptions are swallowed and turned into a false return after whatever was opened has
        /// been closed.
        /// </summary>
        private bool OpenStreamForMiddleLayerV7(string customerID, string clusterID, string vmID,
            DateTime version, string originalPath, string edbLocation, string password, bool IsHyperV, BackupLocation location)
        {
            bool success = false;
            bool vhdDone = false;
            Stream file = null;
            bool fileDone = false;
            try
            {
                // edbLocation must start with a partition number and a backslash; for
                // 2\Data\db.edb the partition is 2. Without a backslash IndexOf returns -1,
                // Substring throws and the method returns false.
                int partitionNumber = int.Parse(edbLocation.Substring(0, edbLocation.IndexOf("\\", StringComparison.Ordinal)));
                string vhd = string.Empty;

                // No key is built for a null or empty password; otherwise an AES-256 key is
                // derived from the password and a pepper with 100000 RFC 2898 iterations.
                var encryptionKey = string.IsNullOrEmpty(password) ? null : 
                    Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey.Create(
                        keyAlgorithm: Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.Aes256,
                        password: password,
                        pepper: Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper,
                        rfc2898Iterations: 100000);

                // First throws when no listed disk equals originalPath exactly, which ends in a
                // false return.
                vhd = ONE_PASS_RESTORE_CONTROLLER
                    .ListVirtualDisksV7(location, customerID, clusterID, vmID, DateTime.SpecifyKind(version, DateTimeKind.Utc), encryptionKey, IsHyperV, cacheFolderPath: null, backupHistoryManager: null)
                    .First(x => x == originalPath);

                ONE_PASS_ID = ONE_PASS_RESTORE_CONTROLLER.OpenVirtualDiskV7(
                        location, customerID, clusterID, vmID,
                        version, vhd, encryptionKey, IsHyperV, forceReadWrite: true, cacheFolderPath: null, backupHistoryManager: null);

                if (ONE_PASS_ID == null)
                    throw new Exception("Could not open vhd at " + vhd);

                vhdDone = true;
                int[] partitions = ONE_PASS_RESTORE_CONTROLLER.ListValidPartitions(ONE_PASS_ID);
                if (partitions == null)
                    throw new Exception("Could not retrieve list of valid partitions for vhd");

                if (!partitions.Any(t => t == partitionNumber))
                    throw new Exception(partitionNumber.ToString() + " is not a valid partition id");

                // OpenPartition signals success with 0; any other value aborts the open.
                if (ONE_PASS_RESTORE_CONTROLLER.OpenPartition(ONE_PASS_ID, partitionNumber) != 0)
                    throw new Exception("Could not open partition " + partitionNumber.ToString());

                file = ONE_PASS_RESTORE_CONTROLLER.GetFileStream(ONE_PASS_ID, edbLocation);
                if (file == null)
                    throw new Exception("Could not open EDB at " + edbLocation);

                fileDone = true;
                InputStream = file;
                success = true;
            }
            catch (Exception) { }
            finally
            {
                // Only on failure: the stream is disposed if one was obtained, then the disk is
                // closed and its handle cleared.
                if (!success)
                {
                    if (fileDone)
                        file.Dispose();

                    if (vhdDone)
                    {
                        ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                        ONE_PASS_ID = null;
                    }
                }
            }
            // True only when every step succeeded; the workers treat false as a failure to open
            // the EDB stream.
            return vhdDone && fileDone && success;
        }

        /// <summary>
        /// Handles the token and the thread the same way as InitializeStream, but starts the V7
        /// worker.
        /// </summary>
        public void InitializeStreamV7(string customerID, string clusterID, string vmID,
            DateTime version, string originalPath, string edbLocation, string password, bool IsHyperV, BackupLocation location,
            out Guid exchangeSessionToken)
        {
            exchangeSessionToken = default(Guid);
            lock (openlock)
            {
                if (t != null)
                    return;

                exchangeSessionToken = Guid.NewGuid();
                _exchangeSessionToken = exchangeSessionToken;

                t = new Thread(delegate ()
                {
                    InitializeStreamV7_worker(customerID, clusterID, vmID,
                        version, originalPath, edbLocation, password, IsHyperV, location);
                });
                t.Start();
            }
        }

        /// <summary>
        /// Dispose only disconnects; it neither runs Reset nor removes the temporary folder, both
        /// of which Quit does.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Picks a disk among the ListVirtualDisks entries that contain dtrestorePath, then follows
        /// the same partition and file steps as the V7 method.
        /// </summary>
        private bool OpenStreamForMiddleLayer(string vmSystemGuid, string vhdPath, string dtrestorePath,
            DateTime timestamp, string edbLocation, bool encrypted, string password, bool IsHyperV)
        {
            bool success = false;
            bool vhdDone = false;
            Stream file = null;
            bool fileDone = false;
            try
            {
                int partitionNumber = int.Parse(edbLocation.Substring(0, edbLocation.IndexOf("\\", StringComparison.Ordinal)));
                string vhd = string.Empty;

                // When several disks match, the last one wins; with no match, vhd stays empty and
                // OpenVirtualDisk is asked for an empty path.
                foreach (string s in ONE_PASS_RESTORE_CONTROLLER.ListVirtualDisks(vmSystemGuid, vhdPath, timestamp, password, encrypted, IsHyperV, null).Where(d => d.Contains(dtrestorePath)))
                {
                    vhd = s;
                }

                ONE_PASS_ID = ONE_PASS_RESTORE_CONTROLLER.OpenVirtualDisk(vmSystemGuid, vhd, timestamp, password, vhdPath, encrypted, IsHyperV, true, null);

                if (ONE_PASS_ID == null)
                    throw new Exception("Could not open vhd at " + vhd);

                vhdDone = true;
                int[] partitions = ONE_PASS_RESTORE_CONTROLLER.ListValidPartitions(ONE_PASS_ID);
                if (partitions == null)
                    throw new Exception("Could not retrieve list of valid partitions for vhd");

                if (!partitions.Any(t => t == partitionNumber))
                    throw new Exception(partitionNumber.ToString() + " is not a valid partition id");

                if (ONE_PASS_RESTORE_CONTROLLER.OpenPartition(ONE_PASS_ID, partitionNumber) != 0)
                    throw new Exception("Could not open partition " + partitionNumber.ToString());

                file = ONE_PASS_RESTORE_CONTROLLER.GetFileStream(ONE_PASS_ID, edbLocation);
                if (file == null)
                    throw new Exception("Could not open EDB at " + edbLocation);

                fileDone = true;
                InputStream = file;
                success = true;
            }
            catch
            {
            }
            finally
            {
                if (!success)
                {
                    if (fileDone)
                        file.Dispose();

                    if (vhdDone)
                    {
                        ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                        ONE_PASS_ID = null;
                    }
                }
            }
            return vhdDone && fileDone && success;
        }

        /// <summary>
        /// InputStream is detached before it is disposed, so the base class keeps no reference to a
        /// disposed stream. The disk handle is closed afterwards, and any error is ignored so that
        /// Reset can go on.
        /// </summary>
        private void CloseStreamMiddleLayer()
        {
            try
            {
                if (ONE_PASS_RESTORE_CONTROLLER == null)
                    return;
                if (InputStream != null)
                {
                    var inputStream = InputStream;
                    InputStream = null;
                    inputStream.Dispose();
                }
                
                if (ONE_PASS_ID == null)
                    return;
                ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                ONE_PASS_ID = null;
            }
            catch { }
        }

        /// <summary>
        /// Translates every non-null field in place: names always, texts only when bit 1 of Type is
        /// set, and an icon marker in a name is turned into ColumnImageIndex.
        /// </summary>
        private static ItemInfo ParseItemInfo(ItemInfo item)
        {
            foreach (Field field in from field in item.Data where field != null select field)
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
        /// Drops the first three characters, then an optional S, L or G marker in any case; S
        /// selects dd/MM/yyyy, and anything else selects dd MMM yyyy, HH:mm:ss. The output format
        /// is dd MMM yyyy, HH:mm. Example: xyzS05/03/2020 becomes 05 Mar 2020, 00:00. A parse
        /// failure, a too-short input or null returns the input unchanged.
        /// </summary>
        private static string ParseDate(string datestr)
        {
            try
            {
                string dt = datestr.Substring(3);
                string format = "dd MMM yyyy, HH:mm:ss";
                if (dt.ToUpper().StartsWith("S") || dt.ToUpper().StartsWith("L") || dt.ToUpper().StartsWith("G"))
                {
                    if (dt.ToUpper().StartsWith("S"))
                        format = "dd/MM/yyyy";
                    dt = dt.Substring(1);
                }
                datestr = DateTime.ParseExact(dt, format, CultureInfo.InvariantCulture).
                    ToString("dd MMM yyyy, HH:mm", CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
            }
            return datestr;
        }

        /// <summary>
        /// A name of the form [[icon:N]], with the prefix matched case-insensitively, becomes an
        /// empty name and ColumnImageIndex N + 2. For example, [[icon:5]] has length 10, so
        /// Substring(7, 1) yields 5 and the index becomes 7. A non-numeric N only empties the name.
        /// </summary>
        private static void ParseImageIndex(Field field)
        {
            if (!(field.Name.ToLower().StartsWith("[[icon:") && field.Name.EndsWith("]]")))
                return;
            try
            {
                string index = field.Name.Substring(7, field.Name.Length - 9);
                field.Name = string.Empty;
                field.ColumnImageIndex = Convert.ToInt32(index) + 2;
            }
            catch (Exception)
            {
                field.Name = "";
            }
        }

        /// <summary>
        /// Translates each non-null view in place: its caption, its string value when ByteValue is
        /// non-null, and its table column headers; ':stream:' in such a string value becomes
        /// 'STREAM'. Table rows are not translated, so GetFullEmail compares raw row names.
        /// </summary>
        private static DataInfo ParseDataInfo(DataInfo data)
        {
            foreach (Data info in from info in data.Views where info != null select info)
            {
                info.Caption = ParseString(info.Caption, inst);
                if (info.ByteValue != null)
                {
                    info.StringValue = ParseString(info.StringValue, inst);
                }
                if (info.ByteValue != null)
                {
                    info.StringValue = info.StringValue.Replace(":stream:", "STREAM");
                }
                if (info.Table != null)
                    for (int i = 0; i < info.Table.Columns.Count; i++)
                        info.Table.Columns[i] = ParseString(info.Table.Columns[i], inst);
            }
            return data;
        }

        /// <summary>
        /// Holds one translated piece of text produced by ParseListString.
        /// </summary>
        private struct StringColor
        {
            public string Text;
        }

        /// <summary>
        /// Concatenates the non-empty pieces from ParseListString; a null or empty input, or one
        /// whose keys all fail to resolve, yields an empty string.
        /// </summary>
        private static string ParseString(string str, Installation Inst)
        {
            List<StringColor> newStr = ParseListString(str, Inst);
            if (newStr == null || newStr.Count == 0)
                return "";
            return newStr.Where(stringColor => !string.IsNullOrEmpty(stringColor.Text)).Aggregate(string.Empty, (current, stringColor) => current + stringColor.Text);
        }

        private static List<StringColor> ParseListString(string str, Installation Inst)
        {
            try
            {
                List<StringColor> ret = new List<StringColor>();
                if (String.IsNullOrEmpty(str) || !str.StartsWith("@@"))
                {
                    ret.Add(new StringColor
                                {
                                    Text = str,
                                });

                    return ret;
                }
                string[] sections = str.Split(new[] { "@@" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string s in sections)
                {
                    if (String.IsNullOrEmpty(s)) continue;
                    string[] parts = s.Split('|');
                    StringColor c;
                    c = new StringColor();
                    // A key starting with '##' loses its first three characters before the lookup.
                    if (parts[0].StartsWith("##"))
                    {
                        parts[0] = parts[0].Substring(3);
                    }
                    string srv = Inst.Resource("App/Resources/DllStrings/" + Inst.CurrentProduct + "/" + parts[0], "");
                    // A section whose key has no resource, or whose format fails, produces no
                    // piece and so vanishes from the result.
                    if (!String.IsNullOrEmpty(srv))
                    {
                        if (parts.Length == 1)
                        {
                            c.Text = srv;
                            ret.Add(c);
                        }
                        else
                        {
                            try
                            {
                                string[] oldparts = new string[parts.Length - 1];
                                Array.Copy(parts, 1, oldparts, 0, oldparts.Length);
                                c.Text = string.Format(srv, oldparts);
                                ret.Add(c);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
                return ret;
            }
            catch (Exception)
            {
                // Any other error yields an empty list, which ParseString turns into an empty
                // string.
                return new List<StringColor>();
            }
        }

        #endregion
    }
}
