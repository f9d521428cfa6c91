/*
 * Wraps Exchange Web Services mailboxes behind numeric ObjId handles. A caller connects to a
 * mailbox, then passes ObjId values back in to browse folders, list items, preview item content,
 * and create, delete or rename folders and items. Each connection is an ESMailboxManager stored
 * under an incrementing number. Every folder or item seen is recorded in idTable under its EWS id
 * string, with that mailbox number as its root. The browsing and editing calls first resolve their
 * ObjId through GetInfoByObjId, which yields both the cached EntityInfo and the owning manager,
 * and then hand the server work to that manager. Cached item and folder counts are adjusted
 * locally after creates and deletes, and the private helpers at the end turn EWS items into column
 * fields, preview views and a property table.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.DirectoryServices;

using AsyncClient;
using AsyncClient.DataTypes.Enums;

using FileInfo = AsyncClient.DataTypes.Full.FileInfo;
using Data = AsyncClient.DataTypes.Full.Data;
using ItemInfo = AsyncClient.DataTypes.Full.ItemInfo;
using DataInfo = AsyncClient.DataTypes.Full.DataInfo;
using NodeInfo = AsyncClient.DataTypes.Full.NodeInfo;
using ObjId = AsyncClient.DataTypes.Full.ObjId;
using Field = AsyncClient.DataTypes.Full.Field;
using Table = AsyncClient.DataTypes.Full.Table;

using eswrapper.ExchangeWebServices;
using eswrapper.LZFU;
using eswrapper.xmlparser;

namespace eswrapper
{
    /// <summary>
    /// One instance holds every connection and the id cache, so ObjId values returned by one
    /// instance mean nothing to another.
    /// </summary>
    public class ESWrapper : iESWrapper
    {
        /// <summary>
        /// Used only as the initial capacity of the field list built in FillDataItemInfo, so it
        /// sizes the list but does not limit how many fields are added to it.
        /// </summary>
        private const Int32 FLDCNT = 7; //always should be changed by number of Field array in 
        /// <summary>
        /// Handler type for OnGetItem; GetItems calls the handler once per item instead of
        /// collecting that item into the list it returns.
        /// </summary>
        public delegate QueryState ItemDelegate(ItemInfo item);
        /// <summary>
        /// Every time when we get fields for new item
        /// </summary>
        public event ItemDelegate OnGetItem; //posted event
        /// <summary>
        /// Every FolderCreate event
        /// </summary>
        public event FolderCreateDelegate OnFolderCreate; //posted event

        /// <summary>
        /// Builds the list returned by GetDiagnostics, which hands it the connection parameters
        /// together with this wrapper.
        /// </summary>
        private Diagnostics diagnostics;
        /// <summary>
        /// Guards read-modify-write updates of entries in idTable. Where a method holds both locks
        /// (GetSubLayer, CreateItemInFolder, CreateFolder), csIdTableLock is taken before
        /// csIdCount, and any new code taking both must keep that order.
        /// </summary>
        private object csIdTableLock;
        /// <summary>
        /// Guards idCount increments and the map and idTable insertions that use the new number, so
        /// two threads never hand out the same number.
        /// </summary>
        private object csIdCount;
        /// <summary>
        /// Cache of every mailbox root, folder and item seen, keyed by its EWS id string. The
        /// stored EntityInfo carries the numeric ObjId, the mailbox number read back as ID.RootId,
        /// the name, and the cached item and subfolder counts.
        /// </summary>
        private Dictionary<string, EntityInfo> idTable;
        /// <summary>
        /// Maps the mailbox number handed out in ConnectToMailbox to its manager. GetInfoByObjId
        /// looks entries up here by ID.RootId, so an entity whose root is missing from this map
        /// cannot be used by any public method.
        /// </summary>
        private Dictionary<ulong, ESMailboxManager> mapIdMailbox;
        /// <summary>
        /// Keyed by the "name@host" location string built in ConnectToMailbox and holding the root
        /// folder's EWS id. A hit on this key makes a later connect reuse the existing root entry
        /// instead of allocating a new mailbox number.
        /// </summary>
        private Dictionary<string, string> mapNameMailboxId;
        /// <summary>
        /// Maps a mailbox GUID string to a mailbox number; GetMailboxByGuid reads it and then
        /// resolves the manager through mapIdMailbox.
        /// </summary>
        private Dictionary<string, ulong> mapGuidMailboxId;

        /// <summary>
        /// Call every FolderCreate event
        /// </summary>
        private void FolderCreationEvent()
        {
            // Forwards the folder-create event of each manager subscribed in ConnectToMailbox. The
            // null check makes it a no-op when nobody has subscribed to OnFolderCreate.
            if (OnFolderCreate != null)
                OnFolderCreate(); //call onfoldercreate callback
        }

        public delegate void FolderCreateDelegate();

        /// <summary>
        /// Starts with empty maps and the counter at zero, so the first mailbox gets number 1 from
        /// the pre-increment. System folders are hidden, and logging points at the temp directory
        /// until InitLog sets another path.
        /// </summary>
        public ESWrapper()
        {
            idTable = new Dictionary<string, EntityInfo>();
            mapIdMailbox = new Dictionary<ulong, ESMailboxManager>();
            mapNameMailboxId = new Dictionary<string, string>();
            mapGuidMailboxId = new Dictionary<string, ulong>();
            idCount = 0;
            bShowSystemFolders = false; //hide system folders by default
            csIdTableLock = new object();
            csIdCount = new object();
            diagnostics = new Diagnostics();
            Logger.SetPath(Path.GetTempPath());
        }

        /// <summary>
        /// Read by GetSubLayer on each later call, so a change affects later folder listings but
        /// not nodes already returned.
        /// </summary>
        public void SetShowSystemFolders(bool bShow)
        {
            bShowSystemFolders = bShow;
        }

        /// <summary>
        /// Switch exceptiond flag
        /// </summary>
        /// <param name="flag"></param>
        public void SetIsThrowMailboxMismatchExceptionFlag(bool flag)
        {
            // Goes through a static member of ESMailboxManager rather than through any one stored
            // connection.
            ESMailboxManager.SetIsThrowMailboxMismatchExceptionFlag(flag);
        }

        /// <summary>
        /// (OBSOLETE) Turn on logging. Path parameter containts path to log directory.
        /// Logging is OFF by default.
        /// </summary>
        public bool InitLog(string path)
        {
            // Any exception from Logger.SetPath is swallowed and reported only as a false result.
            try
            {
                Logger.SetPath(path);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }
        /// <summary>
        /// Works without any connection: the parser gets a null second argument and a fixed
        /// Exchange2013 schema version, and only the mailbox GUID is read out of the exported item
        /// XML.
        /// </summary>
        public static string GetGuidFromXml(string inXML) { //Static to be able to test without connection
            XmlItemParser parser = new XmlItemParser(inXML, null, ExchangeWebServices.ExchangeVersionType.Exchange2013);
            return parser.GetMailboxGUID();
        }

        /// <summary>
        /// Connect to mailbox by it`s GUID
        /// </summary>
        /// <param name="guid">(IN) GUID from item (exported to XML)</param>
        /// <param name="bCheckConnection">(IN) Try to get root folder id and increase mailbox count</param>
        /// <param name="username">(IN) [Optional] Mailbox username (windows new format  "domain\username")</param>
        /// <param name="password">(IN) [Optional] Mailbox password</param>
        /// <returns>(OUT) Connection parameters</returns>
        public ConnectionParameters GetConnectionParametersByMailboxGuid(string guid, bool bCheckConnection = true, string username = null, string password = null)
        {
            // Filled in step by step. Any failure below is caught and returns this object with
            // IsConnected false rather than throwing, so callers must check that flag.
            var result = new ConnectionParameters();

            try
            {
                Logger.WriteLine("*ConnectionParametersByMailboxGuid*");
                Logger.WriteLine("GUID: " + guid);
                // Validate input GUID
                Guid guidParsed = new Guid(guid);
                // The Guid constructor just above throws for malformed or null text, and that
                // lands in the general catch. Explicit credentials are used only when both
                // username and password are non-empty; if either is missing, default credentials
                // are used instead.
                if (!String.IsNullOrEmpty(username) && !String.IsNullOrEmpty(password))
                {
                    result.username = username; //ex. user@domain.com
                    result.password = password;
                    Logger.WriteLine("connecting username: " + result.username);

                    result.bUseDefaultCredentials = false;
                }
                else
                {
                    result.bUseDefaultCredentials = true;
                }
                // Impersonation stays on unless the directory lookup below shows that the mailbox
                // account is the current user.
                result.bUseImpersonation = true; //by default we use impersonation
                result.guid = guid;
                result.smtp = "unknown";
                // Retrieve mailbox parameters from directory
                string aDE = ESWUtils.GetDirectoryEntry().Path.ToString(); //AD entry path
                Logger.WriteLine("aDE: " + aDE);
                // Searches the whole subtree under the directory root for a user object whose
                // msExchMailboxGuid matches. ESWUtils.GetADGuidString turns the GUID text into the
                // form the filter uses, and only mail, displayname and samaccountname are loaded.
                DirectorySearcher clsDSSearch = new DirectorySearcher(aDE);
                string sSearchFilter = "(&(objectClass=user)(msExchMailboxGuid=" + ESWUtils.GetADGuidString(guid) + "))";
                clsDSSearch.Filter = sSearchFilter;
                clsDSSearch.SearchScope = SearchScope.Subtree;
                clsDSSearch.PropertiesToLoad.Add("mail");
                clsDSSearch.PropertiesToLoad.Add("displayname");
                clsDSSearch.PropertiesToLoad.Add("samaccountname");
                SearchResult peopleResult = clsDSSearch.FindOne();
                // When no directory entry matches, the exception thrown here is caught below and
                // turned into IsConnected false.
                if (peopleResult == null)
                {
                    throw new EswFindMailboxException("Can not find mailbox in AD");
                }
                // samaccountname is the account name later compared with the current user to
                // decide about impersonation.
                result.mbUsername = peopleResult.Properties["samaccountname"][0].ToString();

                result.smtp = peopleResult.Properties["mail"][0].ToString();
                result.domain = result.smtp.Substring(result.smtp.IndexOf("@") + 1);
                Logger.WriteLine("username: " + result.mbUsername);
                Logger.WriteLine("address: " + result.smtp);
                Logger.WriteLine("domain: " + result.domain);
                // Check if we need impersonation
                Logger.WriteLine(String.Format("user: {0}; curUser: {1}", result.username, ESWUtils.GetCurrentUsername()));
                // When the mailbox account is the account this code runs as, impersonation is
                // switched off and ConnectToMailbox is called without an SMTP address.
                if (result.mbUsername == ESWUtils.GetCurrentUsername())
                {
                    result.bUseImpersonation = false;
                }
                // With bCheckConnection the mailbox is actually opened, which also registers it in
                // this wrapper's maps; a null node counts as failure.
                if (bCheckConnection && ConnectToMailbox(result) == null) //try to connect
                {
                    throw new EswException("Unable to connect to mailbox");
                }
            }
            catch (EswException EwsExc)
            {
                Logger.WriteError(EwsExc);
                result.IsConnected = false;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                result.IsConnected = false;
            }
            return result;
        }

        /// <summary>
        /// Delegates entirely to Diagnostics, passing this wrapper along with the parameters.
        /// </summary>
        public List<string> GetDiagnostics(ConnectionParameters pars) {
            return diagnostics.GetDiagnostics(pars, this);
        }

        /// <summary>
        /// The SMTP address is forwarded only when impersonation is requested. Passing null makes
        /// the other overload connect as the named user.
        /// </summary>
        public NodeInfo ConnectToMailbox(ConnectionParameters connect)
        {
            return ConnectToMailbox(connect.domain, connect.username, connect.password, (connect.bUseImpersonation ? connect.smtp : null), connect.bUseDefaultCredentials);
        }
        /// <summary>
        /// Connect to mailbox from item location
        /// </summary>
        /// <param name="domain">(IN) mailbox domain</param>
        /// <param name="username">(IN) mailbox username</param>
        /// <param name="password">(IN) mailbox password</param>
        /// <param name="smtp">[optional] Mailbox email address for impersonation</param>
        public NodeInfo ConnectToMailbox(string domain, string username, string password, string smtp, bool bDefaultCredential = false) {
            try
            {
                //Remove domain from user if it exist
                string name = ESWUtils.GetNameFromAddress(username);
                // An empty name with default credentials is replaced by the current user's name,
                // so the location key and targetUri still name an account. Without default
                // credentials an empty name stays empty.
                if (String.IsNullOrEmpty(name))
                {
                    if (bDefaultCredential)
                    {
                        name = ESWUtils.GetCurrentUsername();
                    }
                }
                // If the login name equals the local part of the impersonation address,
                // impersonation is dropped and the direct-connection branch below is taken.
                if (name == ESWUtils.GetNameFromAddress(smtp))
                {
                    smtp = null; //Impersonation is not needed
                }

                // The domain is resolved through ESWUtils.GetIPFromDomain into the host the
                // manager connects to. That host is also part of the location cache key.
                string ip = ESWUtils.GetIPFromDomain(domain); //EWS URL from email

                string location = null;
                string targetUri = null;
                // location is the cache key in mapNameMailboxId, and targetUri is the node name
                // shown to the caller. Without impersonation both use the login name: name u with
                // domain d gives u@host-of-d and u@d. With impersonation both come from the SMTP
                // address, the host being resolved from the part after its last '@'.
                if (String.IsNullOrEmpty(smtp))
                {
                    location = name + "@" + ip;
                    targetUri = name + "@" + domain;
                }
                else
                {
                    location = ESWUtils.GetNameFromAddress(smtp) + "@" + ESWUtils.GetIPFromDomain(smtp.Substring(smtp.LastIndexOf("@") + 1));
                    targetUri = smtp;
                }

                ESMailboxManager eswman = null;
                ObjId id = null;
                string idFolderStr;
                EntityInfo ent = new EntityInfo();
                NodeInfo ni = new NodeInfo();
                Logger.WriteLine(String.Format("Connecting to: {0}", location));
                Logger.WriteLine(String.Format("ConnectToMailbox: domain - {0}; name - {1}; smtp - {2}", ip, name, smtp));
                // Reconnect branch: a fresh manager is built only to check that the server answers
                // and returns a root folder id. GetInfoByObjId then overwrites eswman with the
                // manager stored at first connection, so the existing mailbox number and ObjId are
                // reused.
                if (mapNameMailboxId.TryGetValue(location, out idFolderStr)) { //Reconnect
                    eswman = new ESMailboxManager(ip, name, password, smtp, bDefaultCredential);
                    if (!eswman.IsConnected()) {
                        return null;
                    }
                    string folderId = eswman.GetConnectionFolderId();
                    if (folderId == null) {
                        return null;
                    }
                    Logger.WriteLine("Reconnecting to mailbox");
                    GetInfoByObjId(idFolderStr, ref eswman, ref ent);
                    id = ent.ID;
                }
                else { //New connection
                    Logger.WriteLine("Creating new connection...");
                    eswman = new ESMailboxManager(ip, name, password, smtp, bDefaultCredential);
                    if (!eswman.IsConnected()) {
                        return null;
                    }
                    // Both branches return null, not an exception, when the manager cannot connect
                    // or returns no root folder id; nothing is added to the maps in that case.
                    string folderId = eswman.GetConnectionFolderId();
                    if (folderId == null) {
                        return null;
                    }
                    // The counter is bumped once, and that single number becomes the key in
                    // mapIdMailbox and is passed as both the object number and the mailbox number
                    // of the root entity, with parent 0. Elsewhere in the class, Id equal to
                    // RootId therefore marks a mailbox root.
                    lock (csIdCount) {
                        mapIdMailbox.Add(++idCount, eswman);
                        mapNameMailboxId.Add(location, folderId);
                        id = AddObjectToIdTable(idCount, 0, idCount, folderId, eswman.GetEmailAdress());
                    }
                    // Only new connections subscribe to the manager's folder-create event. The
                    // reconnect path keeps the subscription made when the stored manager was first
                    // created.
                    eswman.OnFolderCreate += new ESMailboxManager.FolderCreateDelegate(this.FolderCreationEvent);
                    Logger.WriteLine("New connection created");
                }

                //NodeInfo data
                ObjId idMbParent = new ObjId();
                // A parent ObjId of 0/0 marks the mailbox as a top-level node.
                idMbParent.Id = 0;
                idMbParent.RootId = 0;

                ni.Description.DataState = DataState.Normal;
                ni.Description.obj_id = id;
                ni.Description.Parent = idMbParent;
                ni.Description.RootId = id.Id;
                ni.Description.Alias = "Mailbox";
                ni.CountType = default(SubView);
                ni.ListMode = default(ListMode);
                ni.IconId = (int)IconID.Mailbox;
                // Node types used in this class: 1 for a mailbox, 2 for a folder and 3 for an
                // item.
                ni.Type = 1; //MAILBOX
                ni.Name = targetUri;
                return ni;
            }
            catch (EswException Eswe)
            {
                // An EswException is logged and rethrown unchanged. Any other exception is logged
                // and wrapped in an EswException with the same message, and the public methods
                // below repeat this pattern.
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        /// <summary>
        /// Static list of six folder categories, each a display token with its icon. Every icon
        /// here is a case of GetFolderTypeByID, so any entry can be passed to CreateFolder as its
        /// iconID.
        /// </summary>
        public static List<FolderTypeIcon> GetFoldersTypeIcon() {
            var ret = new List<FolderTypeIcon>();

            ret.Add(new FolderTypeIcon("@@MailAndPostText@@", IconID.BaseClosed));                //Mail + Post types
            ret.Add(new FolderTypeIcon("@@CalendarText@@", IconID.CalendarClosed));               //Calendar
            ret.Add(new FolderTypeIcon("@@ContactText@@", IconID.ContactClosed));                 //Contact
            ret.Add(new FolderTypeIcon("@@NoteText@@", IconID.StickyClosed));                     //Note
            ret.Add(new FolderTypeIcon("@@TaskText@@", IconID.TaskNewUnreadNotComplete));         //Task
            ret.Add(new FolderTypeIcon("@@JournalText@@", IconID.JournalClosed));                 //Journal

            return ret;
        }
        /// <summary>
        /// Get folders and subfolders
        /// </summary>
        /// <param name="obj">(IN) Mailbox or folder object</param>
        /// <returns>(OUT) List of subfolders</returns>
        public List<NodeInfo> GetSubLayer(ObjId obj) {
            try
            {
                EntityInfo ent = new EntityInfo();
                ESMailboxManager eswman = null;
                string idFolderStr = null;
                // An unknown id returns null rather than throwing. The server request uses the
                // cached EWS id, not the numbers inside obj.
                if (!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                    return null;
                idFolderStr = ent.ID.EWSid;
                List<BaseFolderType> foldersList = eswman.GetSubFoldersList(idFolderStr);
                // A null folder list from the manager also yields null. An empty list yields an
                // empty result, plus the public folder entry when obj is a mailbox root.
                if (foldersList == null)
                    return null;

                //Check if it is root, then add public folders
                if (obj.Id == ent.ID.RootId) {
                    try {
                        BaseFolderType publicFldr = eswman.GetWellKnownFolder(DistinguishedFolderIdNameType.publicfoldersroot);
                        publicFldr.DisplayName = "Public Folder";
                        publicFldr.FolderClass = "IPF";
                        foldersList.Add(publicFldr);
                    } catch (Exception ProbablyNoPermissionsException) {
                        Logger.WriteLine("[ERROR] Could not to get public folders");
                        Logger.WriteError(ProbablyNoPermissionsException);
                    }
                }

                //Fill response NodeInfo
                List<NodeInfo> subNodes = new List<NodeInfo>(foldersList.Count);
                List<EntityInfo> entInfos = new List<EntityInfo>(foldersList.Count);
                ObjId resIdEntry = null;
                foreach (BaseFolderType folder in foldersList) {
                    // Folders that ESMailboxManager.IsSystemFolder flags are skipped unless
                    // SetShowSystemFolders(true) was called earlier.
                    if (!bShowSystemFolders) {
                        if (ESMailboxManager.IsSystemFolder(folder)) {
                            Logger.WriteLine(String.Format("Skip system folder \"{0}\" type \"{1}\" ", folder.DisplayName, folder.FolderClass));
                            continue;
                        }
                    }
                    EntityInfo tmpEnt = new EntityInfo();
                    ESMailboxManager tmpeswman = null;
                   
                    // A folder already in idTable keeps its ObjId and only gets its counts
                    // refreshed. A new folder gets the next number, with obj as parent and
                    // obj.RootId as mailbox number. A count the server did not send is stored as
                    // -1, which GetItemsCnt treats as a signal to ask the server.
                    if (!GetInfoByObjId(folder.FolderId.Id, ref tmpeswman, ref tmpEnt)) {
                        lock (csIdCount) {
                            tmpEnt = new EntityInfo(++idCount, obj.Id, obj.RootId, folder.FolderId.Id, folder.DisplayName, folder.TotalCountSpecified ? folder.TotalCount : -1, folder.ChildFolderCountSpecified ? folder.ChildFolderCount : -1);
                        }
                    } else {
                        tmpEnt.itemCnt = folder.TotalCountSpecified ? folder.TotalCount : -1;
                        tmpEnt.folderCnt = folder.ChildFolderCountSpecified ? folder.ChildFolderCount : -1;
                    }
                    resIdEntry = tmpEnt.ID;
                    entInfos.Add(tmpEnt);
                    NodeInfo res = new NodeInfo();
                    res.Description.DataState = DataState.Normal;
                    res.Description.obj_id = resIdEntry;
                    res.Description.Parent = obj;
                    res.Description.RootId = obj.RootId;
                    res.Description.Alias = "Folder";
                    res.CountType = SubView.Folders;
                    res.ListMode = ListMode.ModeTree;
                    // The icon comes from the folder class string, for example IPF.Appointment
                    // gives the calendar icon.
                    res.IconId = (int)GetIconByType(folder.FolderClass);
                    res.Type = 2;
                    res.Name = folder.DisplayName;
                    // base_id carries the mailbox number, the same value as RootId above.
                    res.Description.base_id.Id = obj.RootId; // Ex. 2
                    subNodes.Add(res);
                }
                // The manager adjusts subfolder counts for the whole batch before anything is
                // stored. Only then are the entries written under both locks, so none of these
                // folders resolves through GetInfoByObjId until this point.
                eswman.UpdateSubFoldersCnt(ref entInfos);
                lock (csIdTableLock) {
                    lock (csIdCount) {
                        foreach (var entInfo in entInfos) {
                            // For folders already known, this replaces the stored entity with the
                            // refreshed one while keeping its original ObjId.
                            AddObjectToIdTable(entInfo);
                        }
                    }
                }

                return subNodes;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }
        /// <summary>
        /// Get folder subfolder count
        /// </summary>
        /// <param name="obj">(IN) folder object</param>
        /// <returns>(OUT) subfolder count</returns>
        public int GetSubCnt(ObjId obj) {
            try
            {
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                if (!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                    return 0;
                // Returns the subfolder count cached when the folder was listed or adjusted by
                // CreateFolder and DeleteFolder. It can be -1 when the server did not report a
                // count, and an unknown id gives 0.
                return ent.folderCnt;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        /// <summary>
        /// Get items list by objId of folder
        /// </summary>
        /// <param name="obj">(IN) Folder object</param>
        public List<ItemInfo> GetItems(ObjId obj) {
            try
            {
                ESMailboxManager eswman = null;
                string folderIdStr = null;
                // Items are fetched in pages of 100, and the list is preallocated for one page.
                List<ItemInfo> itemList = new List<ItemInfo>(100); //for buffer
                EntityInfo ent = new EntityInfo();
                if (!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                {
                    return null;
                }
                folderIdStr = ent.ID.EWSid;

                int sum = 0;
                // Each page is requested at offset sum, which grows by that page's size, and the
                // loop ends only when FindItems returns null. For example, pages of 100, 100 and
                // 37 items are requested at offsets 0, 100 and 200, and the next request at 237
                // must return null to stop.
                while (true) {
                    List<ItemType> itemTypeList = eswman.FindItems(folderIdStr, 100, sum);
                    if (itemTypeList == null) {
                        return itemList;
                    }

                    ObjId resIdEntry = null;
                    foreach (ItemType item in itemTypeList) {
                        // Items seen before keep their ObjId. New items get the next number under
                        // csIdCount, with the folder as parent and the subject as name.
                        if (!GetInfoByObjId(item.ItemId.Id, ref eswman, ref ent)) {
                            lock (csIdCount) {
                                resIdEntry = AddObjectToIdTable(++idCount, obj.Id, obj.RootId, item.ItemId.Id, item.Subject);
                            }
                        } else {
                            resIdEntry = ent.ID;
                        }
                        ItemInfo tmpii = new ItemInfo();
                        tmpii.Description.Type = 3;
                        tmpii.Description.obj_id = resIdEntry;
                        tmpii.Description.Parent = obj;
                        tmpii.Description.RootId = obj.RootId;
                        // Alias and column fields are derived from the item class, as in
                        // GetAliasByType and FillDataItemInfo.
                        tmpii.Description.Alias = GetAliasByType(item.ItemClass);
                        tmpii.Data = FillDataItemInfo(item, eswman);
                        // An empty or null subject is shown as "No subject".
                        tmpii.Name = String.IsNullOrEmpty(item.Subject) ? "No subject" : item.Subject;

                        // With an OnGetItem subscriber, every item goes only to the handler and
                        // the returned list stays empty. Without one, all items from all pages are
                        // collected and returned.
                        if (OnGetItem != null) {
                            OnGetItem(tmpii);
                        }
                        else {
                            itemList.Add(tmpii);
                        }
                    }
                    sum += itemTypeList.Count;
                }
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        public int GetItemsCnt(ObjId obj) {
            try
            {
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                if (!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                    return 0;
                // A stored -1 means the server did not report a count, so Way #2 runs a separate
                // server query through GetItemsCntHard. Otherwise the cached count is returned;
                // local creates and deletes adjust that count.
                if (ent.itemCnt < 0) { //Way #2
                    return GetItemsCntHard(obj);
                } else { //Way #1
                    return ent.itemCnt;
                }
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }
        /// <summary>
        /// Get information from item
        /// </summary>
        /// <param name="obj">(IN) Item ObjId</param>
        public DataInfo GetDataItem(ObjId obj)
        {
            try
            {
                ESMailboxManager eswman = null;
                string idFolderStr = null;
                EntityInfo ent = new EntityInfo();
                List<AttachmentType> atList = null;
                if(!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                    return null;
                idFolderStr = ent.ID.EWSid;

                // The item is fetched from the server on each call, and a null result gives null
                // rather than an empty DataInfo.
                ItemType item = eswman.GetItem(idFolderStr);
                if (item == null)
                {
                    return null;
                }

                // TypeView starts at ViewMode.None, and each view added below ORs in its own
                // ViewMode. The final value therefore combines the types of all views present in
                // Views.
                DataInfo data = new DataInfo();
                data.Description.TypeView = (int)ViewMode.None;
                data.Description.obj_id = ent.ID;
                data.Description.Parent = ent.ID.Parent;
                data.Description.RootId = ent.ID.RootId;
                data.Description.Alias = GetAliasByType(item.ItemClass);
                data.Description.DataState = DataState.Normal;

                // Attachments are looked up before the checks below because the same list is also
                // used to rewrite image links in the body.
                atList = eswman.FindAttachments(item);
                // The attachments view appears only when the item reports attachments and carries
                // an attachment array. It is still added, with no files, if FindAttachments
                // returned null.
                if ((item.HasAttachments) && (item.Attachments != null))
                {
                    Data dataAttach = new Data();
                    dataAttach.Type = ViewMode.Attachments;
                    data.Description.TypeView = data.Description.TypeView | (int)ViewMode.Attachments;
                    dataAttach.Caption = "@@AttachmentsPreviewMsg@@";
                    if (atList != null)
                    {
                        foreach (AttachmentType at in atList)
                        {
                            FileInfo finf = new FileInfo();
                            // AType is 1 for an attached item and 0 for a file attachment.
                            finf.AType = Convert.ToByte(at is ItemAttachmentType); //not a file
                            finf.Icon = IconID.FileAttachment2;
                            finf.Name = at.Name;
                            // Each attachment's content is fetched from the server here, one
                            // request per attachment.
                            finf.Body = eswman.GetAttachmentContent(at);
                            dataAttach.Files.Add(finf);
                        }
                    }
                    data.Views.Add(dataAttach);
                }
                if (item.Body != null)
                {
                    Data dataBody = new Data();
                    dataBody.Type = GetViewModeByBodyType(item.Body.BodyType1);
                    // Every body type other than PlainText, including the None fallback, gets the
                    // HTML caption.
                    dataBody.Caption = (dataBody.Type == ViewMode.PlainText) ? "@@PlainTextPreviewMsg@@" : "@@HtmlBodyPreviewMsg@@";
                    if (item.Body.Value != null)
                    {
                        // The body text has its image references rewritten against the attachment
                        // list by ESWUtils.ReplaceImgLinks. A body whose Value is null adds no
                        // body view and no TypeView bit.
                        dataBody.StringValue = ESWUtils.ReplaceImgLinks(item.Body.Value, atList);
                        data.Description.TypeView = data.Description.TypeView | (int)dataBody.Type;
                        data.Views.Add(dataBody);
                    }

                    // When the extended property with ID 4105 is present, its base64 text is
                    // decoded, passed through LZFu.decode and re-encoded as base64 for an Rtf
                    // view. This check sits inside the Body test, so an item without a Body
                    // element never gets this view.
                    ExtendedPropertyType prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 4105);
                    if (prop != null)
                    {
                        byte[] decodeVal = Convert.FromBase64String((string)prop.Item);

                        Data dataRtf = new Data();
                        dataRtf.StringValue = Convert.ToBase64String(LZFu.decode(decodeVal));
                        dataRtf.Type = ViewMode.Rtf;
                        dataRtf.Caption = "@@RtfBodyPreviewMsg@@";

                        data.Description.TypeView = data.Description.TypeView | (int)dataRtf.Type;
                        data.Views.Add(dataRtf);
                    }
                }

                // The properties table is always added, last, with a property column, a value
                // column and the rows built by GetAllProperties.
                Data dataProp = new Data();
                dataProp.Type = ViewMode.Table;
                dataProp.Caption = "@@PropertiesPreviewMsg@@";

                Table tbl = dataProp.Table;
                tbl.Columns.Add("@@PropertyPreviewMsg@@");
                tbl.Columns.Add("@@ValuePreviewMsg@@");
                tbl.Data = GetAllProperties(item);

                data.Description.TypeView = data.Description.TypeView | (int)dataProp.Type;
                data.Views.Add(dataProp);
                return data;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        public DataInfo GetDataNode(ObjId obj)
        {
            try
            {
                string str = "";
                DataInfo data = new DataInfo();
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                Data dataStr = new Data();
                if (!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                {
                    return null;
                }
                // Id equal to RootId means the mailbox root; any other object is treated as a
                // folder.
                if (obj.RootId != obj.Id)
                {
                    //folder
                    int cnt = ent.folderCnt;
                    // The message is chosen by the cached subfolder count: 0, 1, or more with the
                    // number filled in. For example, 5 gives the SelectFoldersMsg token followed
                    // by |5|. The @@ and | markers are passed through to the caller as text.
                    if (cnt == 0)
                    {
                        str = String.Format("@@H3Tag|{0}|@@NoItemsMsg@@", ent.name);
                    }
                    else if (cnt == 1)
                    {
                        str = String.Format("@@H3Tag|{0}|@@SelectFolderMsg|1|@@", ent.name);
                    }
                    else
                    {
                        str = String.Format("@@H3Tag|{0}|@@SelectFoldersMsg|{1}|@@", ent.name, cnt); ;
                    }
                    dataStr.StringValue = str;
                    dataStr.Caption = "Fo&lder info";
                }
                else
                {
                    //mailbox
                    dataStr.StringValue = String.Format("Server version: {0}<br/>Host: {1}<br/>", eswman.ServerVersion, eswman.Domain);
                    // The mailbox info shows the SMTP address when the manager has one, and the
                    // login user name otherwise.
                    if (String.IsNullOrEmpty(eswman.Smtp)) {
                        dataStr.StringValue += String.Format("Username: {0}", eswman.Username);
                    } else {
                        dataStr.StringValue += String.Format("Smtp address: {0}", eswman.Smtp);
                    }
                    dataStr.Caption = "&Mailbox info";
                }
                // Both branches produce a single Html view.
                dataStr.Type = ViewMode.Html;
                data.Views.Add(dataStr);
                return data;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        /// <summary>
        /// Check if GUID refers to original mailbox or to other
        /// object with the same MailboxGUID
        /// </summary>
        /// <param name="id">(IN) Mailbox object ID</param>
        /// <param name="inXML">(IN) XML of item</param>
        /// <returns>(OUT) TRUE(belong to original mailbox) FALSE - not(new user or another object)</returns>
        public bool IsOriginal(ObjId id, string inXML)
        {
            ESMailboxManager eswman = null;
            EntityInfo entInfo = new EntityInfo();
            ItemInfo item = new ItemInfo();

            // An unknown id returns false instead of throwing. Exceptions from the manager's check
            // are not caught or wrapped here, unlike in the other public methods.
            if (!GetInfoByObjId(id.EWSid, ref eswman, ref entInfo)) {
                 return false;
            }
            return eswman.IsOriginal(inXML);
        }

        /// <summary>
        /// Create item from XML in to folder
        /// </summary>
        /// <param name="objFolder">(IN) Folder objID</param>
        /// <param name="inXml">(IN) message XML</param>
        /// <returns>(OUT) null if failed</returns>
        public ItemInfo CreateItemInFolder(ObjId objFolder, string inXml, bool bCheckSID = false, bool bExportToOriginal = false)
        {
            try
            {
                // The mailbox root cannot receive items unless bExportToOriginal is set, because
                // in that mode the target folder comes from the XML rather than from objFolder.
                if((objFolder.Id == objFolder.RootId) && !bExportToOriginal)
                {
                    throw new EswExportToMailboxRootException("Can not create item in root folder");
                }
                ObjId idEntry = null;
                ItemType rtnType = null;
                ESMailboxManager eswman = null;
                string objFolderId = null;
                EntityInfo ent = new EntityInfo();
                ItemInfo itemInfo = new ItemInfo();
                if (!GetInfoByObjId(objFolder.EWSid, ref eswman, ref ent))
                    return null;
                // In export mode, CreateItemPath builds the folder path named in the XML and
                // returns its id, and CreateNewItem gets false as its last argument. Otherwise the
                // cached EWS id of objFolder is used and that argument is true.
                objFolderId = bExportToOriginal? eswman.CreateItemPath(inXml) : ent.ID.EWSid; //if export to original => create folder path. Else - use folder provided
                rtnType = eswman.CreateNewItem(inXml, objFolderId, bCheckSID, !bExportToOriginal); //if export to original => ignore SID
                // A null result from the manager gives null without touching any cached count.
                if (rtnType == null)
                    return null;
                //Hide service objects (folder items)
                if (bExportToOriginal) {
                    // In export mode an empty ItemInfo is returned and nothing is added to idTable
                    // or counted, so the new item has no ObjId in this wrapper.
                    return itemInfo;
                }

                // The parent's cached item count is raised and the new item registered, under both
                // locks in the usual order.
                lock (csIdTableLock)
                {
                    ent.itemCnt++;
                    UpdateEntityInfo(ent);
                    lock (csIdCount)
                    {
                        idEntry = AddObjectToIdTable(++idCount, objFolder.Id, objFolder.RootId, rtnType.ItemId.Id, rtnType.Subject);
                    }
                }

                //== fill ItemInfo
                itemInfo.Description.Type = 3; //Item
                itemInfo.Description.obj_id = idEntry;
                itemInfo.Description.Parent = objFolder;
                itemInfo.Description.RootId = objFolder.RootId;
                itemInfo.Description.Alias = GetAliasByType(rtnType.ItemClass);
                itemInfo.Data = FillDataItemInfo(rtnType, eswman);
                // As in GetItems, an empty subject is shown as "No subject".
                itemInfo.Name = String.IsNullOrEmpty(rtnType.Subject) ? "No subject" : rtnType.Subject;
                return itemInfo;
            }
            catch (EswException Eswe)
            {
                /*Log first 100KB of input XML*/var logbufsize = 102400;
                Logger.WriteError(Eswe);
                // Only the first 102400 characters of the input XML are logged, or the whole
                // string when it is shorter.
                Logger.WriteLine("Input XML: " + (inXml.Length > logbufsize ? inXml.Substring(0, logbufsize) : inXml.Substring(0, inXml.Length)));
                throw;
            }
            catch (Exception exc)
            {
                /*Log first 100KB of input XML*/var logbufsize = 102400;
                Logger.WriteError(exc);
                Logger.WriteLine("Input XML: " + (inXml.Length > logbufsize ? inXml.Substring(0, logbufsize) : inXml.Substring(0, inXml.Length)));
                throw new EswException(exc.Message, exc);
            }
        }
        /// <summary>
        /// Create folder path
        /// </summary>
        /// <param name="objMailbox">(IN) Root folder</param>
        /// <param name="inXML">(IN) XML with EXPORTPATH containing folder path</param>
        public void CreateFolderOriginal(ObjId objMailbox, string inXML)
        {
            try
            {
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                ItemInfo itemInfo = new ItemInfo();
                // Unlike most methods here, an unknown id throws instead of returning an empty
                // result.
                if (!GetInfoByObjId(objMailbox.EWSid, ref eswman, ref ent))
                    throw new EswException("CreateFolderOriginal(): can`t find mailbox by objID");

                // Only the folder path from the XML is created; no item is stored and no cached
                // count changes.
                eswman.CreateItemPath(inXML);
            }
            catch (EswException ex)
            {
                Logger.WriteLine(ex.Message);
                throw;
            }
            catch (Exception ex)
            {
                Logger.WriteLine(ex.Message);
                throw new EswException(ex.Message, ex);
            }
        }

        /// <summary>
        /// Create new folder in folder
        /// </summary>
        /// <param name="objFolder">(IN) Parent object ID</param>
        /// <param name="folderName">(IN) Folder name</param>
        public NodeInfo CreateFolder(ObjId objFolder, string folderName, IconID iconID = IconID.BaseClosed)
        {
            // A null or empty name returns null before any lookup or server call.
            if (String.IsNullOrEmpty(folderName)) {
                return null;
            }
            try
            {
                ESMailboxManager eswman = null;
                ObjId idEntry = new ObjId();
                // csIdTableLock is held across the server call that creates the folder, so other
                // table updates wait until that call finishes.
                lock (csIdTableLock)
                {
                    EntityInfo ent = new EntityInfo();
                    if (!GetInfoByObjId(objFolder.EWSid, ref eswman, ref ent)) {
                        return null;
                    }

                    // The requested icon picks the EWS folder class: CalendarClosed becomes
                    // IPF.Appointment, and any unmapped icon becomes IPF.Note.
                    var strType = GetFolderTypeByID(iconID);
                    // folderName is passed by ref and may be changed by the manager. The name
                    // registered and the node returned below both use the value it comes back
                    // with.
                    string newFolderId = eswman.CreateFolder(ent.ID.EWSid, ref folderName, strType);
                    if (String.IsNullOrEmpty(newFolderId))
                        return null;

                    // Raising the parent's cached folder count here keeps GetSubCnt and
                    // GetDataNode in step without listing the parent again.
                    ent.folderCnt++;
                    UpdateEntityInfo(ent);
                    lock (csIdCount)
                    {
                        // The new folder's mailbox number is taken from the parent entity's root.
                        idEntry = AddObjectToIdTable(++idCount, objFolder.Id, ent.ID.RootId, newFolderId, folderName);
                    }
                }
                NodeInfo res = new NodeInfo();
                res.Description.DataState = DataState.Normal;
                res.Description.obj_id = idEntry;
                res.Description.Parent = objFolder;
                res.Description.RootId = idEntry.RootId;
                res.Description.Alias = "Folder";
                res.CountType = SubView.Folders;
                res.ListMode = ListMode.ModeTree;
                // The icon shown is the one requested, not one derived from the folder class the
                // server stored.
                res.IconId = (int)iconID;
                res.Type = 2;
                res.Name = folderName;
                res.Description.base_id.Id = idEntry.RootId; //mainfolder
                return res;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        public bool DeleteItem(ObjId objItem)
        {
            try
            {
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                if (!GetInfoByObjId(objItem.EWSid, ref eswman, ref ent))
                    return false;
                // The server delete runs first. Then the parent found through objItem.Parent,
                // which must be an ObjId for the cast, has its cached item count lowered. If the
                // parent is not in idTable, false is returned even though the server delete has
                // already happened.
                if (!eswman.DeleteItem(ent.ID.EWSid))
                    return false;

                if (!GetInfoByObjId(((ObjId)objItem.Parent).EWSid, ref eswman, ref ent))
                    return false;
                lock(csIdTableLock)
                {
                    ent.itemCnt--;
                    UpdateEntityInfo(ent);
                }
                return true;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        public bool DeleteFolder(ObjId objFolder)
        {
            try
            {
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                if (!GetInfoByObjId(objFolder.EWSid, ref eswman, ref ent))
                    return false;
                // Same sequence as DeleteItem, except that the parent's cached folder count is
                // lowered.
                if (!eswman.DeleteFolder(ent.ID.EWSid))
                    return false;

                if (!GetInfoByObjId(((ObjId)objFolder.Parent).EWSid, ref eswman, ref ent))
                    return false;
                lock (csIdTableLock)
                {
                    ent.folderCnt--;
                    UpdateEntityInfo(ent);
                }
                return true;
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        public bool RenameFolder(ObjId objFolder, string newName)
        {
            try
            {
                ESMailboxManager eswman = null;
                EntityInfo ent = new EntityInfo();
                // An unknown id returns false; otherwise the result is the manager's rename
                // result.
                if(!GetInfoByObjId(objFolder.EWSid, ref eswman, ref ent))
                    return false;
                return eswman.RenameFolder(ent.ID.EWSid, newName);
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }

        public string CreateItemXml(ObjId objItem)
        {
            try
            {
                ESMailboxManager eswman = null;
                string itemIdStr = null;
                EntityInfo ent = new EntityInfo();
                // An unknown id gives null; otherwise the manager's XML for the item is returned.
                if(!GetInfoByObjId(objItem.EWSid, ref eswman, ref ent))
                    return null;
                itemIdStr = ent.ID.EWSid;
                return eswman.CreateItemXml(itemIdStr);
            }
            catch (EswException Eswe)
            {
                Logger.WriteError(Eswe);
                throw;
            }
            catch (Exception exc)
            {
                Logger.WriteError(exc);
                throw new EswException(exc.Message, exc);
            }
        }
        /***private methods***/
        private ulong idCount { get; set; }
        /// <summary>
        /// False unless SetShowSystemFolders(true) has been called.
        /// </summary>
        private bool bShowSystemFolders { get; set; }
        /// <summary>
        /// addObjectToTable update ID in ent if such entry already existed
        /// </summary>
        /// <returns>Current (overritten) ID entry</returns>
        private ObjId AddObjectToIdTable(EntityInfo ent)
        {
            // A new EWS id is stored as given. A known id keeps its existing ObjId, which is
            // copied into ent, and ent then replaces the stored entity. Registering the same
            // object again therefore never changes its number, and callers must use the ObjId
            // returned here.
            EntityInfo eInf;
            if (!idTable.TryGetValue(ent.ID.EWSid, out eInf)) {
                idTable.Add(ent.ID.EWSid, ent);
            } else {
                ent.ID = eInf.ID;
                UpdateEntityInfo(ent);
            }
            return ent.ID;
        }
        /// <summary>
        /// Overload that builds the EntityInfo from its parts; both counts default to 0 when not
        /// given.
        /// </summary>
        private ObjId AddObjectToIdTable(ulong idObj, ulong idParent, ulong idMailbox, string idEWS, string name, Int32 cntItem = 0, Int32 cntFolder = 0) {
            return AddObjectToIdTable(new EntityInfo(idObj, idParent, idMailbox, idEWS, name, cntItem, cntFolder));
        }
        /// <summary>
        /// Resolves an EWS id to its cached entity and owning manager, and returns true only when
        /// both are found. entInfo is assigned before the mailbox check, so a false result can
        /// still leave entInfo changed.
        /// </summary>
        private bool GetInfoByObjId(string idObj, ref ESMailboxManager outMailbox, ref EntityInfo entInfo) {
            try
            {
                if (idTable.ContainsKey(idObj)) {
                    entInfo = idTable[idObj];
                } else {
                    return false;
                }
                if (mapIdMailbox.ContainsKey(entInfo.ID.RootId)) {
                    outMailbox = mapIdMailbox[entInfo.ID.RootId];
                } else {
                    return false;
                }
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                return false;
            }
            return true;
        }
        private bool GetMailboxByGuid(string guid, ref ESMailboxManager outMailbox)
        {
            try
            {
                // Two-step lookup, from GUID to mailbox number to manager; a missing key at either
                // step gives false.
                ulong mID = mapGuidMailboxId[guid];
                outMailbox = mapIdMailbox[mID];
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                return false;
            }
            return true;
        }
        private bool UpdateEntityInfo(EntityInfo entInfo) {
            try
            {
                // The indexer adds the entry or replaces it under the entity's EWS id.
                idTable[entInfo.ID.EWSid] = entInfo;
            }
            catch (System.Collections.Generic.KeyNotFoundException)
            {
                return false;
            }
            return true;
        }
        private IconID GetIconByType(BaseFolderType folder)
        {
            // These checks compare exact runtime types, so a subclass of these folder types falls
            // through to NullIcon.
            if (folder.GetType() == typeof(FolderType))
                return IconID.BaseClosed; //simple folder view
            else if (folder.GetType() == typeof(CalendarFolderType))
                return IconID.CalendarClosed; // Calendar view
            else if (folder.GetType() == typeof(TasksFolderType))
                return IconID.TaskNewUnreadNotComplete; // Task View
            else if (folder.GetType() == typeof(ContactsFolderType))
                return IconID.ContactClosed; // Contact view
            else
                return IconID.NullIcon;
        }
        private IconID GetIconByType(ItemType item)
        {
            // Exact runtime type match again, so a subclass of these item types gets NullIcon.
            if (item.GetType() == typeof(CalendarItemType))
                return IconID.CalendarClosed; // Calendar mark
            else if (item.GetType() == typeof(MessageType))
                return IconID.Reminder; // Mail mark
            else if (item.GetType() == typeof(ContactItemType))
                return IconID.ContactClosed; //contact mark
            else if (item.GetType() == typeof(TaskType))
                return IconID.TaskNewUnreadNotComplete; //task mark
            else
                return IconID.NullIcon;
        }
        private IconID GetIconByType(string type)
        {
            if (String.IsNullOrEmpty(type))
                return IconID.NullIcon;
            // The bare class IPF, as set on the public folders root in GetSubLayer, gets the plain
            // folder icon.
            if (type == "IPF")
                return IconID.FolderClosed; //folder

            // The start skips the four characters of the prefix and its dot, counted from IPM when
            // present and otherwise from IPF. The name runs to the next dot or the end. For
            // IPM.Schedule.Meeting.Request the start is 4 and the next dot is at 12, so the name
            // is Schedule; for IPF.Appointment the name is Appointment. When neither prefix
            // appears, the start is -1 + 4 = 3.
            int s_IPM = (type.IndexOf("IPM") < 0) ? (type.IndexOf("IPF") + 4) : (type.IndexOf("IPM") + 4); //start
            int e_sub = (type.IndexOf('.', s_IPM) < 0) ? type.Length : type.IndexOf('.', s_IPM); //end
            int len = (e_sub - s_IPM); //len
            string profType = type.Substring(s_IPM, len);
            // Note means a mail item under IPM but a plain folder under IPF: IPM.Note gives
            // Reminder, and IPF.Note gives BaseClosed.
            if (profType == "Note")
                if (type.IndexOf("IPM") < 0)
                    return IconID.BaseClosed; //folder note icon
                else
                    return IconID.Reminder; //mail mark
            else if (profType == "Appointment" || profType.Contains("Schedule"))
                return IconID.CalendarClosed; // Calendar mark
            else if (profType == "Contact")
                return IconID.ContactClosed; //contact mark
            else if (profType == "StickyNote")
                return IconID.StickyClosed;  //stycky note mark
            else if (profType == "Task")
                return IconID.TaskNewUnreadNotComplete; //task mark
            else if (profType == "Journal" || profType == "Activity")
                return IconID.JournalClosed; // Journal mark
            else
                return IconID.NullIcon; //no icon
        }
        private List<Field> FillDataItemInfo(ItemType item, ESMailboxManager mailbox)
        {
            // Builds six columns in this order: class icon, attachment marker, subject, sender,
            // display recipients and creation time. Each gets a name token, show flags and, where
            // shown, a field type.
            List<Field> fields = new List<Field>(FLDCNT);

            Field fld1 = new Field();
            fld1.Name = "@@Column1Msg@@";
            fld1.Icon = (int)GetIconByType(item.ItemClass);
            fld1.Type = (int)FieldType.INPUT_MASK_BINARY;
            fld1.ColumnMask.Add((int)FieldShowFlags.FFLAG_ORDER);
            fields.Add(fld1);

            Field fld6 = new Field();
            fld6.Name = "@@Column6Msg@@";
            fld6.ColumnMask.Add((int)FieldShowFlags.FFLAG_ORDER);
            // The attachment column gets a binary type and icon 1 only when the item has
            // attachments; otherwise those members keep their defaults.
            if (item.HasAttachments)
            {
                fld6.Type = (int)FieldType.INPUT_MASK_BINARY;
                fld6.Icon = 1;
            }
            fields.Add(fld6);

            Field fld2 = new Field();
            fld2.Name = "@@Column2Msg@@";
            fld2.Text = item.Subject;
            fld2.ColumnMask.Add((int)FieldShowFlags.FFLAG_PREVIEW);
            fld2.Type = (int)FieldType.INPUT_MASK_BROWSER;
            fields.Add(fld2);

            Field fld4 = new Field();
            fld4.Name = "@@Column4Msg@@";
            // For messages, the sender's display name is used when From is set. Other item types
            // take the string in extended property 3098 when present, and otherwise the text is
            // left unset.
            if (item is MessageType)
            {
                if((item as MessageType).From != null)
                    fld4.Text = (item as MessageType).From.Item.Name;
            }
            else
            {
                ExtendedPropertyType prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 3098);
                if (prop != null)
                {
                    fld4.Text = (string)prop.Item;
                }
            }
            fld4.ColumnMask.Add((int)FieldShowFlags.FFLAG_PREVIEW);
            fld4.Type = (int)FieldType.INPUT_MASK_BROWSER;
            fields.Add(fld4);

            Field fld5 = new Field();
            fld5.Name = "@@Column5Msg@@";
            fld5.Text = item.DisplayTo;
            fld5.ColumnMask.Add((int)FieldShowFlags.FFLAG_PREVIEW);
            fld5.Type = (int)FieldType.INPUT_MASK_BROWSER;
            fields.Add(fld5);

            Field fld7 = new Field();
            fld7.Name = "@@Column7Msg@@";
            fld7.ColumnMask.Add((int)FieldShowFlags.FFLAG_CHG);
            fld7.ColumnMask.Add((int)FieldShowFlags.FFLAG_PREVIEW);
            // The creation time is formatted by DateTime.ToString, so its text follows the current
            // culture.
            fld7.Text = item.DateTimeCreated.ToString();
            fields.Add(fld7);

            return fields;
        }
        private int GetItemsCntHard(ObjId obj)
        {
            ESMailboxManager eswman = null;
            EntityInfo ent = new EntityInfo();
            if (!GetInfoByObjId(obj.EWSid, ref eswman, ref ent))
                return 0;
            // This is the slower path used by GetItemsCnt when no count was cached; an unknown id
            // counts as 0.
            return eswman.GetItemsCntHard(ent.ID.EWSid);
        }
        private string GetAliasByType(string type)
        {
            // Only exact class names match, except schedule classes, which match anywhere as a
            // substring. IPM.Schedule.Meeting.Request gives the appointment alias, while empty,
            // unknown and IPM.Note all give the message alias.
            if (String.IsNullOrEmpty(type))
                return "&Message";
            if (type == "IPM.Note")
                return "&Message";
            if (type == "IPM.Appointment" || type.Contains("IPM.Schedule"))
                return "Appo&intment";
            if (type == "IPM.Contact")
                return "Co&ntact";
            if (type == "IPM.StickyNote")
                return "Stic&ky note";
            if (type == "IPM.Task")
                return "&Task";
            return "&Message";
        }
        private ViewMode GetViewModeByBodyType(BodyTypeType bodyType)
        {
            // Unrecognized body types map to ViewMode.None.
            switch (bodyType)
            {
                case BodyTypeType.Text:
                    return ViewMode.PlainText;
                case BodyTypeType.HTML:
                    return ViewMode.Html;
                default:
                    return ViewMode.None;
            }
        }

        #region GET_ALL_ITEM_PROPERTIES
        private void AddRowToPropTable(ref List<List<string>> strTable, string propName, object value)
        {
            // Null values add no row. Value types such as bool or int are boxed and never null, so
            // those rows are always present.
            if (value == null)
            {
                return;
            }
            AddRowToPropTable(ref strTable, new string[] { propName, value.ToString() });
        }
        /// <summary>
        /// Copies the strings into a new row as given, nulls included; the table is changed in
        /// place.
        /// </summary>
        private void AddRowToPropTable(ref List<List<string>> strTable, string[] strVals)
        {
            List<string> strVal = new List<string>();
            foreach (string s in strVals)
            {
                strVal.Add(s);
            }
            strTable.Add(strVal);
        }
        private void GetCalendarProperties(ref List<List<string>> strTable, CalendarItemType item)
        {
            AddRowToPropTable(ref strTable, "Start", item.Start);
            AddRowToPropTable(ref strTable, "End", item.End);
            AddRowToPropTable(ref strTable, "Duration", item.Duration);
            AddRowToPropTable(ref strTable, "ConferenceType", item.ConferenceType);
            AddRowToPropTable(ref strTable, "IsRecurring", item.IsRecurring);
            AddRowToPropTable(ref strTable, "IsAllDayEvent", item.IsAllDayEvent);
            // Optional EWS values are guarded by their Specified flag, so unset values are left
            // out of the table.
            if (item.ReminderDueBySpecified)
            {
                AddRowToPropTable(ref strTable, "RemindDueBy", item.ReminderDueBy);
            }
            AddRowToPropTable(ref strTable, "RemindMinutesBefore", item.ReminderMinutesBeforeStart);
            AddRowToPropTable(ref strTable, "TimeZone", item.TimeZone);
            AddRowToPropTable(ref strTable, "Location", item.Location);
            AddRowToPropTable(ref strTable, "BusyStatus", item.LegacyFreeBusyStatus.ToString());
            // Attendee addresses are joined with "; " and keep a trailing separator, so two
            // attendees a and b give "a; b; ".
            if (item.RequiredAttendees != null)
            {
                String attendees = "";
                foreach (AttendeeType at in item.RequiredAttendees)
                {
                    attendees += at.Mailbox.EmailAddress + "; ";
                }
                AddRowToPropTable(ref strTable, new string[] { "RequiredAttendees", attendees });
            }
        }
        private void GetContactProperties(ref List<List<string>> strTable, ContactItemType item)
        {
            AddRowToPropTable(ref strTable, "Surname", item.Surname);
            AddRowToPropTable(ref strTable, "Middlename", item.MiddleName);
            AddRowToPropTable(ref strTable, "GivenName", item.GivenName);
            AddRowToPropTable(ref strTable, "DisplayName", item.DisplayName);
            if (item.BirthdaySpecified)
            {
                AddRowToPropTable(ref strTable, "Birthday", item.Birthday);
            }
            AddRowToPropTable(ref strTable, "CompanyName", item.CompanyName);
            AddRowToPropTable(ref strTable, "Department", item.Department);
            AddRowToPropTable(ref strTable, "Generation", item.Generation);
            AddRowToPropTable(ref strTable, "Initials", item.Initials);
            AddRowToPropTable(ref strTable, "JobTitle", item.JobTitle);
            AddRowToPropTable(ref strTable, "Manager", item.Manager);
            AddRowToPropTable(ref strTable, "MiddleName", item.MiddleName);
            AddRowToPropTable(ref strTable, "Mileage", item.Mileage);
            AddRowToPropTable(ref strTable, "Nickname", item.Nickname);
            AddRowToPropTable(ref strTable, "OfficeLocation", item.OfficeLocation);
            if (item.WeddingAnniversarySpecified)
            {
                AddRowToPropTable(ref strTable, "WeddingAnniversary", item.WeddingAnniversary);
            }
            // Email addresses are joined the same way as attendees, each followed by "; ".
            if (item.EmailAddresses != null)
            {
                String emailList = "";
                foreach (EmailAddressDictionaryEntryType email in item.EmailAddresses)
                {
                    emailList += email.Value + "; ";
                }
                AddRowToPropTable(ref strTable, new string[] { "Emails", emailList });
            }
        }
        private void GetItemProperties(ref List<List<string>> strTable, ItemType item)
        {
            ExtendedPropertyType prop;
            // For messages, the sender's display name is added when From is set, and the
            // conversation topic is always added, even when null, because the string array
            // overload is used.
            if (item is MessageType)
            {
                if ((item as MessageType).From != null)
                {
                    AddRowToPropTable(ref strTable, new string[] { "From", (item as MessageType).From.Item.Name });
                }
                AddRowToPropTable(ref strTable, new string[] { "ConversationTopic", (item as MessageType).ConversationTopic });
            }
            /*For task and calendar items*/
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8700);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "EntryType", prop.Item);
            }
            /*For journal items*/
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8706);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "JournalStartTime", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8708);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "JournalEndTime", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8707);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "JournalDuration", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8539);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "JournalCompany", prop.Item);
            }
            /*For note items*/
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8b00);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "NoteColor", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8b02);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "NoteHeight", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8b03);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "NoteWidth", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8b04);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "NoteLeft", prop.Item);
            }
            prop = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8b05);
            if (prop != null)
            {
                AddRowToPropTable(ref strTable, "NoteTop", prop.Item);
            }
        }
        private void GetTaskProperties(ref List<List<string>> strTable, TaskType item)
        {
            AddRowToPropTable(ref strTable, "Status", item.Status);
            AddRowToPropTable(ref strTable, "Complete", item.IsComplete);
            AddRowToPropTable(ref strTable, "ReminderMinutesBeforeStart", item.ReminderMinutesBeforeStart);
            if (item.DueDateSpecified)
            {
                AddRowToPropTable(ref strTable, "DueDate", item.DueDate);
            }
            AddRowToPropTable(ref strTable, "ReminderIsSet", item.ReminderIsSet);
            if (item.StartDateSpecified)
            {
                AddRowToPropTable(ref strTable, "StartDate", item.StartDate);
            }
            // The completion date is shown only when the task is complete.
            if (item.IsComplete)
            {
                AddRowToPropTable(ref strTable, "CompleteDate", item.CompleteDate);
            }
            AddRowToPropTable(ref strTable, "Owner", item.Owner);
            AddRowToPropTable(ref strTable, "TotalWork", item.TotalWork);
            AddRowToPropTable(ref strTable, "PercentComplete", item.PercentComplete);
            AddRowToPropTable(ref strTable, "IsRecurring", item.IsRecurring);
            AddRowToPropTable(ref strTable, "IsTeamTask", item.IsTeamTask);
            AddRowToPropTable(ref strTable, "Mileage", item.Mileage);
            if (item.AssignedTimeSpecified)
            {
                AddRowToPropTable(ref strTable, "AssignedTime", item.AssignedTime);
            }
            // Companies and contacts are joined with "; " and keep a trailing separator, like the
            // attendee list.
            if (item.Companies != null)
            {
                String companiesList = "";
                foreach (String cmp in item.Companies)
                {
                    companiesList += cmp + "; ";
                }
                AddRowToPropTable(ref strTable, new string[] { "Companies", companiesList });
            }
            if (item.Contacts != null)
            {
                String contactsList = "";
                foreach (String cnt in item.Contacts)
                {
                    contactsList += cnt + "; ";
                }
                AddRowToPropTable(ref strTable, new string[] { "Contacts", contactsList });
            }
        }
        private void GetSpecialProperties(ref List<List<string>> strTable, ItemType item)
        {
            // The branches are tried in order and only one runs. Every argument is an ItemType, so
            // the last branch takes every item not matched earlier; calendar, contact and task
            // items never get the GetItemProperties rows.
            if (item is CalendarItemType)
            {
                GetCalendarProperties(ref strTable, item as CalendarItemType);
            }
            else if (item is ContactItemType)
            {
                GetContactProperties(ref strTable, item as ContactItemType);
            }
            else if (item is TaskType)
            {
                GetTaskProperties(ref strTable, item as TaskType);
            }
            else if ((item is MessageType) || (item is ItemType))
            {
                GetItemProperties(ref strTable, item);
            }
        }
        private List<List<string>> GetAllProperties(ItemType item)
        {
            List<List<string>> strTable = new List<List<string>>();
            // Type-specific rows come first, then the common rows, then the flags, entry type,
            // icon index, body and attachment count rows.
            GetSpecialProperties(ref strTable, item);
            AddRowToPropTable(ref strTable, "Subject", item.Subject);
            AddRowToPropTable(ref strTable, "ClientSubmitTime", item.DateTimeSent);
            AddRowToPropTable(ref strTable, "ClientReceiveTime", item.DateTimeReceived);
            AddRowToPropTable(ref strTable, "Cc", item.DisplayCc);
            AddRowToPropTable(ref strTable, "To", item.DisplayTo);
            AddRowToPropTable(ref strTable, "Created", item.DateTimeCreated);
            AddRowToPropTable(ref strTable, "Type", item.ItemClass);
            AddRowToPropTable(ref strTable, "Importance", item.Importance.ToString());
            AddRowToPropTable(ref strTable, "Sensitivity", item.Sensitivity.ToString());

            /*Additional extended properties*/
            var flags = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0xe07);
            if (flags != null)
            {
                // Bit 8 of this property decides IsDraft: 9 gives 9 & 8 = 8 and True, while 1
                // gives 0 and False.
                int flagsVal = Convert.ToInt32(flags.Item);
                AddRowToPropTable(ref strTable, new string[] { "IsDraft", Convert.ToBoolean(flagsVal & 8).ToString() });
            }

            /*Item type*/
            var typeProp = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x8700);
            if (typeProp != null)
            {
                // The value is cast to string here, while GetItemProperties adds the same ID
                // through ToString.
                AddRowToPropTable(ref strTable, new string[] { "EntryType", (string)typeProp.Item });
            }

            /*Item icon type*/
            var iconTypeProp = ESWUtils.GetExtendedPropertyByID(item.ExtendedProperty, 0x1080);
            if(iconTypeProp != null)
            {
                AddRowToPropTable(ref strTable, new string[] { "IconIndex", iconTypeProp.Item.ToString() });
            }
            /*Body*/
            if (item.Body != null)
            {
                // The body row uses the body type name as its label and the raw body text as its
                // value.
                AddRowToPropTable(ref strTable, new string[] { item.Body.BodyType1.ToString(), item.Body.Value });
            }
            /*Attachments*/
            if (item.Attachments != null)
            {
                // Only the number of attachments is listed, not their names.
                AddRowToPropTable(ref strTable, new string[] { "Attachments", item.Attachments.Length.ToString() });
            }
            return strTable;
        }
        #endregion //GET_ALL_ITEM_PROPERTIES

        #region DICTIONARIES
        private string GetFolderTypeByID(IconID iconID)
        {
            // Builds IPF.<kind> from the icon: BaseClosed, Reminder and any unlisted icon give
            // IPF.Note, and GetIconByType maps IPF.Note back to BaseClosed.
            string resStr = "IPF.";
            switch (iconID)
            {
                case IconID.BaseClosed:
                case IconID.Reminder:
                    resStr += "Note";
                break;
                case IconID.CalendarClosed:
                    resStr += "Appointment";
                break;
                case IconID.ContactClosed:
                    resStr += "Contact";
                break;
                case IconID.StickyClosed:
                    resStr += "StickyNote";
                break;
                case IconID.TaskNewUnreadNotComplete:
                    resStr += "Task";
                break;
                case IconID.JournalClosed:
                    resStr += "Journal";
                break;
                default: //MAIL DEFAULT
                    resStr += "Note";
                break;
            }
            return resStr;
        }
        #endregion //DICTIONARIES
    }
}
