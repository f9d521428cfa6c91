/*
 * Serves the file-level and Exchange item-level restore endpoints under api/FileLevelRestore,
 * passing each browse, open, extract or sort request to the agent service and turning its
 * ServiceReturn into a MapSuccess or MapFail result. The session provider carries state between
 * requests. ListVirtualDisks stores the host id and backup location. OpenVirtualDisk records the
 * locked disk id and a fresh file pager. Partition, directory and file listings then run against
 * that disk, and GetFileListRaw and SortFileList share the pager's cached list. Exchange calls
 * need the token saved by InitializeExchangeStream, and most of them refuse to run while
 * ExchangeDisposing is set. Almost every action traces an exception and returns a fixed ALTERR
 * code instead of letting it escape.
 */
namespace Lannoto.Services.Agent.Worker.Controllers
{
    using Lannoto.Common.Tracing;
    using Lannoto.Contracts.Data.Exceptions;
    using Lannoto.Contracts.Data.Messages;
    using Lannoto.Contracts.Data.DriveManagement.Rest;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Services.Agent.Interface;
    using Lannoto.Contracts.Dto;
    using Lannoto.Services.Agent.Worker.Attributes;
    using Helpers;
    using System.Collections.Generic;
    using System;
    using Mappers;
    using Lannoto.Vmb.SharedContracts.Data.BackupData;
    using System.Linq;
    using System.Web.Http;
    using Newtonsoft.Json;
    using Newtonsoft.Json.Linq;
    using System.Text;
    using Lannoto.Vmb.SharedContracts.Data.Config;
    using System.IO;
    using Lannoto.Contracts.Mappers.BackupData;
    using Lannoto.Contracts.Interfaces;
    using Lannoto.Contracts.Interfaces.Config;

    /// <summary>
    /// Each Route below is relative to this prefix, so for example the "ListVirtualDisks" action is
    /// reached at api/FileLevelRestore/ListVirtualDisks.
    /// </summary>
    [RoutePrefix("api/FileLevelRestore")]
    public class LevelRestoreController : BaseController
    {
        /// <summary>
        /// Performs all of the real disk, partition, listing and Exchange work; every action here
        /// is a thin wrapper that checks the ServiceReturn it gives back.
        /// </summary>
        private readonly IAgentService agentService;
        private readonly IConfig config;
        /// <summary>
        /// Carries state across requests for this controller: the connected host id, backup
        /// location, locked disk id, file pager and the Exchange flags, token and sub-node cache.
        /// </summary>
        private readonly ISessionProvider sessionProvider;

        /// <summary>
        /// Stores the injected dependencies as given, without null checks; a null sessionProvider
        /// or agentService only shows up as an exception inside an action's try block.
        /// </summary>
        public LevelRestoreController(IAgentService agentService, IConfig config, ISessionProvider sessionProvider)
        {
            this.agentService = agentService;
            this.config = config;
            this.sessionProvider = sessionProvider;
        }

