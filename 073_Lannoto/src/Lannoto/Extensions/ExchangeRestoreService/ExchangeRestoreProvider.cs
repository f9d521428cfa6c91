/*
 * Exposes an Exchange database to a remote caller through one shared service object. It opens the
 * database either directly from a path or as a stream read out of a virtual disk in a backup, then
 * builds its folder tree, lists mail previews of one folder, fetches one full message and extracts
 * a queued set of items. Requests go out through the inherited AsyncClient calls, and results come
 * back on its event callbacks, which fill shared buffers guarded by separate locks. Blocking
 * methods wait on a monitor until the matching callback pulses it or 60 seconds pass. Each folder
 * passes through three callbacks in turn (node, subfolder count, item count) before it enters the
 * cache and becomes visible. InitializeStream must run first to issue the session token that most
 * public methods check, and most of them turn any exception into a full Reset.
 */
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
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using Lannoto.Contracts.Interfaces.PathBuilders;
using ExchangeRestoreService;
using FileInfo = AsyncClient.DataTypes.Full.FileInfo;

namespace Lannoto.Extensions.ExchangeRestoreService
{
    /// <summary>
    /// With InstanceContextMode.Single, WCF routes every call to one service object, so all fields
    /// below are shared between concurrent callers and the client callbacks; that is why nearly
    /// every field has its own lock.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, IncludeExceptionDetailInFaults = true)]
    public class ExchangeRestoreProvider : AsyncClient.AsyncClient, IExchangeRestoreProvider, IDisposable
    {
        #region Constructor

        /// <summary>
        /// The constructor is private so that only Instance creates the object. It subscribes each
        /// AsyncClient event once, for the life of the process, and every reply from the client
        /// library arrives through one of these handlers.
        /// </summary>
        private ExchangeRestoreProvider()
        {
            OnGetTreeRoot += OnOnGetTreeRoot;
            OnInitFinish += OnOnInitFinish;
            OnGetNode += OnOnGetNode;
            OnGetSubCnt += OnOnGetSubCnt;
            OnGetItemsCnt += OnOnGetItemsCnt;
            OnGetItem += OnOnGetItem;
            OnGetDataItem += OnOnGetDataItem;
            OnProgressExChange += OnOnProgressExChange;
            OnRecoverFinish += OnOnRecoverFinish;
            OnReInitFinish += OnOnReInitFinish;
        }

        #endregion
        #region Singleton Stuff
        private static readonly object instancelock = new object();
        /// <summary>
        /// The field is volatile so that the unlocked first check in Instance sees a fully
        /// constructed object published by another thread.
        /// </summary>
        private static volatile ExchangeRestoreProvider _instance;
        /// <summary>
        /// The field is static and replaced by InitializeStream on each successful start. Every
        /// token-checked method compares its argument to this value and throws on a mismatch, which
        /// its catch turns into Reset.
        /// </summary>
        private static Guid _exchangeSessionToken;

