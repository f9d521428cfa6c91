/*
 * Runs the file-level restore steps of the user interface service by forwarding each request to
 * the agent service through proxy.OpenConnection and turning the agent's result into a
 * SimpleResponse whose payload is JSON or a boolean string. The methods share state through
 * Helpers.Session.Instance. ListVirtualDisks stores the host, and on success the backup location,
 * which the later disk, partition and extraction calls pass back to the agent, so it has to run
 * first in a session. OpenVirtualDisk records the opened disk id and resets the pager.
 * ExtractRuleset marks extraction as running, and EndOperation clears that flag and the file
 * counters. Each public method catches any exception, logs it, and returns its own fixed
 * ServerError failure code.
 */
using Lannoto.Contracts;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.UserInterface.Interface;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using ServiceReturnResult = Lannoto.Contracts.Data.Services.ServiceReturnResult;

namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation
{
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Lists the disks of a backed-up machine. It skips ISO images, and returns the rest as a
        /// JSON array of VirtualDiskInfoBrief. On an agent failure it picks an error code from the
        /// error items in the agent's message.
        /// </summary>
        public SimpleResponse ListVirtualDisks(ListVirtualDiskBrief virtualDiskBrief, HostBrief hostBrief, BackupLocationBrief backupLocationBrief, string hostId, string clusterId, string virtualMachineSystemId, int versionFormat, string customerId)
        {
            try
            {
                // host stays null when hostBrief or its HostAddress is null, and that null is
                // still written to the session below.
                Host host = null;
                List<VirtualDiskInfoBrief> virtualDiskInfoBriefs = new List<VirtualDiskInfoBrief>();
                List<Contracts.Data.FileLevelRestore.VirtualDiskInfo> virtualDisks = new List<Contracts.Data.FileLevelRestore.VirtualDiskInfo>();
                BackupVersionFormat backupVersion = (BackupVersionFormat)versionFormat;

                if (hostBrief?.HostAddress != null)
                {
                    host = HostMapper.MapHost(hostBrief);
                }

                // The session host is stored before the agent call, so a failed listing still
                // replaces the host that later calls use.
                Helpers.Session.Instance.FlrConnectedToHost = host;
                
                Lannoto.Services.Agent.Interface.ListVirtualDisksResult listVirtualDisksResult = null;

                // virtualDisks is handed to the agent call and read afterwards as the disk list.
                // listVirtualDisksResult is only set inside the callback; if it stays null, the
                // next line throws and the catch returns code 220.
                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => listVirtualDisksResult = serviceProxy.ItemLevelRestoreListVirtualDisks(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, virtualDiskBrief, clusterId, virtualMachineSystemId, customerId, backupLocationBrief, virtualDisks, backupVersion));
                if (listVirtualDisksResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    // Used when no recognised error item is present, or when ReturnMessage is
                    // null.
                    string errorCode = "ALTERR_USERINTERFACESERVICE_219";

                    if(listVirtualDisksResult.ReturnMessage is not null)
                    {
                        // SingleOrDefault throws when more than one item has the same code, which
                        // ends in the catch with code 220 instead of a mapped code.
                        if (listVirtualDisksResult.ReturnMessage?.Items.SingleOrDefault(i => i.ErrorCode == ErrorCodes.ALTERR_VIRTUALIZATION_17131) is not null)
                        {
                            errorCode = "ALTERR_USERINTERFACESERVICE_461";
                        }
                        // The checks below run in a fixed order and each later match overwrites
                        // the code, so "4" wins over "22", which wins over "15", which wins over
                        // ALTERR_VIRTUALIZATION_17131. Example: items "15" and "22" give code 341.
                        var respCode2 = listVirtualDisksResult.ReturnMessage?.Items.SingleOrDefault(i => i.ErrorCode == "4");
                        var inuseError = listVirtualDisksResult.ReturnMessage?.Items.SingleOrDefault(i => i.ErrorCode == "22");

                        if (listVirtualDisksResult.ReturnMessage?.Items.SingleOrDefault(i => i.ErrorCode == "15") is not null)
                        {
                            errorCode = "ALTERR_USERINTERFACESERVICE_342";
                        }
                        if (inuseError is not null)
                        {
                            errorCode = "ALTERR_USERINTERFACESERVICE_341";
                        }
                        if (respCode2 is not null)
                        {
                            errorCode = "ALTERR_USERINTERFACESERVICE_340";
                        }
                    }

                    // Returns the agent's ReturnResult together with the chosen code.
                    return ResponseMapper.MapFail(errorCode, listVirtualDisksResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, listVirtualDisksResult);
                }

                // The backup location is saved only after a successful listing; OpenVirtualDisk
                // later reads it from the session.
                Helpers.Session.Instance.FlrBackupLocation = BackupLocationMapper.MapBackupLocation(backupLocationBrief);

                foreach (Contracts.Data.FileLevelRestore.VirtualDiskInfo virtualDisk in virtualDisks)
                {
                    // GetExtension returns an empty string for a path without an extension and
                    // null for a null path, so both cases are kept as disks.
                    string extension = System.IO.Path.GetExtension(virtualDisk.VirtualDiskPath);

                    // The comparison ignores case: "disk1.ISO" gives ".iso" and is skipped, while
                    // "disk1.vmdk" is kept.
                    if (extension == null || !extension.ToLower().Equals(".iso"))
                    {
                        virtualDiskInfoBriefs.Add(ItemLevelRestoreMapper.Map(virtualDisk));
                    }
                }

                // If every disk was an ISO or the list came back empty, the payload is "[]".
                var jsonString = JsonConvert.SerializeObject(virtualDiskInfoBriefs);
                return ResponseMapper.MapSuccess(jsonString);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_220", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Opens one disk from the backup at the stored host and backup location, with the long
        /// service timeout. It returns the agent's id for the opened disk as a JSON string.
        /// </summary>
        public SimpleResponse OpenVirtualDisk(OpenVirtualDiskBrief openVirtualDiskBrief, string hostId, string clusterId, string virtualMachineSystemId, int versionFormat, string customerId)
        {
            try
            {
                // Stays empty unless the agent call sets it through its out parameter.
                string openedVirtualDiskId = "";
                var openVirtualDisk = ItemLevelRestoreMapper.Map(openVirtualDiskBrief);
                BackupVersionFormat backupVersion = (BackupVersionFormat)versionFormat;
                Lannoto.Services.Agent.Interface.OpenVirtualDiskResult openVirtualDiskResult = null;

                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => openVirtualDiskResult = serviceProxy.ItemLevelRestoreOpenVirtualDisk(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, openVirtualDiskBrief, clusterId, virtualMachineSystemId, customerId, Helpers.Session.Instance.FlrBackupLocation, openVirtualDisk, backupVersion, out openedVirtualDiskId), ServiceTimeoutType.Long);
                if (openVirtualDiskResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_221", openVirtualDiskResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, openVirtualDiskResult);
                }

                // The opened id is recorded, and a fresh pager replaces any paging left from an
                // earlier disk. Both happen only on success.
                Helpers.Session.Instance.LockedVirtualDiskId = openedVirtualDiskId;
                Helpers.Session.Instance.FileLevelRestorePager = new FileLevelRestorePager();

                // Serialising a string yields a quoted JSON string, for example "abc" becomes
                // "\"abc\"".
                var jsonString = JsonConvert.SerializeObject(openedVirtualDiskId);
                return ResponseMapper.MapSuccess(jsonString);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_222", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Asks the agent to close the given disk and returns "True" or "False" from its out flag.
        /// A non-OK ReturnResult becomes code 223 whatever the flag holds.
        /// </summary>
        public SimpleResponse CloseVirtualDisk(string virtualDiskId)
        {
            try
            {
                ServiceReturn closeVirtualDiskResult = null;
                bool isClosed = false;

                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => closeVirtualDiskResult = serviceProxy.ItemLevelRestoreCloseVirtualDisk(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, virtualDiskId, out isClosed));
                if (closeVirtualDiskResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_223", closeVirtualDiskResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, closeVirtualDiskResult);
                }

                // The pager is reset only when the agent reports the disk as closed; an OK reply
                // with isClosed false leaves paging state untouched.
                if (isClosed)
                {
                    Helpers.Session.Instance.FileLevelRestorePager = new FileLevelRestorePager();
                }

                return ResponseMapper.MapSuccess(isClosed.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_224", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Returns the numbers of the partitions the agent reports as usable on the given disk, as
        /// a JSON array of integers.
        /// </summary>
        public SimpleResponse ListValidPartitions(string virtualDiskId)
        {
            try
            {
                List<int> keys = new List<int>();
                // This initial list is replaced through the out argument of the agent call.
                List<PartitionInfo> partitions = new List<PartitionInfo>();
                Lannoto.Services.Agent.Interface.ListValidPartitionsResult listValidPartitionsResult = null;

                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => listValidPartitionsResult = serviceProxy.ItemLevelRestoreListValidPartitions(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, virtualDiskId, out partitions));
                if (listValidPartitionsResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_225", listValidPartitionsResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, listValidPartitionsResult);
                }

                // Only the partition numbers are sent; partitions numbered 1 and 3 give "[1,3]".
                // If the agent leaves partitions null, Select throws and the catch returns code
                // 226.
                keys.AddRange(partitions.Select(x => x.Number));
                var jsonString = JsonConvert.SerializeObject(keys);
                return ResponseMapper.MapSuccess(jsonString);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_226", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Opens a partition of the session's OpenVirtualDisk and reports the outcome only through
        /// the out value. The agent's ReturnResult is not examined here, so callers see Error only
        /// through isOpened.
        /// </summary>
        private FileLevelRestoreOpenPartitionResult FileLevelRestoreOpenPartition(PartitionBrief partitionBrief)
        {
            // Error is the default, so it is returned when the callback does not run or the agent
            // does not change the value.
            FileLevelRestoreOpenPartitionResult isOpened = FileLevelRestoreOpenPartitionResult.Error;
            Lannoto.Services.Agent.Interface.OpenPartitionResult openPartitionResult = null;

            proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => openPartitionResult = serviceProxy.ItemLevelRestoreOpenPartition(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, Helpers.Session.Instance.OpenVirtualDisk, PartitionMapper.Map(partitionBrief), out isOpened));
            return isOpened;
        }

        /// <summary>
        /// Opens a partition through the private helper. It returns the helper's outcome as its
        /// integer enum value in JSON, or code 227 when the outcome is Error.
        /// </summary>
        public SimpleResponse OpenPartition(PartitionBrief partitionBrief)
        {
            try
            {
                var isOpened = FileLevelRestoreOpenPartition(partitionBrief);

                if (isOpened == FileLevelRestoreOpenPartitionResult.Error)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_227", ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name);
                }

                // The number is sent rather than the enum name, so every outcome other than Error
                // reaches the caller as a plain integer.
                var jsonString = JsonConvert.SerializeObject((int)isOpened);
                return ResponseMapper.MapSuccess(jsonString);
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_228", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Closes a partition of the session's OpenVirtualDisk and returns "True" or "False" from
        /// the agent's out flag. The session state is not changed here.
        /// </summary>
        public SimpleResponse ClosePartition(PartitionBrief partitionBrief)
        {
            try
            {
                bool isClosed = false;
                Agent.Interface.ClosePartitionResult closePartitionResult = null;

                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => closePartitionResult = serviceProxy.ItemLevelRestoreClosePartition(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, Helpers.Session.Instance.OpenVirtualDisk, PartitionMapper.Map(partitionBrief), out isClosed));

                if (closePartitionResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_229", closePartitionResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, closePartitionResult);
                }

                return ResponseMapper.MapSuccess(isClosed.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_230", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Ends the restore operation on the agent for the given disk and returns the agent's
        /// success flag as "True" or "False".
        /// </summary>
        public SimpleResponse EndOperation(string virtualDiskId)
        {
            try
            {
                // The extracting flag is cleared before the agent call, so it is false afterwards
                // even when the call fails or throws.
                Helpers.Session.Instance.FileLevelRestoreExtracting = false;
                bool success = false;
                Agent.Interface.EndOperationResult endOperationResult = null;

                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => endOperationResult = serviceProxy.ItemLevelRestoreEndOperation(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, virtualDiskId, out success));

                if (endOperationResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_231", endOperationResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, endOperationResult);
                }

                // The file counters are reset only after an OK reply; on failure they keep their
                // values.
                Helpers.Session.Instance.FileLevelRestoreSuccessfulFiles = 0;
                Helpers.Session.Instance.FileLevelRestoreFailedFiles = 0;

                return ResponseMapper.MapSuccess(success.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_232", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }

        /// <summary>
        /// Sends an extraction rule set for the session's OpenVirtualDisk to the agent. On an OK
        /// reply it marks extraction as running in the session.
        /// </summary>
        public SimpleResponse ExtractRuleset(ExtractRulesetBrief extractRulesetBrief)
        {
            try
            {
                bool success = false;
                var extractRuleset = ItemLevelRestoreMapper.Map(extractRulesetBrief);
                Agent.Interface.ExtractRulesetResult extractRulesetResult = null;

                proxy.OpenConnection(Helpers.Session.Instance.AgentServiceConnectionDetails, (serviceProxy) => extractRulesetResult = serviceProxy.ItemLevelRestoreExtractRuleset(Helpers.Session.Instance.SessionToken, Helpers.Session.Instance.FlrConnectedToHost, Helpers.Session.Instance.OpenVirtualDisk, extractRuleset, out success));

                if (extractRulesetResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.OK)
                {
                    return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_233", extractRulesetResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, "", logProvider, MethodBase.GetCurrentMethod().Name, extractRulesetResult);
                }

                // The brief is kept in the session and the flag is set on any OK reply, even when
                // the agent's success flag is false. EndOperation clears the flag again.
                Helpers.Session.Instance.FileLevelRestoreExtractRulesetBrief = extractRulesetBrief;
                Helpers.Session.Instance.FileLevelRestoreExtracting = true;

                return ResponseMapper.MapSuccess(success.ToString());
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_234", Contracts.Data.Services.ServiceReturnResult.ServerError, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error);
            }
        }
    }
}