        /// <summary>
        /// Best-effort teardown: resets and disposes the Exchange session when one was initialized,
        /// then closes the locked virtual disk. Failures are only traced and any exception is
        /// swallowed, so callers never learn whether cleanup worked.
        /// </summary>
        private void DisposeFlrAndExchange()
        {
            try
            {
                ServiceReturn exResetReturn = null;
                ServiceReturn exDisposalReturn = null;
                ServiceReturn flrCloseReturn = null;

                bool resetSuccess = false;
                bool disposedSuccess = false;

                // The Exchange calls run only after InitializeExchangeStream has set this flag.
                // Otherwise both Exchange return objects stay null and the failure checks further
                // down are skipped.
                if (sessionProvider.ExchangeInitialized)
                {
                    exResetReturn = agentService.ExchangeItemLevelRestoreReset(string.Empty,
                        sessionProvider.FlrConnectedToHostId, out resetSuccess);

                    exDisposalReturn = agentService.ExchangeItemLevelRestoreDispose(string.Empty,
                        sessionProvider.FlrConnectedToHostId, out disposedSuccess);
                }

                // With no locked disk there is nothing to close, so the method returns here. This
                // early return also skips the Exchange failure tracing and the ExchangeSubNodes
                // reset below.
                if (string.IsNullOrEmpty(sessionProvider.LockedVirtualDiskId))
                {
                    return;
                }

                // ============================================================================================= //
                // only do the FLR close after exchange has started and closed.                                  //
                // theres NO WAY to check if exchange has closed unless this function runs when exchange is NULL. //
                // ============================================================================================= //
                bool closeSuccess;
                // Closes the disk whose id OpenVirtualDisk recorded. The session's
                // LockedVirtualDiskId itself is left unchanged by this method.
                flrCloseReturn = agentService.ItemLevelRestoreCloseVirtualDisk(string.Empty,
                    sessionProvider.FlrConnectedToHostId, sessionProvider.LockedVirtualDiskId, out closeSuccess);

                // A null return here means the Exchange branch above did not run. A non-null
                // failure is only traced, because nothing more can be done if the host has already
                // gone.
                if (exResetReturn != null)
                {
                    if (exResetReturn.ReturnResult != ServiceReturnResult.Success || !resetSuccess)
                    {
                        // even if the reset back end method is failing, if the HOST is gone..
                        // there's nothing that can be done in an attempt of resetting
                        Tracer.Info("The exchange process failed to reset.", this, "DisposeFlrAndExchange");
                    }
                }

                // Disposal is checked the same way as reset. Its service result and its out flag
                // must both show success, or the failure is traced.
                if (exDisposalReturn != null)
                {
                    if (exDisposalReturn.ReturnResult != ServiceReturnResult.Success || !disposedSuccess)
                    {
                        // even if the disposal back end method is failing, if the HOST is gone..
                        // there's nothing that can be done in an attempt of disposal
                        Tracer.Info("The exchange process failed to be disposed.", this, "DisposeFlrAndExchange");
                    }
                }

                // Clears the cached Exchange folder nodes so that later GetExchangeSubNode or
                // GetExchangeSubFolders lookups cannot resolve ids from the torn-down session.
                sessionProvider.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                // Guards against a close call that returned no ServiceReturn object before its
                // result is read.
                if (flrCloseReturn == null)
                {
                    return;
                }

                if (flrCloseReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Info("File Level Restore failed to unlock the disk.", this, "DisposeFlrAndExchange");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the agent calls ends the cleanup at that point and is only
                // traced. The steps after the throwing call do not run.
                Tracer.Info(string.Empty, ex, this, "DisposeFlrAndExchange");
            }
        }

        /// <summary>
        /// Lists the virtual disks in a backup version. A missing key in the merged body makes the
        /// JObject indexer return null, and the following ToObject or ToString call throws, which
        /// ends in the catch with code 220.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("ListVirtualDisks")]
        public IHttpActionResult ListVirtualDisks([FromBody]JObject merged)
        {
            try
            {
                ListVirtualDiskBrief virtualDiskBrief = merged["virtualDiskBrief"].ToObject<ListVirtualDiskBrief>();
                HostBrief hostBrief = merged["hostBrief"].ToObject<HostBrief>();
                BackupLocationBrief serialBackupLocationBrief = merged["backupLocationBrief"].ToObject<BackupLocationBrief>();
                string hostId = merged["hostId"].ToString();
                string clusterId = merged["clusterId"].ToString();
                string vmSystemId = merged["virtualMachineSystemId"].ToString();
                // Value<int> converts the JSON token, so a non-numeric versionFormat throws here
                // and is reported as code 220.
                int versionFormat = merged["versionFormat"].Value<int>();
                string customerId = merged["customerId"].Value<string>();

                List<VirtualDiskInfoBrief> virtualDiskInfoBriefs = new List<VirtualDiskInfoBrief>();
                List<VirtualDiskInfo> virtualDiskInfos = new List<VirtualDiskInfo>();

                // Casting an int to an enum performs no range check. An unknown number becomes an
                // undefined BackupVersionFormat that simply fails the latest-format test below.
                BackupVersionFormat format = (BackupVersionFormat)versionFormat;

                // The host id is stored before the back-end call and is kept even if that call
                // fails. A null hostBrief leaves the session host id null. Every later disk and
                // Exchange action uses this value.
                sessionProvider.FlrConnectedToHostId = hostBrief?.Id;

                ServiceReturn serviceReturn = null;
                // Only the latest backup format is handled. Any other format throws
                // BackupFormatNotSupportedException, which the catch below turns into code 220.
                if (BackupVersionFormatMapper.IsLatestBackupVersionFormat(format))
                {
                    serviceReturn = agentService.ItemLevelRestoreListVirtualDisksV7(string.Empty,
                        sessionProvider.FlrConnectedToHostId, BackupLocationMapper.MapBackupLocation(serialBackupLocationBrief),
                        virtualDiskBrief.SerializedBackupVersionExtraInfo, virtualDiskBrief.VirtualDiskPath, JsonConvert.DeserializeObject<DateTime>(virtualDiskBrief.UtcTimeStamp),
                        virtualDiskBrief.Password, virtualDiskBrief.Encrypted, out virtualDiskInfos, (HostType)virtualDiskBrief.HostType,
                        customerId, clusterId, vmSystemId);
                }
                else
                {
                    throw new BackupFormatNotSupportedException(format);
                }

                // On failure the generic code 219 is used unless one of four known back-end codes
                // in the return message maps to a more specific user-facing code.
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    string mess = "ALTERR_USERINTERFACESERVICE_219";


                    if (serviceReturn.ReturnMessage != null)
                    {
                        // SingleOrDefault throws if two items carry the same code. That exception
                        // lands in the outer catch, so the response becomes code 220 rather than a
                        // mapped code.
                        ErrorMessageItem openVdDiskInuse = serviceReturn.ReturnMessage.Items.SingleOrDefault(x =>
                                x.ErrorCode.Equals("ALTERR_FLRSESSIONMANAGER_009", StringComparison.OrdinalIgnoreCase));

                        ErrorMessageItem openVdiClusterSharedVolume = serviceReturn.ReturnMessage.Items.SingleOrDefault(x =>
                                x.ErrorCode.Equals("ALTERR_FLRSESSIONMANAGER_007", StringComparison.OrdinalIgnoreCase));

                        ErrorMessageItem openingIsoOnCluster = serviceReturn.ReturnMessage.Items.SingleOrDefault(x =>
                                x.ErrorCode.Equals("ALTERR_FLRSESSIONMANAGER_008", StringComparison.OrdinalIgnoreCase));

                        ErrorMessageItem openingVdOnRefs = serviceReturn.ReturnMessage.Items.SingleOrDefault(x =>
                                x.ErrorCode.Equals("ALTERR_FLRSESSIONMANAGER_006", StringComparison.OrdinalIgnoreCase));

                        // These checks are not else-if, so a later match overwrites an earlier
                        // one. The priority is 340, then 341, then 342, then 461. If both 009 and
                        // 007 are present, for example, the result is 340.
                        if (openVdDiskInuse != null)
                        {
                            mess = "ALTERR_USERINTERFACESERVICE_461";
                        }

                        if (openingVdOnRefs != null)
                        {
                            mess = "ALTERR_USERINTERFACESERVICE_342";
                        }

                        if (openingIsoOnCluster != null)
                        {
                            mess = "ALTERR_USERINTERFACESERVICE_341";
                        }
                        if (openVdiClusterSharedVolume != null)
                        {
                            mess = "ALTERR_USERINTERFACESERVICE_340";
                        }
                    }

                    // The mapped code is returned together with the back end's ReturnResult, and
                    // no session state beyond the host id has been changed.
                    return MapFail(mess,
                        serviceReturn.ReturnResult);
                }

                // The backup location is saved only after a successful listing, and
                // OpenVirtualDisk later reads it from the session instead of from its own request.
                sessionProvider.FlrBackupLocation = BackupLocationMapper.MapBackupLocation(serialBackupLocationBrief);

                // ISO images are dropped from the result. The extension is lower-cased first, so
                // ".ISO" is skipped too. A path with no extension gives an empty string, which is
                // not null and just fails the comparison.
                foreach (VirtualDiskInfo resultVirtualDiskInfo in virtualDiskInfos)
                {
                    string extension = Path.GetExtension(resultVirtualDiskInfo.VirtualDiskPath);

                    if (extension != null && extension.ToLower().Equals(".iso"))
                    {
                        continue;
                    }

                    virtualDiskInfoBriefs.Add(ItemLevelRestoreMapper.Map(resultVirtualDiskInfo));
                }

                // The remaining disks are mapped to briefs and sent as a JSON array. If nothing
                // matched, the array is empty.
                return MapSuccess(JsonConvert.SerializeObject(virtualDiskInfoBriefs));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ListVirtualDisks");
                return MapFail("ALTERR_USERINTERFACESERVICE_220");
            }
        }

        /// <summary>
        /// Opens one disk from the listed backup. It relies on the host id and backup location that
        /// a successful ListVirtualDisks left in the session, and the body keys are read the same
        /// way as in that action.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("OpenVirtualDisk")]
        public IHttpActionResult OpenVirtualDisk([FromBody]JObject merged)
        {
            try
            {
                OpenVirtualDiskBrief openVirtualDiskBrief = merged["openVirtualDiskBrief"].ToObject<OpenVirtualDiskBrief>();
                string hostId = merged["hostId"].ToString();
                string clusterId = merged["clusterId"].ToString();
                string vmSystemId = merged["virtualMachineSystemId"].ToString();
                int versionFormat = merged["versionFormat"].Value<int>();
                string customerId = merged["customerId"].Value<string>();
                // Starts empty and is replaced through the out parameter of the open call. It is
                // stored in the session only if that call succeeds.
                string virtualDiskId = "";

                // The mapped object supplies the path, password, directory, encryption flag and
                // host type. The extra info and timestamp are taken directly from the brief.
                OpenVirtualDisk listVirtualDisk = ItemLevelRestoreMapper.Map(openVirtualDiskBrief);

                BackupVersionFormat format = (BackupVersionFormat)versionFormat;

                ServiceReturn serviceReturn = null;
                if (BackupVersionFormatMapper.IsLatestBackupVersionFormat(format))
                {
                    serviceReturn = agentService.ItemLevelRestoreOpenVirtualDiskV7(string.Empty,
                    sessionProvider.FlrConnectedToHostId, sessionProvider.FlrBackupLocation, openVirtualDiskBrief.SerializedBackupVersionExtraInfo,
                    listVirtualDisk.VirtualDiskPath, JsonConvert.DeserializeObject<DateTime>(openVirtualDiskBrief.UtcTimeStamp), listVirtualDisk.Password,
                    listVirtualDisk.Directory, listVirtualDisk.Encrypted, out virtualDiskId, listVirtualDisk.HostType,
                    customerId, clusterId, vmSystemId);
                }
                else
                {
                    // As in ListVirtualDisks, an older format throws and the catch reports code
                    // 222.
                    throw new BackupFormatNotSupportedException(format);
                }

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_221",
                        serviceReturn.ReturnResult);
                }