        /// <summary>
        /// Double-checked locking: the outer test skips the lock once the instance exists, and the
        /// inner test stops two threads that both saw null from creating two objects.
        /// </summary>
        public static ExchangeRestoreProvider Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (instancelock)
                    {
                        if (_instance == null)
                            _instance = new ExchangeRestoreProvider();
                    }
                }
                return _instance;
            }
        }

        #endregion

        #region Static installation setup:

        private static readonly Installation inst;
        private static readonly IFileLevelRestoreProvider ONE_PASS_RESTORE_CONTROLLER;
        private static readonly IProviderFactory providerFactory = new ProviderFactory();

        /// <summary>
        /// Runs once before first use. It takes the restore controller that
        /// OpenStreamForMiddleLayer and CloseStreamMiddleLayer use, and builds the Installation
        /// that ParseListString queries for resource strings. NeedCheckLogSize is set before the
        /// Installation is constructed.
        /// </summary>
        static ExchangeRestoreProvider()
        {
            ONE_PASS_RESTORE_CONTROLLER = providerFactory.ItemLevelRestoreProvider;
            string exepath = "C:\\something\\orui.exe";
            // If the path ends in "_ug.exe", that suffix is rewritten to ".exe" before the
            // Installation is built.
            if (exepath.EndsWith("_ug.exe"))
                exepath = exepath.Replace("_ug.exe", ".exe");

            Installation.NeedCheckLogSize = true;
            inst = new Installation(exepath, true);
        }

        #endregion

        #region Fields

        /// <summary>
        /// Connection state guarded by statuslock. statusInitA is set after Open, statusConnect
        /// after Connect, and statusInit after the init reply. The workers refuse to start while
        /// any of them is set, and Reset clears all three.
        /// </summary>
        private readonly object statuslock = new object();
        private bool statusInitA;
        private bool statusConnect;
        private bool statusInit;

        /// <summary>
        /// Extraction progress guarded by _progresslock. OnOnProgressExChange and OnOnRecoverFinish
        /// write it, Extract zeroes it, GetExtractionProgress reads it as one snapshot, and
        /// extracting also blocks changes to extractList.
        /// </summary>
        private readonly object _progresslock = new object();
        private uint progressPercentage;
        private uint progressMessages;
        private uint progressMailboxes;
        private uint progressFolders;
        private bool extracting;

        /// <summary>
        /// Rendezvous for GetFullEmail: dataitemobjid names the item being waited for, and
        /// OnOnGetDataItem stores the matching reply in returnedDataItem and pulses dataitemlock.
        /// </summary>
        private DataInfo returnedDataItem;
        private readonly object dataitemlock = new object();
        private ObjId dataitemobjid;

        private readonly IDisposableTemporaryFolderProvider tempPath = providerFactory.GetIDisposableTempFolderProvider(null, "", "");

        private readonly object ItemsLock = new object();
        /// <summary>
        /// Preview rows of the folder last passed to RequestPreviewItems. GetItemsParent filters
        /// incoming rows to that folder, and GetItemsCount holds the folder's item count, so
        /// SortActiveMailList can tell when all rows have arrived. The value -1 means no folder has
        /// been requested.
        /// </summary>
        private readonly List<ExchangePreview> items = new List<ExchangePreview>();
        private ObjId GetItemsParent;
        private int GetItemsCount = -1;

        /// <summary>
        /// Tree nodes for RetrieveTreeNodes, guarded by pqlock. treeNodeBuffer holds nodes not yet
        /// handed out, latestSent holds the last batch returned, and ack counts calls so that a
        /// lost batch can be detected and queued again.
        /// </summary>
        private List<ExchangeTreeNode> latestSent = new List<ExchangeTreeNode>();
        private long ack;
        private readonly object pqlock = new object();
        private PriorityQueue treeNodeBuffer = new PriorityQueue();

        private readonly object rootlock = new object();

        private readonly object _initLock = new object();
        private readonly object _getTreeRootLock = new object();
        private readonly object openlock = new object();
        /// <summary>
        /// Worker thread of Initialize or InitializeStream. While it is non-null, a second start
        /// request is ignored, and the worker clears it in its finally block.
        /// </summary>
        private Thread t;

        /// <summary>
        /// Object ids queued for the next Extract, guarded by _progresslock.
        /// </summary>
        private List<ObjId> extractList = new List<ObjId>();
        /// <summary>
        /// State of the single subfolder load run by GetSubfolders, guarded by subfolderlock. It
        /// records the parent id being loaded, how many children are expected, the children
        /// collected so far, whether loading is in progress and whether it was cancelled.
        /// </summary>
        private bool subfoldercanceled;
        private bool subfolderloading;
        private List<ExchangeTreeNode> subfoldernodelist;
        private string subfolderparentid;
        private int subfoldernodecount;
        private object subfolderlock = new object();
        private readonly object cachelock = new object();

        /// <summary>
        /// Cache of every fully loaded tree node, keyed by the 48-digit hex Id string from
        /// ConvertFromObjId. Public methods accept these keys as node ids. The root entry is its
        /// own parent.
        /// </summary>
        private readonly SortedDictionary<string, CacheTreeNode> cacheDict = new SortedDictionary<string, CacheTreeNode>();

        /// <summary>
        /// Staging areas for the load chain: OnOnGetNode puts a new node into treeNodeGotBuffer,
        /// OnOnGetSubCnt moves it to treeNodeSubCntBuffer with its SubCount, and OnOnGetItemsCnt
        /// removes it with its Count and caches it. Both dictionaries are used as their own lock
        /// objects.
        /// </summary>
        private readonly SortedDictionary<string, ExchangeTreeNode> treeNodeGotBuffer = new SortedDictionary<string, ExchangeTreeNode>();
        private readonly SortedDictionary<string, ExchangeTreeNode> treeNodeSubCntBuffer = new SortedDictionary<string, ExchangeTreeNode>();

        /// <summary>
        /// Set by OnOnInitFinish. The init helper clears it before sending Init, and the workers
        /// test it afterwards to tell a reply from a timeout.
        /// </summary>
        private bool initResponseReceived;
        private ExchangeTreeNode root;

        /// <summary>
        /// Handle of the virtual disk opened by OpenStreamForMiddleLayer. It is null whenever no
        /// disk is open, and CloseStreamMiddleLayer uses that to decide whether to close one.
        /// </summary>
        private string ONE_PASS_ID = null;

        #endregion


        #region AsyncClient Event Handlers:

        private static QueryState OnOnReInitFinish()
        {
            return QueryState.qsOk;
        }

        /// <summary>
        /// Marks the running extraction as finished: progress jumps to 100 percent and extracting
        /// drops to false, which lets ResetExtractList and QueueExtractItems change the list again.
        /// </summary>
        private QueryState OnOnRecoverFinish()
        {
            lock (_progresslock)
            {
                progressPercentage = 100;
                extracting = false;
            }
            return QueryState.qsOk;
        }

        /// <summary>
        /// Progress events whose action lacks the export marker are ignored. For matching events
        /// the percentage is copied, and each report row updates the mailbox, folder or message
        /// counter named by its description; rows with any other description leave the counters as
        /// they were.
        /// </summary>
        private QueryState OnOnProgressExChange(ProgressEx data)
        {
            if (!data.Action.StartsWith("@@PSTExportingMsg"))
                return QueryState.qsOk;

            lock (_progresslock)
            {
                progressPercentage = data.Percent;
                foreach (ReportRow report in data.report)
                {
                    switch (report.description)
                    {
                        case "@@MailboxesMsg@@":
                            progressMailboxes = report.number;
                            break;
                        case "@@FoldersMsg@@":
                            progressFolders = report.number;
                            break;
                        case "@@MessagesMsg@@":
                            progressMessages = report.number;
                            break;
                    }
                }
                return QueryState.qsOk;
            }
        }

        /// <summary>
        /// Accepts the reply only while GetFullEmail is waiting and only for the id it asked for.
        /// Any other data item is dropped, so a late reply to an earlier request cannot fill the
        /// current wait.
        /// </summary>
        private QueryState OnOnGetDataItem(ObjId objId, DataInfo data)
        {
            lock (dataitemlock)
            {
                if (dataitemobjid == null)
                    return QueryState.qsOk;

                if (objId != dataitemobjid)
                    return QueryState.qsOk;

                returnedDataItem = data;
                Monitor.Pulse(dataitemlock);
            }
            return QueryState.qsOk;
        }

        #endregion

        #region WCF EXPOSED FUNCTIONS

        /// <summary>
        /// Fetches one message by its preview id. The request is sent while dataitemlock is held,
        /// and Monitor.Wait releases that lock, which lets OnOnGetDataItem store the reply and
        /// pulse. If 60 seconds pass first, returnedDataItem is still null, the exception below
        /// triggers Reset, and the caller gets null.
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
                    if (returnedDataItem == null)
                        throw new Exception("Did not receive email details");
                }
                // Captions and values are translated through ParseDataInfo first, so the case
                // labels below are compared against the translated text.
                DataInfo data = ParseDataInfo(returnedDataItem);

                ExchangeEmail email = new ExchangeEmail();
                // Each view is matched by its caption: the HTML view gives the body, the
                // properties view is a table whose rows hold a property name in column 0 and its
                // value in column 1, and the attachments view gives file names. Views and property
                // names that match no label are skipped.
                foreach (Data infodata in data.Views)
                {
                    switch (infodata.Caption)
                    {
                        case "Html bod&y":
                            email.HtmlBody = infodata.StringValue;
                            break;
                        case "Proper&ties":
                            foreach (List<string> container in infodata.Table.Data)
                            {
                                switch (container[0])
                                {
                                    case "Codepage":
                                        email.Codepage = container[1];
                                        break;
                                    case "InternetHeaders":
                                        email.InternetHeaders = container[1];
                                        break;
                                    case "ClientSubmitTime":
                                        email.ClientSubmitTime = container[1];
                                        break;
                                    case "Subject":
                                        email.Subject = container[1];
                                        break;
                                    case "From":
                                        email.From = container[1];
                                        break;
                                    case "To":
                                        email.To = container[1];
                                        break;
                                    case "Created":
                                        email.Created = container[1];
                                        break;
                                    case "Type":
                                        email.Type = container[1];
                                        break;
                                    case "MIME From":
                                        email.MIMEFrom = container[1];
                                        break;
                                    case "MIME To":
                                        email.MIMETo = container[1];
                                        break;
                                    case "SMTP From":
                                        email.SMTPFrom = container[1];
                                        break;
                                    case "SMTP To":
                                        email.SMTPTo = container[1];
                                        break;
                                    case "Plain text":
                                        email.Plaintext = container[1];
                                        break;
                                }
                            }
                            break;
                        case "&Attachments":
                            foreach (FileInfo file in infodata.Files)
                                email.AttachmentFilenames.Add(file.Name);
                            break;
                    }
                }
                return email;
            }
            catch
            {
                // Every failure, including a token mismatch, a malformed id or a timeout, tears
                // down the whole session, not only this request.
                Reset();
                return null;
            }
        }

        /// <summary>
        /// The five progress values are copied under one lock, so the caller never sees a
        /// percentage from one event mixed with counters from another.
        /// </summary>
        public ExchangeExtractionProgress GetExtractionProgress(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_007");
                lock (_progresslock)
                    return new ExchangeExtractionProgress
                    {
                        Folders = progressFolders,
                        Mailboxes = progressMailboxes,
                        Messages = progressMessages,
                        Percentage = progressPercentage,
                        Running = extracting,
                    };
            }
            catch
            {
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Does nothing when no tree is loaded or no extraction is running. Otherwise it asks the
        /// client to cancel and clears extracting at once, without waiting for OnOnRecoverFinish.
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
                        if (!extracting)
                            return;
                        Cancel(false, true);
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
        /// Returns the provider to its unopened state. It stops the worker thread, cancels pending
        /// client work if connected, closes the client and any open stream or virtual disk, then
        /// empties every buffer and the cache. statuslock is held throughout so that no worker can
        /// start midway.
        /// </summary>
        public void Reset()
        {
            lock (statuslock)
            {
                lock (openlock)
                {
                    // A worker that fails calls Reset from its own catch block; the current-thread
                    // test keeps it from aborting itself, and t is cleared either way.
                    if (t != null && t != Thread.CurrentThread)
                        t.Abort();
                    t = null;
                }
                if (statusConnect)
                    Cancel(true, true);
                Close();
                CloseStreamMiddleLayer();

                statusInitA = false;
                statusInit = false;
                statusConnect = false;
                lock (rootlock)
                    root = null;

                lock (pqlock)
                {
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

                // Setting subfoldercanceled and pulsing all waiters wakes any GetSubfolders call
                // blocked in its wait loop, which then sees the cancel flag and returns null.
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
                    extracting = false;
            }
        }

        /// <summary>
        /// Shuts the provider down under program.QuitLock: it resets the session, deletes the
        /// temporary work folder while ignoring any error, and pulses QuitLock to wake one thread
        /// waiting on it.
        /// </summary>
        public void Quit()
        {
            lock (program.QuitLock)
            {
                Reset();
                try { tempPath.Dispose(); }
                catch { }
                Monitor.Pulse(program.QuitLock);
            }
        }

        #region HELPER FUNCTIONS

        /// <summary>
        /// Inverse of ConvertFromObjId. Id holds three 16-digit hex fields (Id, RootId, SubId),
        /// ParentId has the same layout for the parent, and Types holds two 8-digit hex fields for
        /// the item and parent type. For example, Types "0000000A00000003" gives Type 10 and
        /// Parent.Type 3. Strings that are too short make Substring throw, and non-hex digits make
        /// Parse throw.
        /// </summary>
        private static ObjId ConvertToObjId(ExchangeItemID id)
        {
            ObjId x = new ObjId();

            x.Id = ulong.Parse(id.Id.Substring(0, 16), NumberStyles.HexNumber);
            x.RootId = ulong.Parse(id.Id.Substring(16, 16), NumberStyles.HexNumber);
            x.SubId = ulong.Parse(id.Id.Substring(32, 16), NumberStyles.HexNumber);
            x.Type = uint.Parse(id.Types.Substring(0, 8), NumberStyles.HexNumber);

            x.Parent.Id = ulong.Parse(id.ParentId.Substring(0, 16), NumberStyles.HexNumber);
            x.Parent.RootId = ulong.Parse(id.ParentId.Substring(16, 16), NumberStyles.HexNumber);
            x.Parent.SubId = ulong.Parse(id.ParentId.Substring(32, 16), NumberStyles.HexNumber);
            x.Parent.Type = uint.Parse(id.Types.Substring(8, 8), NumberStyles.HexNumber);

            return x;
        }
        /// <summary>
        /// Writes each 64-bit field as 16 uppercase hex digits and each type as 8. For example, Id
        /// 255, RootId 1 and SubId 0 give "00000000000000FF0000000000000001" followed by sixteen
        /// zeros. Because the types go into a separate string, the Id string alone serves as the
        /// cache and buffer key.
        /// </summary>
        private static ExchangeItemID ConvertFromObjId(ObjId id)
        {
            ExchangeItemID outp = new ExchangeItemID();

            StringBuilder sb = new StringBuilder(16 * 3);
            sb.Append(id.Id.ToString("X16"));
            sb.Append(id.RootId.ToString("X16"));
            sb.Append(id.SubId.ToString("X16"));
            outp.Id = sb.ToString();

            sb = new StringBuilder(16 * 3);
            sb.Append(id.Parent.Id.ToString("X16"));
            sb.Append(id.Parent.RootId.ToString("X16"));
            sb.Append(id.Parent.SubId.ToString("X16"));
            outp.ParentId = sb.ToString();

            outp.Types = id.Type.ToString("X8") + id.Parent.Type.ToString("X8");

            return outp;
        }

        #endregion

        #region OnGetItem

        /// <summary>
        /// Receives one grid row after GetItems. Rows whose parent is not the folder being listed
        /// are dropped. Rows are then translated, and only a row with exactly these seven columns
        /// in this order becomes an email preview. Any other row shape is discarded, so non-mail
        /// items never reach items.
        /// </summary>
        private QueryState OnOnGetItem(ItemInfo item)
        {
            lock (ItemsLock)
            {
                // GetItemsParent stays null until the first RequestPreviewItems call, and until
                // then rows from any parent are accepted.
                if (GetItemsParent != null &&
                    item.Description.obj_id.Parent != GetItemsParent)
                    return QueryState.qsOk;

                item = ParseItemInfo(item);

                ExchangePreview ep = null;

                // The second column has no name; its icon flag is what marks a message as having
                // attachments.
                if (item.Data.Count == 7 &&
                    item.Data[0].Name == "Type" &&
                    item.Data[1].Name == "" &&
                    item.Data[2].Name == "Subject" &&
                    item.Data[3].Name == "Status" &&
                    item.Data[4].Name == "From" &&
                    item.Data[5].Name == "To" &&
                    item.Data[6].Name == "Created")
                {
                    ExchangeEmailPreview eep = new ExchangeEmailPreview
                                                   {
                                                       ItemType = GridItemType.exEmail,
                                                       ContainsAttachments = item.Data[1].HasIcon,
                                                       Subject = item.Data[2].Text,
                                                       From = item.Data[4].Text,
                                                       To = item.Data[5].Text,
                                                       Created = item.Data[6].Text,
                                                       ItemID = ConvertFromObjId(item.Description),
                                                       CreatedDateTime = item.Data[6].Time
                                                   };
                    ep = eep;
                }

                if (ep != null)
                    items.Add(ep);

                return QueryState.qsOk;
            }
        }

        /// <summary>
        /// Starts listing the folder with cache key n. Under ItemsLock it clears the old rows,
        /// records the folder as the filter for OnOnGetItem and stores its Count as the expected
        /// total, then sends the request. The rows arrive later and are read with
        /// RetrievePreviewItems. An id missing from the cache throws and resets the session.
        /// </summary>
        public void RequestPreviewItems(string n, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_002");
                lock (ItemsLock)
                {
                    ObjId objId = null;

                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(n))
                        {
                            ExchangeTreeNode node = cacheDict[n].node;
                            objId = ConvertToObjId(node.ItemID);
                            GetItemsCount = node.Count;
                        }
                        else
                            throw new Exception("Item not loaded");
                    }

                    items.Clear();
                    GetItemsParent = objId;

                    SetFilter(objId.Id);
                    GetItems(objId);
                }
            }
            catch
            {
                Reset();
            }
        }

        #endregion

        #region RequestTreeSubNodesAndNodes

        /// <summary>
        /// Asks the client for the children of the cached node with key id. The node's place in the
        /// tree queue is raised first. The root uses GetRootLayer and other nodes use GetSubLayer.
        /// Each child then travels through OnOnGetNode, OnOnGetSubCnt and OnOnGetItemsCnt before it
        /// appears.
        /// </summary>
        public void RequestTreeSubNodes(string id, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_003");
                lock (rootlock)
                {
                    ExchangeItemID node = null;

                    lock (cachelock)
                        if (cacheDict.ContainsKey(id))
                            node = cacheDict[id].node.ItemID;
                    // An id that is not in the cache throws and resets the session; a missing root
                    // only makes the call return.
                    if (node == null)
                        throw new Exception();
                    if (root == null)
                        return;
                    lock (pqlock)
                        treeNodeBuffer.UpdatePriority(node);
                    if (root.ItemID.Id == node.Id)
                        GetRootLayer();
                    else
                        GetSubLayer(ConvertToObjId(node));
                }
            }
            catch
            {
                Reset();
            }
        }

        /// <summary>
        /// Hands out up to max queued tree nodes with an acknowledgement scheme. The caller passes
        /// the newID it got last time. If that differs from ack, the previous batch is taken as
        /// lost and queued again. For example, after a first call returns newID 1, a caller that
        /// lost the reply and passes 0 gets the old batch back and newID 2.
        /// </summary>
        public List<ExchangeTreeNode> RetrieveTreeNodes(int max, long lastReceivedID, out long newID, Guid exchangeSessionToken)
        {
            List<ExchangeTreeNode> retlist = new List<ExchangeTreeNode> { };
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_004");
                lock (rootlock)
                {
                    lock (pqlock)
                    {
                        if (lastReceivedID != ack)
                            foreach (ExchangeTreeNode node in latestSent)
                                treeNodeBuffer.Enqueue(node);
                        // ack is raised even when nothing is dequeued. With max zero or less, the
                        // returned list is empty, but it still replaces latestSent.
                        newID = ++ack;

                        while (retlist.Count < max)
                        {
                            if (treeNodeBuffer.Items == 0)
                                break;
                            retlist.Add(treeNodeBuffer.Dequeue());
                        }

                        latestSent = retlist;
                    }
                }
                return retlist;
            }
            catch
            {
                newID = -1;
                Reset();
                return null;
            }
        }

        #endregion

        #region Extract

        /// <summary>
        /// Starts recovering every queued id into the folder at path, which is created if missing
        /// and must not be an existing file. The list is copied and the counters are zeroed under
        /// _progresslock before Recover is sent. Progress then arrives through
        /// OnOnProgressExChange, and completion through OnOnRecoverFinish.
        /// </summary>
        public void Extract(string path, Guid exchangeSessionToken)
        {
            List<ObjId> ids;
            Recover rval;
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");
                if (File.Exists(path))
                    throw new Exception("path points to a file");
                if (!Directory.Exists(path))
                    Directory.CreateDirectory(path);
                lock (_progresslock)
                {
                    ids = new List<ObjId>(extractList);
                    extracting = true;
                    progressPercentage = 0;
                    progressFolders = 0;
                    progressMailboxes = 0;
                    progressMessages = 0;
                }

                rval = new Recover
                    {
                        Additional = new byte[] { 2 },
                        Fname = path,
                        Items = ids
                    };
                Recover(rval);
            }
            catch
            {
                Reset();
            }
        }

        /// <summary>
        /// Clears the queued ids only when no extraction is running; during one, the call silently
        /// does nothing.
        /// </summary>
        public void ResetExtractList(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");
                lock (_progresslock)
                    if (!extracting)
                        extractList.Clear();
            }
            catch
            {
                Reset();
            }
        }

        /// <summary>
        /// Adds ids to the extraction list unless an extraction is running. An entry without a
        /// ParentId is taken as a tree node key and resolved through the cache, and unknown keys
        /// are skipped. Other entries, such as preview ids, are decoded directly. Duplicates are
        /// not filtered.
        /// </summary>
        public void QueueExtractItems(List<ExchangeItemID> items, Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_005");
                lock (_progresslock)
                    lock (cachelock)
                        if (!extracting)
                            if (items != null)
                                foreach (ExchangeItemID e in items)
                                {
                                    if (e.ParentId == null)
                                    {
                                        if (cacheDict.ContainsKey(e.Id))
                                            extractList.Add(ConvertToObjId(cacheDict[e.Id].node.ItemID));
                                    }
                                    else
                                        extractList.Add(ConvertToObjId(e));
                                }
            }
            catch
            {
                Reset();
            }
        }

        #endregion

        #region RetrievePreviewItems

        /// <summary>
        /// Returns a page of the current preview rows. The end is clamped to the number of rows
        /// present: with 25 rows, start 20 and count 10 give rows 20 to 24, and a start past the
        /// end gives an empty list. A negative start makes the indexer throw, which resets the
        /// session.
        /// </summary>
        public List<ExchangePreview> RetrievePreviewItems(int startItem, int count, Guid exchangeSessionToken)
        {
            List<ExchangePreview> retlist = new List<ExchangePreview> { };
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");
                lock (ItemsLock)
                {
                    int end = startItem + count;
                    if (end > items.Count)
                        end = items.Count;
                    for (int i = startItem; i < end; ++i)
                        retlist.Add(items[i]);
                }
                return retlist;
            }
            catch
            {
                Reset();
                return null;
            }
        }

        #endregion

        #region SortMail

        /// <summary>
        /// Sorts the preview list in place. It returns false while rows are still arriving (the
        /// count differs from the folder's Count) or if any row is not an email preview. Descending
        /// order is produced by reversing the ascending sort. A column with no case here leaves the
        /// order as it is, though it is still reversed when isAscending is false.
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
                        return false;

                    if (items.Count == 0)
                        return true;

                    if (!items.All(x => x is ExchangeEmailPreview)) return false;

                    switch (col)
                    {
                        case ExchangeColumn.exExCreatedOn:
                            items.Sort((x, y) => DateTime.Compare(((ExchangeEmailPreview)x).CreatedDateTime, ((ExchangeEmailPreview)y).CreatedDateTime));
                            break;
                        case ExchangeColumn.exExFrom:
                            items.Sort((x, y) => String.Compare(((ExchangeEmailPreview)x).From, ((ExchangeEmailPreview)y).From, StringComparison.Ordinal));
                            break;
                        case ExchangeColumn.exExSubject:
                            items.Sort((x, y) => String.Compare(((ExchangeEmailPreview)x).Subject, ((ExchangeEmailPreview)y).Subject, StringComparison.Ordinal));
                            break;
                    }
                    if (!isAscending) items.Reverse();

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
        /// Returns the number of preview rows received so far for the current folder, or -1 after a
        /// token mismatch.
        /// </summary>
        public int CurrentMailboxCount(Guid exchangeSessionToken)
        {
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_001");
                lock (ItemsLock) return items.Count;
            }
            catch
            {
                Reset();
                return -1;
            }
        }

        #endregion

        #region OnGetItemsCnt, OnGetSubCnt, OnGetNode, OnInitFinish, OnGetTreeRoot

        /// <summary>
        /// Last stage of the load chain. The node waiting in treeNodeSubCntBuffer gets its item
        /// Count and is linked under its cached parent. Nodes whose grandparent is the root go to
        /// the tree queue. Deeper nodes go to the subfolder list that GetSubfolders is waiting on.
        /// </summary>
        private QueryState OnOnGetItemsCnt(ObjId objId, int count)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.qsOk;
                ExchangeTreeNode node = null;
                string id = ConvertFromObjId(objId).Id;

                lock (treeNodeSubCntBuffer)
                {
                    if (treeNodeSubCntBuffer.ContainsKey(id))
                    {
                        node = treeNodeSubCntBuffer[id];
                        treeNodeSubCntBuffer.Remove(id);
                    }
                }
                if (node == null)
                    return QueryState.qsOk;

                node.Count = count;

                // rootlock is already held by this thread, and Monitor locks are re-entrant, so
                // this inner lock does not block.
                lock (rootlock)
                {
                    lock (cachelock)
                    {
                        // A node whose parent is not cached is not added anywhere; only the
                        // staging entry is consumed.
                        if (cacheDict.ContainsKey(node.ItemID.ParentId))
                        {
                            CacheTreeNode parent, cnode;
                            
                            parent = cacheDict[node.ItemID.ParentId];
                            cnode = new CacheTreeNode();
                            cnode.parent = parent;
                            cnode.node = node;
                            if (parent.children == null)
                                parent.children = new List<CacheTreeNode>();
                            if (!cacheDict.ContainsKey(node.ItemID.Id))
                            {
                                parent.children.Add(cnode);
                                cacheDict.Add(node.ItemID.Id, cnode);
                            }

                            // Example: with root R, top folder A and its child B, both A (parent
                            // R) and B (parent A, whose parent is R) match here, because the root
                            // is its own parent. A child C of B has grandparent A, so it takes the
                            // branch below.
                            if (parent.parent.node.ItemID.Id == root.ItemID.Id)
                                lock (pqlock)
                                    treeNodeBuffer.Enqueue(node);
                            else
                            {
                                lock (subfolderlock)
                                {
                                    if (subfoldercanceled)
                                        return QueryState.qsOk;
                                    if (node.ItemID.ParentId != subfolderparentid)
                                        return QueryState.qsOk;
                                    subfoldernodelist.Add(node);
                                    // The waiter is woken only when the number of collected
                                    // children equals the SubCount recorded for the parent, so a
                                    // missing child leaves GetSubfolders waiting until its
                                    // 60-second timeout.
                                    if (subfoldernodecount != subfoldernodelist.Count)
                                        return QueryState.qsOk;
                                    subfolderloading = false;
                                    Monitor.Pulse(subfolderlock);
                                }
                            }
                        }
                    }
                }
                return QueryState.qsOk;
            }
        }

        /// <summary>
        /// Returns the children of a node at the third level or below, loading them on demand.
        /// Top-level folders and unknown ids give null, because their children come through
        /// RetrieveTreeNodes. A SubCount of 0 gives an empty list, and cached children are returned
        /// directly. Otherwise the method starts one load, waits for OnOnGetItemsCnt to collect
        /// every child, and returns them sorted by name.
        /// </summary>
        public List<ExchangeTreeNode> GetSubfolders(string nodeID, Guid exchangeSessionToken)
        {
            CacheTreeNode cnode = null;
            try
            {
                if (exchangeSessionToken != _exchangeSessionToken)
                    throw new Exception("ALTERR_EXCHANGE_TOKEN_007");
                lock (rootlock)
                {
                    lock (cachelock)
                    {
                        if (cacheDict.ContainsKey(nodeID))
                            cnode = cacheDict[nodeID];
                    }
                    if (cnode == null)
                        return null;
                    if (cnode.parent.node.ItemID.Id == root.ItemID.Id)
                        return null;
                }
                if (cnode.node.SubCount == 0)
                    return new List<ExchangeTreeNode>();

                List<ExchangeTreeNode> outNodes = null;
                lock (cachelock)
                    if (cnode.children != null)
                        outNodes = cnode.children.Select(x => x.node).ToList();
                if (outNodes != null)
                    return outNodes;
                // Only one subfolder load runs at a time. A second caller gets null instead of
                // waiting, and the first caller's parameters set here are what OnOnGetItemsCnt
                // matches against.
                lock (subfolderlock)
                {
                    if (subfolderloading)
                        return null;
                    subfolderloading = true;
                    subfoldernodelist = new List<ExchangeTreeNode>();
                    subfoldernodecount = cnode.node.SubCount;
                    subfolderparentid = cnode.node.ItemID.Id;
                    subfoldercanceled = false;
                }
                RequestTreeSubNodes(nodeID, exchangeSessionToken);
                lock (subfolderlock)
                {
                    // The loop guards against wake-ups that come before loading is finished.
                    // Monitor.Wait returns false on a timeout, which cancels the load and returns
                    // null. A Reset during the wait sets the cancel flag and also gives null.
                    while (subfolderloading && !subfoldercanceled)
                    {
                        if (!Monitor.Wait(subfolderlock, 60000))
                        {
                            subfolderloading = false;
                            subfoldercanceled = true;
                            return null;
                        }
                    }
                    if (subfoldercanceled)
                        return null;
                    outNodes = subfoldernodelist.OrderBy(x => x.Name).ToList();
                }
                return outNodes;
            }
            catch
            {
                Reset();
                return null;
            }
        }

        /// <summary>
        /// Second stage of the load chain. The node staged by OnOnGetNode gets its SubCount and
        /// moves to treeNodeSubCntBuffer, and its item count is requested next. Replies for ids
        /// that are not staged, or that arrive after Reset cleared the root, are ignored.
        /// SortedDictionary.Add throws if the same id is already waiting in the second buffer.
        /// </summary>
        private QueryState OnOnGetSubCnt(ObjId objId, int count)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.qsOk;
                ExchangeTreeNode node = null;
                string id = ConvertFromObjId(objId).Id;

                lock (treeNodeGotBuffer)
                {
                    if (treeNodeGotBuffer.ContainsKey(id))
                    {
                        node = treeNodeGotBuffer[id];
                        treeNodeGotBuffer.Remove(id);
                    }
                }
                if (node == null)
                    return QueryState.qsOk;
                node.SubCount = count;

                lock (treeNodeSubCntBuffer)
                    treeNodeSubCntBuffer.Add(node.ItemID.Id, node);
                GetItemsCnt(objId);

                return QueryState.qsOk;
            }
        }

        /// <summary>
        /// First stage of the load chain. It is called for each child returned by GetRootLayer or
        /// GetSubLayer. The node gets its hex id and name, is staged by id, and its subfolder count
        /// is requested. Nodes arriving after Reset cleared the root are dropped.
        /// </summary>
        private QueryState OnOnGetNode(NodeInfo node)
        {
            lock (rootlock)
            {
                if (root == null)
                    return QueryState.qsOk;
                ExchangeTreeNode newnode = new ExchangeTreeNode
                    {
                        ItemID = ConvertFromObjId(node.Description.obj_id),
                        Name = node.Name
                    };
                lock (treeNodeGotBuffer)
                    treeNodeGotBuffer.Add(newnode.ItemID.Id, newnode);
                GetSubCnt(node.Description.obj_id);
                return QueryState.qsOk;
            }
        }

        /// <summary>
        /// Records the init reply and wakes the init helper, which is waiting on _initLock.
        /// </summary>
        private QueryState OnOnInitFinish()
        {
            lock (_initLock)
            {
                initResponseReceived = true;
                Monitor.Pulse(_initLock);
            }
            return QueryState.qsOk;
        }

        /// <summary>
        /// Builds the root node and caches it as its own parent, so the grandparent tests in
        /// OnOnGetItemsCnt and GetSubfolders stop at the root. The worker waits on _getTreeRootLock
        /// after sending GetTreeRoot, and the pulse here ends that wait. SubCount 1 gives the root
        /// a non-zero subfolder count.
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
                        CacheTreeNode node = new CacheTreeNode();
                        node.node = this.root;
                        node.parent = node;
                        cacheDict.Add(this.root.ItemID.Id, node);
                    }
                }
                Monitor.Pulse(_getTreeRootLock);
            }
            return QueryState.qsOk;
        }

        #endregion
        #region initAndOpenRelated

        /// <summary>
        /// Sends Init while holding _initLock, so a reply delivered on another thread cannot pulse
        /// before Monitor.Wait releases the lock. The caller tells success from a 60-second timeout
        /// by checking initResponseReceived afterwards.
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
        /// Opens the database at edbpath on the worker thread started by Initialize. The steps are:
        /// check the backup location, Open and Connect the client, fetch the root, set the filter
        /// and send Init. On success the root is queued, so the first RetrieveTreeNodes call
        /// returns it. Any exception resets everything, and t is cleared in every case.
        /// </summary>
        private void Initialize_worker(string edbpath, BackupLocation location)
        {
            bool success = false;
            bool errored = false;
            try
            {
                if (location is ServerBackupLocation)
                    throw new Exception("Server backup locations are not supported");

                // check if network drive is accessible
                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider,
                                                                                  providerFactory.DefaultLogger,
                                                                                  location, false);
                
                // The flags are set right after each step succeeds, so a failure after Open but
                // before Connect leaves statusConnect false. Reset then skips Cancel but still
                // closes the client.
                lock (statuslock)
                {
                    if(statusInit)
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
                // root is cleared before the request, so the null check after the 60-second wait
                // tells a reply from a timeout; OnOnGetTreeRoot fills it from the callback.
                lock (_getTreeRootLock)
                {
                    lock (rootlock)
                        root = null;
                    GetTreeRoot(edbpath);
                    Monitor.Wait(_getTreeRootLock, 60000);
                    lock (rootlock)
                        if (root == null)
                            throw new Exception("Did not receive root node");
                }

                SetFilter(1);

                init(new Init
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

                // initResponseReceived is read without _initLock here; the init helper returned
                // only after leaving that lock.
                if (initResponseReceived == false)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                    statusInit = true;

                success = true;
            }
            catch (Exception)
            {
                errored = true;
                Reset();
            }
            finally
            {
                if (success)
                {
                    lock (rootlock)
                        lock (pqlock)
                            treeNodeBuffer.Enqueue(root);
                }
                else if (!errored)
                {
                    lock (pqlock)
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
                lock (openlock)
                    t = null;
            }
        }

        /// <summary>
        /// Starts the path-based worker and returns at once; while a worker is running, the call is
        /// ignored. The session token is left unchanged, and success shows only as the root node
        /// appearing in RetrieveTreeNodes.
        /// </summary>
        public void Initialize(string edbpath, BackupLocation location)
        {
            lock (openlock)
            {
                if (t != null)
                    return;
                t = new Thread(() => Initialize_worker(edbpath, location));
                t.Start();
            }
        }

        /// <summary>
        /// Same sequence as Initialize_worker, except that the database is first opened as a stream
        /// from a virtual disk in the backup. The client is then pointed at the ":stream:" name in
        /// place of a file path for both GetTreeRoot and Init.
        /// </summary>
        private void InitializeStream_worker(string backupDrivePath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted,
                                     string password, bool IsHyperV, BackupLocation location)
        {
            bool success = false;
            bool errored = false;
            try
            {
                if (location is ServerBackupLocation)
                    throw new Exception("Server backup locations are not supported");

                // check if network drive is accessible
                providerFactory.BackupLocationPoolManager.PrepareBackupLocation(providerFactory.DriveProvider,
                                                                                  providerFactory.DefaultLogger,
                                                                                  location, false);
                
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

                // If the stream cannot be opened, the session is reset here, and the exception
                // below resets it again through the catch.
                bool streamopen = OpenStreamForMiddleLayer(backupDrivePath, dtrestorePath, timestamp, edbLocation, encrypted, password, IsHyperV);
                if (!streamopen)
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
                    Monitor.Wait(_getTreeRootLock, 60000);
                    lock (rootlock)
                    {
                        if (root == null)
                            throw new Exception("Did not receive root node");
                    }
                }

                SetFilter(1);

                init(new Init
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

                if (initResponseReceived == false)
                    throw new Exception("Did not receive init response");

                lock (statuslock)
                    statusInit = true;

                success = true;
            }
            catch
            {
                errored = true;
                Reset();
            }
            finally
            {
                if (success)
                {
                    lock (rootlock)
                        lock (pqlock)
                            treeNodeBuffer.Enqueue(root);
                }
                else if (!errored)
                {
                    lock (pqlock)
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
                lock (openlock)
                    t = null;
            }
        }

        /// <summary>
        /// Issues a fresh session token, stores it for later checks and starts the stream worker,
        /// all under openlock. If a worker is already running, nothing starts, the stored token
        /// stays as it was, and the out value is left as new Guid().
        /// </summary>
        public void InitializeStream(string backupDrivePath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted,
                                     string password, bool IsHyperV, BackupLocation location, out Guid exchangeSessionToken)
        {
            exchangeSessionToken = new Guid();
            lock (openlock)
            {
                if (t != null)
                    return;
                exchangeSessionToken = Guid.NewGuid();
                _exchangeSessionToken = exchangeSessionToken;
                t = new Thread(() => InitializeStream_worker(backupDrivePath, dtrestorePath, timestamp, edbLocation, encrypted, password, IsHyperV, location));
                t.Start();
            }
        }
        #endregion
        #region Stream stuff

        /// <summary>
        /// Disposing only disconnects the client; Reset and Quit are what release the stream and
        /// the virtual disk.
        /// </summary>
        public void Dispose()
        {
            Disconnect();
        }

        /// <summary>
        /// Opens the EDB file inside a backed-up virtual disk and hands it to the client as
        /// InputStream. edbLocation starts with a partition number and a backslash: "2\db\priv.edb"
        /// gives partition 2, and the full string is passed to GetFileStream. Of the listed disks,
        /// the last whose path contains dtrestorePath is used. Any failure is swallowed, the
        /// finally block undoes whatever was opened, and false is returned.
        /// </summary>
        private bool OpenStreamForMiddleLayer(string vhdPath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted, string password, bool IsHyperV)
        {
            bool vhdOpen = false;
            bool streamOpen = false;
            bool complete = false;
            Stream EdbStream = null;

            try
            {
                // Without a backslash, IndexOf returns -1 and Substring throws, so the method
                // returns false.
                int partitionNumber =
                    Convert.ToInt32(
                        edbLocation.Substring(0,
                                              edbLocation.IndexOf("\\", StringComparison.Ordinal)));

                string vhdId = String.Empty;
                string[] vhdPaths = ONE_PASS_RESTORE_CONTROLLER.ListVirtualDisks(vhdPath, timestamp, password, encrypted, IsHyperV);
                foreach (string vhd in vhdPaths.Where(vhd => vhd.Contains(dtrestorePath)))
                {
                    vhdId = vhd;
                }
                ONE_PASS_ID = ONE_PASS_RESTORE_CONTROLLER.OpenVirtualDisk(vhdId, timestamp, password, vhdPath, encrypted, IsHyperV);
                if (ONE_PASS_ID == null)
                    throw new Exception("Could not open vhd at " + vhdId);
                vhdOpen = true;

                int[] partitions = ONE_PASS_RESTORE_CONTROLLER.ListValidPartitions(ONE_PASS_ID);
                if (partitions == null)
                    throw new Exception("Could not retrieve list of valid partitions for vhd");
                if (partitions.All(t => t != partitionNumber))
                    throw new Exception(partitionNumber + " is not a valid partition id");

                if (!ONE_PASS_RESTORE_CONTROLLER.OpenPartition(ONE_PASS_ID, partitionNumber))
                    throw new Exception("Could not open partition " + partitionNumber);

                EdbStream = ONE_PASS_RESTORE_CONTROLLER.GetFileStream(ONE_PASS_ID, edbLocation);
                if (EdbStream == null)
                    throw new Exception("Could not open EDB at " + edbLocation);
                streamOpen = true;
                InputStream = EdbStream;
                complete = true;
            }
            catch
            {
            }
            finally
            {
                if (!complete)
                {
                    if (streamOpen)
                        EdbStream.Dispose();
                    if (vhdOpen)
                    {
                        ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                        ONE_PASS_ID = null;
                    }
                }
            }

            // vhdOpen and streamOpen both being true implies that complete was also set, so this
            // returns true only when every step succeeded.
            if (vhdOpen && streamOpen)
                return complete;

            return false;
        }

        /// <summary>
        /// Releases what OpenStreamForMiddleLayer acquired. InputStream is detached before it is
        /// disposed, and then the virtual disk is closed. Errors are swallowed so that Reset always
        /// continues past this call.
        /// </summary>
        private void CloseStreamMiddleLayer()
        {
            try
            {
                if (ONE_PASS_RESTORE_CONTROLLER == null)
                    return;
                if (InputStream != null)
                {
                    Stream InStream = InputStream;
                    InputStream = null;
                    InStream.Dispose();
                }
                if (ONE_PASS_ID == null)
                    return;
                ONE_PASS_RESTORE_CONTROLLER.CloseVirtualDisk(ONE_PASS_ID);
                ONE_PASS_ID = null;
            }
            catch
            {
            }
        }
        #endregion

        #endregion

        #region RESOURCE PARSING STUFF

        /// <summary>
        /// One translated text fragment; ParseString joins fragments back into one string.
        /// </summary>
        private struct StringColor
        {
            public string Text;
        }

        /// <summary>
        /// Translates a grid row in place and returns the same object. Column names are translated,
        /// and icon markers are turned into image indexes. A field's Text is translated only when
        /// bit 0 of its Type is set.
        /// </summary>
        private static ItemInfo ParseItemInfo(ItemInfo item)
        {
            foreach (Field field in item.Data.Where(field => !Equals(field, null)))
            {
                field.Name = ParseString(field.Name, inst);
                ParseImageIndex(field);

                if ((field.Type & 1) != 0)
                    field.Text = ParseString(field.Text, inst);
            }
            return item;
        }

        /// <summary>
        /// For "[[icon:5]]" the digits start after the 7-character prefix, and Substring(7, length
        /// - 9) also drops the closing "]]", giving "5" and index 7. The prefix test ignores case
        /// but the prefix length is fixed. On a non-numeric index, the name is cleared and
        /// ColumnImageIndex is left unchanged.
        /// </summary>
        private static void ParseImageIndex(Field field)
        {
            if (field.Name.ToLower().StartsWith("[[icon:") && field.Name.EndsWith("]]"))
            {
                // regex equivalent: \[\[icon:(-1|(\d+))\]\] 
                try
                {
                    string index = field.Name.Substring(7, field.Name.Length - 9);
                    field.Name = string.Empty;
                    field.ColumnImageIndex = Convert.ToInt32(index) + 2;
                    // adjusted image index to correspond with the image list index (+2)
                }
                catch (Exception)
                {
                    field.Name = "";
                }
            }
        }

        /// <summary>
        /// Translates a data view set in place. Captions are always translated. String values are
        /// translated, and ":stream:" in them is replaced, only when ByteValue is set. Table column
        /// headers are translated too, while table rows are left as they are.
        /// </summary>
        private static DataInfo ParseDataInfo(DataInfo data)
        {
            foreach (Data info in data.Views.Where(info => !Equals(info, null)))
            {
                info.Caption = ParseString(info.Caption, inst);
                if (info.ByteValue != null)
                    info.StringValue = ParseString(info.StringValue, inst);

                if (info.ByteValue != null)
                    info.StringValue = info.StringValue.Replace(":stream:", "STREAM");

                if (info.Table != null)
                {
                    for (int i = 0; i < info.Table.Columns.Count; ++i)
                        info.Table.Columns[i] = ParseString(info.Table.Columns[i], inst);
                }
            }
            return data;
        }

        /// <summary>
        /// Joins the non-empty translated fragments in order; a string that yields no fragments
        /// becomes an empty string.
        /// </summary>
        private static string ParseString(string str, Installation Inst)
        {
            List<StringColor> list = ParseListString(str, Inst);
            if (list == null || list.Count == 0)
                return "";
            return list.Where(stringColor => !String.IsNullOrEmpty(stringColor.Text)).Aggregate(string.Empty, (current, stringColor) => current + stringColor.Text);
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
                                    Text = str
                                });
                    return ret;
                }
                string[] list = str.Split(new[] { "@@" }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string str1 in list)
                {
                    if (String.IsNullOrEmpty(str1))
                        continue;

                    string[] line = str1.Split('|');
                    StringColor color = new StringColor();
                    if (line[0].StartsWith("##"))
                    {
                        // Substring(3) removes the "##" marker together with the character that
                        // follows it.
                        line[0] = line[0].Substring(3);
                    }
                    string s = Inst.Resource("App/Resources/DllStrings/" + Inst.CurrentProduct +
                                             "/" + line[0], "");

                    if (!string.IsNullOrEmpty(s))
                    {
                        if (line.Length == 1)
                        {
                            color.Text = s;
                            ret.Add(color);
                        }
                        else
                        {
                            try
                            {
                                string[] forp = new string[line.Length - 1];
                                Array.Copy(line, 1, forp, 0, forp.Length);
                                color.Text = String.Format(s, forp);
                                ret.Add(color);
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
                return new List<StringColor>();
            }
        }

        #endregion

        /// <summary>
        /// Cache entry linking a tree node to its parent entry and its cached children. children
        /// stays null until the first child is cached, and GetSubfolders reads that null as not
        /// loaded yet.
        /// </summary>
        private class CacheTreeNode
        {
            public CacheTreeNode parent;
            public ExchangeTreeNode node;
            public List<CacheTreeNode> children;
        }
    }
}