                // Recording the id lets DisposeFlrAndExchange close this disk later. The new pager
                // drops any cached listing from a previous disk, so GetFileListRaw cannot page
                // stale files.
                sessionProvider.LockedVirtualDiskId = virtualDiskId;
                sessionProvider.FileLevelRestorePager = new FileLevelRestorePager();

                // The id is returned as a JSON string, and the client passes it back to the
                // partition, listing and close actions.
                return MapSuccess(JsonConvert.SerializeObject(virtualDiskId));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "OpenVirtualDisk");
                return MapFail("ALTERR_USERINTERFACESERVICE_222");
            }
        }

        /// <summary>
        /// Closes the given disk on the connected host. It does not clear the session's
        /// LockedVirtualDiskId, so DisposeFlrAndExchange may still try to close the same id later.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("CloseVirtualDisk")]
        public IHttpActionResult CloseVirtualDisk([FromUri]string virtualDiskId)
        {
            try
            {
                bool success = false;

                ServiceReturn serviceReturn = null;

                serviceReturn = agentService.ItemLevelRestoreCloseVirtualDisk(string.Empty,
                    sessionProvider.FlrConnectedToHostId, virtualDiskId, out success);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_223",
                        serviceReturn.ReturnResult);
                }

                // The pager is reset only when the back end reports the close succeeded. A
                // successful call with a false flag leaves the cached file list in place.
                if (success)
                {
                    sessionProvider.FileLevelRestorePager = new FileLevelRestorePager();
                }

                // bool.ToString gives "True" or "False", and this text is sent as the success
                // payload.
                return MapSuccess(success.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "CloseVirtualDisk");
                return MapFail("ALTERR_USERINTERFACESERVICE_224");
            }
        }

        /// <summary>
        /// Returns only the partition numbers as a JSON array, for example [0,1]. The rest of each
        /// PartitionInfo is discarded.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("ListValidPartitions")]
        public IHttpActionResult ListValidPartitions([FromUri]string virtualDiskId)
        {
            try
            {
                List<int> partitionIds = new List<int>();
                // The empty list is only an initial value; the out parameter replaces it.
                List<PartitionInfo> partitionInfos = new List<PartitionInfo>();

                ServiceReturn serviceReturn = agentService.ItemLevelRestoreListValidPartitions(string.Empty,
                    sessionProvider.FlrConnectedToHostId, virtualDiskId, out partitionInfos);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_225",
                        serviceReturn.ReturnResult);
                }

                partitionIds.AddRange(partitionInfos.Select(x => x.PartitionId));

                return MapSuccess(JsonConvert.SerializeObject(partitionIds));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ListValidPartitions");
                return MapFail("ALTERR_USERINTERFACESERVICE_226");
            }
        }

        /// <summary>
        /// Shared by OpenPartition and GetFlrBrowser. The result starts as Fail and is replaced
        /// through the out parameter, while the ServiceReturn is discarded, so the out value alone
        /// tells callers what happened. An exception from the call goes to the caller.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("FileLevelRestoreOpenPartition")]
        private FileLevelRestoreOpenPartitionResult FileLevelRestoreOpenPartition([FromBody]PartitionBrief partitionBrief)
        {
            FileLevelRestoreOpenPartitionResult result = FileLevelRestoreOpenPartitionResult.Fail;

            agentService.ItemLevelRestoreOpenPartition(string.Empty,
                sessionProvider.FlrConnectedToHostId, partitionBrief.VirtualDiskId,
                partitionBrief.PartitionNumber, out result);

            return result;
        }

        /// <summary>
        /// Opens a partition for browsing. Any outcome other than Fail counts as success, and the
        /// enum's numeric value is sent as text, so a ResilientFileSystemDetected result also
        /// reaches the client as success.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("OpenPartition")]
        public IHttpActionResult OpenPartition([FromBody]PartitionBrief partitionBrief)
        {
            try
            {
                FileLevelRestoreOpenPartitionResult result = FileLevelRestoreOpenPartition(partitionBrief);

                if (result == FileLevelRestoreOpenPartitionResult.Fail)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_227");
                }

                return MapSuccess(((int)result).ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "OpenPartition");
                return MapFail("ALTERR_USERINTERFACESERVICE_228");
            }
        }

        /// <summary>
        /// Closes a partition and returns the back end's isOpen flag as "True" or "False". The
        /// pager and session state are not touched.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("ClosePartition")]
        public IHttpActionResult ClosePartition([FromBody]PartitionBrief partitionBrief)
        {
            try
            {
                bool isOpen = false;

                ServiceReturn serviceReturn = agentService.ItemLevelRestoreClosePartition(string.Empty,
                    sessionProvider.FlrConnectedToHostId, partitionBrief.VirtualDiskId,
                    partitionBrief.PartitionNumber, out isOpen);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_229",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(isOpen.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ClosePartition");
                return MapFail("ALTERR_USERINTERFACESERVICE_230");
            }
        }

        /// <summary>
        /// Starts extracting the files matched by a ruleset to a destination, using the supplied
        /// domain credentials. The back end reports through the out parameter whether existing
        /// files would be overwritten.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("ExtractRuleset")]
        public IHttpActionResult ExtractRuleset([FromBody]ExtractRulesetBrief extractRulesetBrief)
        {
            try
            {
                bool overwrite = false;
                ExtractRuleset extractRuleset = ItemLevelRestoreMapper.Map(extractRulesetBrief);
                ServiceReturn serviceReturn = null;

                serviceReturn = agentService.ItemLevelRestoreExtractRuleset(string.Empty,
                        sessionProvider.FlrConnectedToHostId, extractRuleset.VirtualDiskId, extractRuleset.Ruleset,
                        extractRuleset.Destination, extractRuleset.Domain, extractRuleset.Username, extractRuleset.Password, out overwrite);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_233",
                        serviceReturn.ReturnResult);
                }

                // Only after the back end accepts the job, the request is kept and the extracting
                // flag is raised, so session state always describes an extraction that was
                // actually started.
                sessionProvider.FileLevelRestoreExtractRulesetBrief = extractRulesetBrief;
                sessionProvider.FileLevelRestoreExtracting = true;

                // The overwrite flag is returned as "True" or "False".
                return MapSuccess(overwrite.ToString());
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ExtractRuleset");
                return MapFail("ALTERR_USERINTERFACESERVICE_234");
            }
        }

        /// <summary>
        /// Builds one level of a tree browser. A path that begins with three backslashes produces
        /// partition nodes. Any other path produces its sub-directories followed by .edb files. On
        /// any exception an empty list is returned.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("getflrbrowser")]
        public IEnumerable<TreeviewNode> GetFlrBrowser([FromUri] string virtualDiskId, [FromUri] string directoryPath)
        {
            try
            {
                List<TreeviewNode> result = new List<TreeviewNode>();

                // In this verbatim literal @"\\\" is three backslash characters, which marks a
                // request for the partition list.
                if (directoryPath.StartsWith(@"\\\"))
                {
                    // Every "\\\" run is removed and the rest is split on single backslashes. For
                    // example, \\\0\1 becomes "0\1" and then ["0","1"], which gives two partition
                    // nodes.
                    string[] bracketSplit = directoryPath.Replace(@"\\\", string.Empty).Split('\\');

                    foreach (string currentPath in bracketSplit)
                    {
                        int partitionNumber;

                        // Empty and non-numeric segments are skipped, so stray separators or text
                        // in the path produce no nodes.
                        if (currentPath.Trim().Equals(string.Empty))
                        {
                            continue;
                        }

                        if (!int.TryParse(currentPath, out partitionNumber))
                        {
                            continue;
                        }

                        // Partition numbers are zero-based, but the labels are one-based, so
                        // partition 0 is shown as "Partition 1". The node path is the number
                        // followed by two backslashes, which the else branch below recognises as a
                        // partition root.
                        result.Add(new TreeviewNode()
                        {
                            id = Guid.NewGuid().ToString(),
                            type = "folder",
                            icon = "fa fa-folder icon-lg",
                            text = Path.GetFileName("Partition " + (partitionNumber + 1)),
                            children = true,
                            path = currentPath + @"\\"
                        });
                    }
                }
                else
                {
                    int partitionNumber;
                    // Set to false when opening the partition fails, and then the method returns
                    // an empty list without listing anything.
                    bool safe = true;

                    // The partition is opened only for a root path: with every backslash removed
                    // the path must parse as an integer, and it must end in a backslash. "2\\"
                    // opens partition 2, and "2\Docs\" does not parse. A digits-only nested path
                    // such as "1\2\" parses as 12.
                    if (int.TryParse(directoryPath.Replace(@"\", string.Empty), out partitionNumber) && directoryPath.EndsWith(@"\"))
                    {
                        PartitionBrief partitionBrief = new PartitionBrief();

                        partitionBrief.PartitionNumber = partitionNumber;
                        partitionBrief.VirtualDiskId = virtualDiskId;

                        FileLevelRestoreOpenPartitionResult opResult = FileLevelRestoreOpenPartition(partitionBrief);

                        // A ReFS result raises a session flag for the client, and the check below
                        // still treats it as a failure.
                        if (opResult == FileLevelRestoreOpenPartitionResult.ResilientFileSystemDetected)
                        {
                            sessionProvider.ExchangeNotifyRefsFileSystem = true;
                        }

                        // Any result other than Success, ReFS included, stops the listing.
                        if (opResult != FileLevelRestoreOpenPartitionResult.Success)
                        {
                            safe = false;
                        }
                    }

                    if (!safe)
                    {
                        return result;
                    }

                    // Calls the directory endpoint method directly, which runs its own start, poll
                    // and end sequence and returns an empty list on any failure.
                    var directoryTreeViewNodes = GetDirectoryList(virtualDiskId, directoryPath);

                    // The list is reused if it already is one, so the directory sequence is not
                    // run a second time by repeated enumeration.
                    IList<TreeviewNode> directoryFetchNode =
                        directoryTreeViewNodes as IList<TreeviewNode> ?? directoryTreeViewNodes.ToList();

                    if (directoryFetchNode.Count > 0)
                    {
                        result.AddRange(directoryFetchNode);

                        // Folders are ordered by lower-cased text with NaturalSort, and a null
                        // text sorts as an empty string. Files are appended after this sort, so
                        // folders always come first.
                        result.Sort((TreeviewNode x, TreeviewNode y) => new NaturalSort().Compare(x.text?.ToLower() ?? "", y.text?.ToLower() ?? ""));
                    }

                    // Passing page -1 and amount 0 selects GetFileListRaw's raw mode. That mode
                    // returns a List<FileListItemBrief> without touching the pager, so this cast
                    // succeeds. Listing failures throw there and end in the catch below.
                    List<FileListItemBrief> fileListItemBriefs = GetFileListRaw(virtualDiskId, directoryPath, -1, 0)
                        as List<FileListItemBrief>;

                    fileListItemBriefs.Sort((FileListItemBrief x, FileListItemBrief y) =>
                        new NaturalSort().Compare(x.Name?.ToLower() ?? "", y.Name?.ToLower() ?? ""));

                    // Only Exchange database files (.edb, in any case) become file nodes. Their
                    // path is joined by plain concatenation when directoryPath ends in a
                    // backslash, and with Path.Combine otherwise.
                    result.AddRange(fileListItemBriefs.Where(x => x.Name.ToLower().EndsWith(".edb")).Select((file => new TreeviewNode()
                    {
                        id = Guid.NewGuid().ToString(),
                        type = "file",
                        icon = "fa fa-file icon-lg",
                        text = file.Name,
                        children = false,
                        path = directoryPath.EndsWith(@"\") ? directoryPath + file.Name : Path.Combine(directoryPath, file.Name)
                    })));
                }

                return result;
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetFlrBrowser");
                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Lists the sub-directories of a path. It starts an asynchronous listing, polls GetResults
        /// until EndOfResult, then always ends the operation. isWorkSuccessful is set to true on
        /// every failure, and a true value makes the method return an empty list.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("getdirectorylist")]
        public IEnumerable<TreeviewNode> GetDirectoryList([FromUri] string virtualDiskId, [FromUri] string directoryPath)
        {
            try
            {
                bool isWorkSuccessful = false;
                List<TreeviewNode> list = new List<TreeviewNode>();

                bool returnFetchSuccess = false;

                string path = directoryPath;

                // A failure to start is recorded, but polling still runs, so the end-operation
                // call below is still made.
                if (agentService.ItemLevelRestoreListDirectoriesAsync(string.Empty,
                        sessionProvider.FlrConnectedToHostId, virtualDiskId, path, out returnFetchSuccess).ReturnResult !=
                    ServiceReturnResult.Success)
                {
                    isWorkSuccessful = true;
                }

                if (!returnFetchSuccess)
                {
                    isWorkSuccessful = true;
                }

                FileLevelRestoreResult fetchResult;
                // Polls batch by batch until the back end reports EndOfResult. A null fetchResult
                // after the call would throw on the next line and end in the catch with an empty
                // list.
                do
                {
                    fetchResult = null;
                    if (agentService.ItemLevelRestoreGetResults(string.Empty, sessionProvider.FlrConnectedToHostId,
                            virtualDiskId, out fetchResult).ReturnResult != ServiceReturnResult.Success)
                    {
                        isWorkSuccessful = true;
                    }

                    if (fetchResult.ErrorMessage != null)
                    {
                        isWorkSuccessful = true;
                    }

                    for (int i = 0; i < fetchResult.Result.Length; i++)
                    {
                        // The loop below appends only the result segments that lie beyond the
                        // request's depth. For directoryPath 0\Users\ (two segments) and a result
                        // \Users\Bob (two segments), j starts at 1, so Bob\ is appended, giving
                        // 0\Users\Bob\.
                        string[] bufferString = directoryPath.Split('\\').Where(x => !x.Equals(string.Empty)).ToArray();
                        string[] resultString = fetchResult.Result[i].Split('\\').Where(x => !x.Equals(string.Empty)).ToArray();
                        // Appending starts right after directoryPath, so that path is expected to
                        // end in a backslash. If it has no non-empty segments, j starts at -1 and
                        // the index throws, which ends in the catch.
                        StringBuilder builder = new StringBuilder(directoryPath);

                        for (int j = bufferString.Length - 1; j < resultString.Length; j++)
                        {
                            builder.Append(resultString[j]);
                            builder.Append(@"\");
                        }

                        list.Add(new TreeviewNode()
                        {
                            id = Guid.NewGuid().ToString(),
                            type = "folder",
                            icon = "fa fa-folder icon-lg",
                            text = Path.GetFileName(fetchResult.Result[i]),
                            children = true,
                            path = builder.ToString()
                        });
                    }
                } while (!fetchResult.EndOfResult);

                bool returnEndOperationSuccess = false;

                // The operation is ended even after earlier failures, and a failure here or a
                // false success flag also empties the result.
                if (agentService.ItemLevelRestoreEndOperation(string.Empty, sessionProvider.FlrConnectedToHostId,
                            virtualDiskId, out returnEndOperationSuccess).ReturnResult != ServiceReturnResult.Success ||
                    !returnEndOperationSuccess)
                {
                    isWorkSuccessful = true;
                }

                if (!isWorkSuccessful)
                {
                    // Sorting is skipped when the list is about to be discarded anyway.
                    list.Sort((TreeviewNode x, TreeviewNode y) =>
                        new NaturalSort().Compare(x.text == null ? "" : x.text.ToLower(), y.text == null ? "" : y.text.ToLower()));
                }

                return isWorkSuccessful ? new List<TreeviewNode>() : list;
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetDirectoryList");
                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Re-sorts the file list cached in the session pager, with no back-end call. An unknown
        /// column value matches no case and leaves the order unchanged, and isAscending is passed
        /// on to SortInnerList. If no disk was opened the pager may be null, which ends in code
        /// 339.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("SortFileList")]
        public IHttpActionResult SortFileList([FromUri]int column, [FromUri]bool isAscending)
        {
            try
            {
                sessionProvider.FileLevelRestorePager.SortInnerList(d =>
                {
                    FileLevelRestoreColumn col = (FileLevelRestoreColumn)column;
                    var comparer = new NaturalSort();
                    switch (col)
                    {
                        case FileLevelRestoreColumn.Name:
                            d.Sort((x, y) => comparer.Compare(x.Name.ToLower(), y.Name.ToLower()));
                            break;
                        case FileLevelRestoreColumn.Size:
                            // The raw byte-count string is compared instead of the readable Size
                            // text, and the same holds for SortableDate below, so ordering does
                            // not depend on display formatting.
                            d.Sort((x, y) => comparer.Compare(x.SortableSize, y.SortableSize));
                            break;
                        case FileLevelRestoreColumn.LastModified:
                            d.Sort((x, y) => comparer.Compare(x.SortableDate, y.SortableDate));
                            break;
                    }
                }, isAscending);

                return MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "SortFileList");
                return MapFail("ALTERR_USERINTERFACESERVICE_339");
            }
        }

        /// <summary>
        /// Returns one page of the files in a directory as JSON. The listing is fetched or re-used
        /// by GetFileListRaw.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetFileList")]
        public IHttpActionResult GetFileList([FromUri] string virtualDiskId, [FromUri] string directoryPath, [FromUri] int page, [FromUri] int amount)
        {
            try
            {
                var result = GetFileListRaw(virtualDiskId, directoryPath, page, amount);
                return MapSuccess(JsonConvert.SerializeObject(result));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetFileList");

                // GetFileListRaw reports its failures as exceptions whose message is an ALTERR
                // code (235 to 238), and these are passed on to the client unchanged. Any other
                // exception is reported as code 239.
                if (!string.IsNullOrEmpty(ex.Message) && ex.Message.StartsWith("ALTERR_"))
                {
                    return MapFail(ex.Message);
                }

                return MapFail("ALTERR_USERINTERFACESERVICE_239");
            }
        }

        /// <summary>
        /// Returns either the full unsorted List&lt;FileListItemBrief&gt; (page -1, amount 0) or a
        /// page taken from the session pager. Failures are thrown as exceptions that carry an
        /// ALTERR code in their message.
        /// </summary>
        internal object GetFileListRaw(string virtualDiskId, string directoryPath, int page, int amount)
        {
            string path = directoryPath;

            // The full listing is fetched from the back end only when the path differs from the
            // one the pager holds, or when the raw list is asked for. Otherwise the cached, possibly re-sorted, list is paged.
            if (!sessionProvider.FileLevelRestorePager.SamePath(directoryPath) || (page == -1 && amount == 0))
            {
                bool returnFetchAsyncSuccess = false;
                List<FileListItemBrief> allFileItems = new List<FileListItemBrief>();

                // Starts the asynchronous file listing. A failed call throws 235, and a refused
                // start throws 236, before any polling begins.
                if (agentService.ItemLevelRestoreListFilesAsync(string.Empty, sessionProvider.FlrConnectedToHostId, virtualDiskId, path, out returnFetchAsyncSuccess).ReturnResult != ServiceReturnResult.Success)
                {
                    throw new Exception("ALTERR_USERINTERFACESERVICE_235");
                }

                if (!returnFetchAsyncSuccess)
                {
                    throw new Exception("ALTERR_USERINTERFACESERVICE_236");
                }

                bool isFetchComplete = false;
                FileLevelRestoreResult fetchResult;
                do
                {
                    fetchResult = null;

                    ServiceReturn getServiceReturn = agentService.ItemLevelRestoreGetResults(string.Empty, sessionProvider.FlrConnectedToHostId, virtualDiskId, out fetchResult);

                    // An error does not break the loop. The flag is set and polling goes on until
                    // EndOfResult, so the end-operation call always follows before the error is
                    // thrown as 237.
                    if (fetchResult.ErrorMessage != null || getServiceReturn.ReturnResult != ServiceReturnResult.Success)
                    {
                        // there has been a problem, and all background work must stop
                        isFetchComplete = true;
                    }

                    for (int i = 0; i < fetchResult.Result.Length; i++)
                    {
                        // Each result line is pipe-delimited: field 0 is the byte count, field 1
                        // the date and field 3 the path, while field 2 is not read. For
                        // "1024|<date>|x|\dir\a.txt" the name is a.txt and SortableSize is "1024".
                        // A line with fewer than four fields, or a non-numeric size, throws here.
                        string[] betweenDelimiters = fetchResult.Result[i].Split('|');

                        FileListItemBrief fileListItemBrief = new FileListItemBrief()
                        {
                            Name = Path.GetFileName(betweenDelimiters[3]),
                            Size = Utilities.FormatBytesReadable(long.Parse(betweenDelimiters[0])),
                            Date = ItemLevelRestore.FormatDateTime(betweenDelimiters[1], ItemLevelRestore.TextualShort, false),
                            ShowFile = true,
                            Hash = Guid.NewGuid().ToString(),
                            SortableDate = ItemLevelRestore.FormatDateTime(betweenDelimiters[1], ItemLevelRestore.Sortable, false),
                            SortableSize = betweenDelimiters[0]
                        };

                        allFileItems.Add(fileListItemBrief);
                    }
                } while (!fetchResult.EndOfResult);

                bool returnEndOperationSuccess = false;

                ServiceReturn endOperationserviceReturn = agentService.ItemLevelRestoreEndOperation(string.Empty, sessionProvider.FlrConnectedToHostId, virtualDiskId, out returnEndOperationSuccess);

                // A fetch error is reported ahead of an end-operation failure, so 237 takes
                // priority over 238.
                if (isFetchComplete)
                {
                    throw new Exception("ALTERR_USERINTERFACESERVICE_237");
                }

                if (endOperationserviceReturn.ReturnResult != ServiceReturnResult.Success || !returnEndOperationSuccess)
                {
                    throw new Exception("ALTERR_USERINTERFACESERVICE_238");
                }

                // Raw mode returns the fetched list as it is, unsorted, and does not replace the
                // pager's cached list or path.
                if (page == -1 && amount == 0)
                {
                    return allFileItems;
                }

                // The list is sorted by lower-cased name and cached under directoryPath. Later
                // pages of the same path and SortFileList then work on this list without another
                // back-end fetch.
                allFileItems.Sort((FileListItemBrief x, FileListItemBrief y) => new NaturalSort().Compare(x.Name.ToLower(), y.Name.ToLower()));

                sessionProvider.FileLevelRestorePager.ReplaceFiles(directoryPath, allFileItems);
                return sessionProvider.FileLevelRestorePager.GetPage(page, amount);
            }

            // Reached only when the pager already holds this path and raw mode was not asked for,
            // so the page comes from the cache, including any order set by SortFileList.
            return sessionProvider.FileLevelRestorePager.GetPage(page, amount);
        }

        /// <summary>
        /// Opens an Exchange database for item browsing. The body is parsed before the try block,
        /// so a missing or malformed key raises out of the action instead of producing code 264.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("InitializeExchangeStream")]
        public IHttpActionResult InitializeExchangeStream([FromBody]JObject merged)
        {
            ExchangeStreamBrief exchangeStreamBrief = merged["exchangeStreamBrief"].ToObject<ExchangeStreamBrief>();
            BackupLocationBrief backupLocationBrief = merged["backupLocationBrief"].ToObject<BackupLocationBrief>();
            string vmSystemId = merged["virtualMachineSystemId"].ToString();
            int versionFormat = merged["versionFormat"].Value<int>();
            string clusterId = merged["clusterId"].Value<string>();

            BackupVersionFormat format = (BackupVersionFormat)versionFormat;
            ServiceReturn serviceReturn = null;
            Guid exchangeSession;

            // Both flags are changed before the back-end call and stay that way even if it fails.
            // DisposeFlrAndExchange will therefore still attempt an Exchange reset and dispose.
            sessionProvider.ExchangeInitialized = true;
            sessionProvider.ExchangeDisposing = false;
            try
            {
                // new Guid() is the all-zero Guid; the out parameter of the initialize call
                // overwrites it.
                exchangeSession = new Guid();

                // Starts a fresh folder-node cache for the new stream, so ids from a previous
                // database cannot be resolved.
                sessionProvider.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                if (BackupVersionFormatMapper.IsLatestBackupVersionFormat(format))
                {
                    serviceReturn = agentService.ExchangeItemLevelRestoreInitializeStream(string.Empty,
                    sessionProvider.FlrConnectedToHostId, exchangeStreamBrief.SerializedBackupVersionExtraInfo,
                    vmSystemId, exchangeStreamBrief.DtRestorePath, null,
                    JsonConvert.DeserializeObject<DateTime>(exchangeStreamBrief.UtcTimestamp), exchangeStreamBrief.EdbLocation, exchangeStreamBrief.Encrypted,
                    exchangeStreamBrief.Password, exchangeStreamBrief.HostType,
                    BackupLocationMapper.MapBackupLocation(backupLocationBrief), clusterId, out exchangeSession);
                }
                else
                {
                    throw new BackupFormatNotSupportedException(format);
                }
                
                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_263",
                        serviceReturn.ReturnResult);
                }

                // The token is stored only on success. Every later Exchange action passes this
                // token to the back end.
                sessionProvider.ExchangeSessionToken = exchangeSession;
                // The success payload is an empty string serialized to JSON.
                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "InitializeExchangeStream");
                return MapFail("ALTERR_USERINTERFACESERVICE_264");
            }
        }

        /// <summary>
        /// Asks the back end to load the sub-nodes of one tree item. This and most later Exchange
        /// actions refuse with code 248 while a reset is in progress.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("RequestTreeSubNodes")]
        public IHttpActionResult RequestTreeSubNodes([FromBody] ExchangeItemIdBrief exchangeItemIdBrief)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                ExchangeItemID exchangeItemId = ExchangeItemLevelRestoreMapper.MapBrief(exchangeItemIdBrief);
                ServiceReturn serviceReturn = null;
                bool success = false;

                serviceReturn = agentService.ExchangeItemLevelRestoreRequestTreeSubNodes(string.Empty,
                    sessionProvider.FlrConnectedToHostId, exchangeItemId.Id, out success, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    // The flag is serialized twice, so the payload is a JSON string containing the
                    // text, for example "\"true\"" rather than true.
                    return MapSuccess(JsonConvert.SerializeObject(JsonConvert.SerializeObject(success)));
                }
                else
                {
                    Tracer.Info("Failed to request exchange tree nodes.", this, "RequestTreeSubNodes");

                    return MapFail("ALTERR_USERINTERFACESERVICE_315",
                        serviceReturn.ReturnResult);
                }
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "RequestTreeSubNodes");
                return MapFail("ALTERR_USERINTERFACESERVICE_316");
            }
        }

        /// <summary>
        /// Returns the next batch of mailbox nodes, at most max items, from the point described by
        /// lastVerificationToken. The new token is returned with the batch for the client to send
        /// on its next call.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetExchangeMailboxes")]
        public IHttpActionResult GetExchangeMailboxes([FromUri]int max, [FromUri]long lastVerificationToken)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                ServiceReturn serviceReturn = null;

                List<ExchangeTreeNode> exchangeItems = new List<ExchangeTreeNode>();
                long currentVerificationToken = 0;

                int currentCount = 0;

                serviceReturn = agentService.ExchangeItemLevelRestoreRetrieveTreeNodes(string.Empty,
                    sessionProvider.FlrConnectedToHostId, max, lastVerificationToken, out currentVerificationToken,
                    out exchangeItems, sessionProvider.ExchangeSessionToken);

                // This call's ServiceReturn is not checked, so the count is whatever the out
                // parameter holds even if the call failed.
                agentService.ExchangeItemLevelResotreGetCurrentMailboxCount(string.Empty, sessionProvider.FlrConnectedToHostId, sessionProvider.ExchangeSessionToken, out currentCount);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    Tracer.Info("Failed to retreive exchange tree nodes.", this, "GetExchangeMailboxes");

                    return MapFail("ALTERR_USERINTERFACESERVICE_317",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(JsonConvert.SerializeObject(ExchangeItemLevelRestoreMapper.MapMailbox(exchangeItems, currentVerificationToken, currentCount)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetExchangeMailboxes");
                return MapFail("ALTERR_USERINTERFACESERVICE_318");
            }
        }

        /// <summary>
        /// Looks up a single folder node in the session cache that GetExchangeSubFolders fills. An
        /// id that has not been cached yet gives code 319.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetExchangeSubNode")]
        public IHttpActionResult GetExchangeSubNode([FromUri]string treeId)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                ExchangeItemID exchangeItemId = ExchangeItemLevelRestoreMapper.MapTreeId(treeId);

                if (!sessionProvider.ExchangeSubNodes.ContainsKey(exchangeItemId.Id))
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_319");
                }

                ExchangeTreeNode treeNode = sessionProvider.ExchangeSubNodes[exchangeItemId.Id];

                List<ExchangeTreeNode> exchangeItems = new List<ExchangeTreeNode>();

                exchangeItems.Add(treeNode);

                // The single node is wrapped in a list and mapped with a zero token and count,
                // because neither applies to a cached lookup.
                return MapSuccess(JsonConvert.SerializeObject(ExchangeItemLevelRestoreMapper.MapMailbox(exchangeItems, 0, 0)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetExchangeSubNode");
                return MapFail("ALTERR_USERINTERFACESERVICE_320");
            }
        }

        /// <summary>
        /// Asks the back end to prepare previews for a folder's items. The previews are read later,
        /// page by page, through GetExchangeItemPage, and only hasSubFolders is returned here.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("RequestExchangeEmailPreviews")]
        public IHttpActionResult RequestExchangeEmailPreviews([FromBody]ExchangeTreeNodeBrief exchangeTreeNodeBrief)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                bool hasSubFolders = false;

                ExchangeTreeNode treeNode = ExchangeItemLevelRestoreMapper.Map(exchangeTreeNodeBrief);

                ServiceReturn serviceReturn = agentService.ExchangeItemLevelRestoreRequestPreviewItems(string.Empty,
                    sessionProvider.FlrConnectedToHostId, treeNode.ItemID.Id, out hasSubFolders, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_249",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(JsonConvert.SerializeObject(hasSubFolders));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "RequestExchangeEmailPreviews");
                return MapFail("ALTERR_USERINTERFACESERVICE_250");
            }
        }

        /// <summary>
        /// Returns one page of the prepared previews. The page is one-based, and 0 is treated as 1.
        /// For amount 50 and page 3, startIndex is 100 and the first item number is 101.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("GetExchangeItemPage")]
        public IHttpActionResult GetExchangeItemPage([FromUri]int page, [FromUri]int amount, [FromUri]int folderSubCount)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                ServiceReturn serviceReturn = null;

                List<ExchangePreview> exchangePreviews = new List<ExchangePreview>();
                ExchangePagerResult exchangePagerResult = new ExchangePagerResult();

                if (page == 0)
                {
                    page = 1;
                }

                int startIndex = amount * (page - 1);

                exchangePagerResult.StartItemNumber = startIndex + 1;

                // A start past the folder's item count returns an empty page marked as last,
                // without calling the back end.
                if (startIndex > folderSubCount)
                {
                    exchangePagerResult.PagerStatus = PagerStatus.Unset;
                    exchangePagerResult.LastPage = page;
                    exchangePagerResult.Emails = new List<ExchangeEmailPreviewBrief>();

                    return MapSuccess(JsonConvert.SerializeObject(exchangePagerResult));
                }

                serviceReturn = agentService.ExchangeItemLevelRestoreRetrievePreviewItems(string.Empty,
                    sessionProvider.FlrConnectedToHostId, startIndex, amount, out exchangePreviews, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult == ServiceReturnResult.Success)
                {
                    exchangePagerResult.StartItemNumber = startIndex + 1;
                    // This equals startIndex plus the number returned. With folderSubCount 120 and
                    // 20 previews on page 3 it is 120, so the page is the last one (Unset). With
                    // count 500, 30 returned gives JustLast, because 50 > 30, and 50 returned
                    // gives NotLast.
                    exchangePagerResult.EndItemNumber = ((page - 1) * amount) + exchangePreviews.Count;

                    // and if the start is inside int hte last page, then we show it
                    if (startIndex <= folderSubCount && exchangePagerResult.EndItemNumber >= folderSubCount)
                    {
                        exchangePagerResult.PagerStatus = PagerStatus.Unset;
                        exchangePagerResult.LastPage = page;
                    }
                    else if (amount > (exchangePagerResult.EndItemNumber - startIndex))
                    {
                        exchangePagerResult.PagerStatus = PagerStatus.JustLast;
                    }
                    else
                    {
                        exchangePagerResult.PagerStatus = PagerStatus.NotLast;
                    }

                    exchangePagerResult.Emails = ExchangeItemLevelRestoreMapper.MapEmailList(exchangePreviews);
                    return MapSuccess(JsonConvert.SerializeObject(exchangePagerResult));
                }
                else
                {
                    Tracer.Info("Failed to retreive exchange emails.", this, "GetExchangeItemPage");

                    return MapFail("ALTERR_USERINTERFACESERVICE_321",
                        serviceReturn.ReturnResult);
                }
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetExchangeItemPage");
                return MapFail("ALTERR_USERINTERFACESERVICE_322");
            }
        }

        /// <summary>
        /// Lists the sub-folders of an Exchange folder as tree nodes. It returns an empty list on
        /// any failure, including an unknown id.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("getexchangesubfolders")]
        public IEnumerable<TreeviewNode> GetExchangeSubFolders([FromUri] string treeId, [FromUri] string currentPath)
        {
            try
            {
                // A tree id starting with "$$" is a root id parsed by the mapper. Any other id is
                // resolved through its last non-empty backslash segment in the session cache. A
                // missing key throws, which gives an empty list.
                bool isRoot = treeId.StartsWith("$$");
                ExchangeItemID parentExchangeItemId = isRoot ? ExchangeItemLevelRestoreMapper.MapTreeId(treeId) : sessionProvider.ExchangeSubNodes[treeId.Split('\\').Last(x => !x.Equals(string.Empty))].ItemID;
                List<ExchangeTreeNode> exchangeTreeNodes = new List<ExchangeTreeNode>();

                ServiceReturn serviceReturn = agentService.GetExchangeSubfolders(string.Empty,
                    sessionProvider.FlrConnectedToHostId, parentExchangeItemId.Id, sessionProvider.ExchangeSessionToken, out exchangeTreeNodes);

                List<TreeviewNode> list = new List<TreeviewNode>();

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return list;
                }

                foreach (ExchangeTreeNode node in exchangeTreeNodes)
                {
                    // Each folder is cached the first time it is seen and duplicates are skipped,
                    // so later GetExchangeSubNode and deeper GetExchangeSubFolders calls can
                    // resolve it.
                    if (!sessionProvider.ExchangeSubNodes.ContainsKey(node.ItemID.Id))
                    {
                        sessionProvider.ExchangeSubNodes.Add(node.ItemID.Id, node);
                    }

                    list.Add(new TreeviewNode()
                    {
                        children = node.Expandable,
                        icon = node.Count > 0 ? "fa fa-folder" : "fa fa-folder-o",
                        id = ExchangeItemLevelRestoreMapper.MapTreeId(node.ItemID),
                        path = isRoot ? parentExchangeItemId.ParentId + "\\" + parentExchangeItemId.Id + "\\" + node.ItemID.Id + "\\" : currentPath + node.ItemID.Id + "\\",
                        text = node.Name + (node.Count > 0 ? " (" + node.Count + ")" : string.Empty),
                        type = "folder"
                    });
                }

                return list;
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetExchangeSubFolders");
                return new List<TreeviewNode>();
            }
        }

        /// <summary>
        /// Queues Exchange items for a later ExchangeExtract. A null batch throws and gives code
        /// 324.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("BatchRulesetItems")]
        public IHttpActionResult BatchRulesetItems([FromBody]List<ExchangeItemIdBrief> rulesetBatch)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                List<ExchangeItemID> exchangeItemIDs = new List<ExchangeItemID>();

                foreach (ExchangeItemIdBrief exchangeItemBrief in rulesetBatch)
                {
                    // A brief with neither ParentId nor Types carries only a tree id string and is
                    // parsed with MapTreeId. Every other brief is mapped as a full item id.
                    if (exchangeItemBrief.ParentId == null && exchangeItemBrief.Types == null)
                    {
                        exchangeItemIDs.Add(ExchangeItemLevelRestoreMapper.MapTreeId(exchangeItemBrief.Id));
                    }
                    else
                    {
                        exchangeItemIDs.Add(ExchangeItemLevelRestoreMapper.MapId(exchangeItemBrief));
                    }
                }

                ServiceReturn serviceReturn = agentService.ExchangeQueueExtractItems(string.Empty,
                    sessionProvider.FlrConnectedToHostId, exchangeItemIDs, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_323",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "BatchRulesetItems");
                return MapFail("ALTERR_USERINTERFACESERVICE_324");
            }
        }

        /// <summary>
        /// Starts extracting the queued items to the given destination. It uses its own code 254
        /// while a reset is in progress.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("ExchangeExtract")]
        public IHttpActionResult ExchangeExtract([FromUri]string destination)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_254");
                }

                ServiceReturn serviceReturn = null;
                bool extractionStarted = false;

                serviceReturn = agentService.ExchangeItemLevelRestoreExtract(string.Empty,
                    sessionProvider.FlrConnectedToHostId, destination, out extractionStarted, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_255",
                        serviceReturn.ReturnResult);
                }

                // The flag is set whenever the call succeeds, even if extractionStarted comes back
                // false.
                sessionProvider.ExchangeLevelRestoreExtracting = true;

                return MapSuccess(JsonConvert.SerializeObject(extractionStarted));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ExchangeExtract");
                return MapFail("ALTERR_USERINTERFACESERVICE_256");
            }
        }

        /// <summary>
        /// Clears the queued extraction items on the back end, and only after that succeeds lowers
        /// the extracting flag.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("ResetExchangeExtractionList")]
        public IHttpActionResult ResetExchangeExtractionList()
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_248");
                }

                ServiceReturn serviceReturn = agentService.ExchangeItemLevelRestoreResetExtractionList(string.Empty,
                    sessionProvider.FlrConnectedToHostId, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_325",
                        serviceReturn.ReturnResult);
                }

                sessionProvider.ExchangeLevelRestoreExtracting = false;

                return MapSuccess(JsonConvert.SerializeObject(string.Empty));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ResetExchangeExtractionList");
                return MapFail("ALTERR_USERINTERFACESERVICE_326");
            }
        }

        [JsonWebToken(true)]
        [HttpGet]
        [Route("CancelExchangeExtraction")]
        public IHttpActionResult CancelExchangeExtraction()
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_260");
                }

                // The flag is lowered before the cancel call, so it stays false even if
                // cancellation then fails.
                sessionProvider.ExchangeLevelRestoreExtracting = false;

                ServiceReturn serviceReturn = null;
                bool cancelSuccess = false;

                serviceReturn = agentService.ExchangeItemLevelRestoreCancelExtraction(string.Empty,
                    sessionProvider.FlrConnectedToHostId, out cancelSuccess, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_261",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(JsonConvert.SerializeObject(cancelSuccess));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "CancelExchangeExtraction");
                return MapFail("ALTERR_USERINTERFACESERVICE_262");
            }
        }

        /// <summary>
        /// Resets and disposes the Exchange session. ExchangeDisposing is set first and never
        /// cleared here, so the guarded Exchange actions keep refusing until
        /// InitializeExchangeStream runs again.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("ResetExchange")]
        public IHttpActionResult ResetExchange()
        {
            try
            {
                sessionProvider.ExchangeDisposing = true;
                bool closeSuccess = false;
                bool disposeSuccess = false;
                ServiceReturn closeServiceReturn = null;

                closeServiceReturn = agentService.ExchangeItemLevelRestoreReset(string.Empty,
                    sessionProvider.FlrConnectedToHostId, out closeSuccess);

                if (closeServiceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    // A failed reset returns before the dispose call, leaving ExchangeInitialized
                    // true and the sub-node cache in place.
                    return MapFail("ALTERR_USERINTERFACESERVICE_265",
                        closeServiceReturn.ReturnResult);
                }

                ServiceReturn disposeServiceReturn = agentService.ExchangeItemLevelRestoreDispose(string.Empty,
                    sessionProvider.FlrConnectedToHostId, out disposeSuccess);

                if (disposeServiceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_266",
                        disposeServiceReturn.ReturnResult);
                }

                sessionProvider.ExchangeInitialized = false;
                sessionProvider.ExchangeSubNodes = new Dictionary<string, ExchangeTreeNode>();

                // Success means both calls returned Success. The payload is true only if both out
                // flags are true as well.
                return MapSuccess(JsonConvert.SerializeObject(closeSuccess && disposeSuccess));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "ResetExchange");
                return MapFail("ALTERR_USERINTERFACESERVICE_267");
            }
        }

        /// <summary>
        /// Fetches one full email by item id for display. It uses its own code 257 while a reset is
        /// in progress.
        /// </summary>
        [JsonWebToken(true)]
        [HttpPost]
        [Route("GetFullExchangeEmail")]
        public IHttpActionResult GetFullExchangeEmail([FromBody]ExchangeItemIdBrief exchangeItemIdBrief)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_257");
                }

                ExchangeEmail exchangeEmail = null;

                ExchangeItemID exchangeItemId = ExchangeItemLevelRestoreMapper.MapId(exchangeItemIdBrief);

                ServiceReturn serviceReturn = agentService.ExchangeItemLevelRestoreGetFullEmail(string.Empty,
                    sessionProvider.FlrConnectedToHostId, exchangeItemId, out exchangeEmail, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_258",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(JsonConvert.SerializeObject(ExchangeItemLevelRestoreMapper.Map(exchangeEmail)));
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "GetFullExchangeEmail");
                return MapFail("ALTERR_USERINTERFACESERVICE_259");
            }
        }

        /// <summary>
        /// Sorts the active mail list held by the agent service, not a local list as SortFileList
        /// does. Later GetExchangeItemPage calls read from that list, and an out-of-range column
        /// value is passed on unchecked as an enum cast.
        /// </summary>
        [JsonWebToken(true)]
        [HttpGet]
        [Route("SortExchangeItemList")]
        public IHttpActionResult SortExchangeItemList([FromUri]int column, [FromUri]bool isAscending)
        {
            try
            {
                if (sessionProvider.ExchangeDisposing)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_344");
                }

                ExchangeColumn col = (ExchangeColumn)column;

                ServiceReturn serviceReturn = agentService.ExchangeItemLevelRestoreSortActiveMailList(string.Empty,
                    sessionProvider.FlrConnectedToHostId, col, isAscending, sessionProvider.ExchangeSessionToken);

                if (serviceReturn.ReturnResult != ServiceReturnResult.Success)
                {
                    return MapFail("ALTERR_USERINTERFACESERVICE_345",
                        serviceReturn.ReturnResult);
                }

                return MapSuccess(string.Empty);
            }
            catch (Exception ex)
            {
                Tracer.Info(string.Empty, ex, this, "SortExchangeItemList");
                return MapFail("ALTERR_USERINTERFACESERVICE_343");
            }
        }
    }
}
