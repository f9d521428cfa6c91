/*
 * Routes item-level restore operations to either the local restore provider or a remote sub-agent
 * service: opening a backup's virtual disk, listing and opening its partitions, browsing its files
 * and directories, and extracting files. Every method first checks the session token, then
 * branches on host. A null host means the local provider from providerFactory; any other host
 * means a proxy connection built from that host's address and authentication token. Remote results
 * are captured by a callback and copied to the out parameter only after the sub-agent reports
 * Success. Exceptions are caught and returned as an Error response that wraps the cause. The disk
 * id produced by the open call is the identifier the other methods take.
 */
namespace Lannoto.Agent.ServiceImplementation
{
    using System;
    using System.Linq;
    using System.Collections.Generic;
    using Lannoto.SubAgent.Proxy;
    using Lannoto.Contracts.Data.Config;
    using Lannoto.Contracts.Data.FileLevelRestore;
    using Data = Lannoto.Agent.Interface.Data;
    using LannotoHostType = Lannoto.Contracts.Data.Config.HostType;
    using SubAgentReturnResult = Lannoto.SubAgent.Interface.Data.SubAgentServiceReturn;
    using SubAgentSubAgentServiceProxyHelper = Lannoto.SubAgent.Proxy.ProxyHelper<Lannoto.SubAgent.Interface.ISubAgentService>;


    public partial class AgentService
    {

        #region Agent Item Level Restore Methods

        /// <summary>
        /// Opens the backup at path for the given timestamp and hands back, through
        /// openedVirtualDiskId, the id that the other item-level restore methods in this class take
        /// as virtualDiskId.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreOpenVirtualDisk(string sessionToken, Host host, string path, DateTime timestamp, string password, string directory, bool encrypted, out string openedVirtualDiskId, LannotoHostType hostType)
        {
            // Out parameters must be assigned before any return, and null is what the caller sees
            // on denial or error.
            openedVirtualDiskId = null;
            try
            {
                // Denial is returned directly rather than thrown, so the catch below does not
                // rewrap it as a generic Error.
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_308));
                // An encrypted disk with a blank or whitespace-only password, such as "  ", falls
                // back to the configured master key, while a non-blank password is used as given.
                // A null password reaches Trim and throws, and the catch reports that as Error.
                if (encrypted && password.Trim().Equals(string.Empty))
                {
                    MasterEncryptionKey masterEncryptionKey;
                    // Only an Error result from the key lookup stops the open here; any other
                    // result goes on to read the key.
                    if (ConfigGetMasterEncryptionKey(sessionToken, out masterEncryptionKey).ReturnResult == Data.AgentServiceReturnResult.Error)
                        throw new Exception(Language.ALTERR_AGENTSERVICE_399);
                    // Overwriting password means both the local and remote branches below receive
                    // the master key.
                    password = masterEncryptionKey.Key;
                }

                // Local Host...
                if (host == null)
                {
                    // The local provider receives only a flag that is true when hostType is
                    // HyperV, whereas the remote branch passes the full hostType.
                    openedVirtualDiskId = providerFactory.ItemLevelRestoreProvider.OpenVirtualDisk(path, timestamp, password, directory, encrypted, hostType == LannotoHostType.HyperV);
                }
                // A HyperV or VMware host...
                else
                {
                    // A local is used because C# does not allow out parameters to be captured in a
                    // lambda. The callback writes here, and the value is read after OpenConnection
                    // returns.
                    var subAgentOpenedVirtualDiskId = (string)null;
                    // res starts null and is filled only by the proxy call inside the callback. If
                    // the callback has not assigned it, the dereference in the check below throws
                    // and the catch returns Error.
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    // The sub-agent is reached at the host's address, with the host's
                    // authentication token supplied as the connection password.
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // This is the only call in the class that requests the VeryLong timeout type;
                    // every other method uses OpenConnection's default.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) =>
                    {
                        subAgentOpenedVirtualDiskId = proxy.ItemLevelRestoreOpenVirtualDisk(path, timestamp, password, directory, encrypted, hostType, out res);
                    }, timeoutType: SubAgentServiceClientManager.SubAgentServiceTimeoutType.VeryLong);
                    // A non-Success sub-agent result becomes an exception whose message is the
                    // localized text, then "|^|", then the result value. For a result value R, the
                    // message is the text followed by "|^|R". The catch then wraps this exception.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_376, "|^|", res.ReturnResult));
                    // The id is copied only after the success check passes, so on failure
                    // openedVirtualDiskId keeps its initial null.
                    openedVirtualDiskId = subAgentOpenedVirtualDiskId;
                }

                // This check covers both branches: a provider or sub-agent that returns no id
                // without throwing still produces an Error response.
                if (openedVirtualDiskId == null)
                    throw new Exception(Language.ALTERR_AGENTSERVICE_015);
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // Each method wraps the cause under its own localized message, so the inner
                // exception keeps the specific failure, including the "|^|" result text from a
                // sub-agent.
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_128, ex));
            }
        }

        /// <summary>
        /// Closes a disk by the id obtained from ItemLevelRestoreOpenVirtualDisk. The returned
        /// status only says whether the call completed, so Success with isClosed false is possible.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreCloseVirtualDisk(string sessionToken, Host host, string virtualDiskId, out bool isClosed)
        {
            // isClosed stays false on denial or error.
            isClosed = false;
            try
            {
                // Same token check as the open call, with a separate localized message.
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_309));

                // Local Host...
                if (host == null)
                {
                    // The local provider's boolean goes straight to the caller.
                    isClosed = providerFactory.ItemLevelRestoreProvider.CloseVirtualDisk(virtualDiskId);
                }
                // A HyperV or VMware host...
                else
                {
                    // The local variable exists because out parameters cannot be captured in the
                    // lambda below.
                    var subAgentIsClosed = false;
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // No timeout type is passed here, so OpenConnection's default applies.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentIsClosed = proxy.ItemLevelRestoreCloseVirtualDisk(virtualDiskId, out res);
                    });
                    // The failure message follows the same text, "|^|", result-value format as the
                    // open call.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_377, "|^|", res.ReturnResult));
                    // The flag is copied only after Success, so a failed remote call leaves
                    // isClosed false.
                    isClosed = subAgentIsClosed;
                }

                // Success is returned whatever the value of isClosed.
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_129, ex));
            }
        }

        /// <summary>
        /// Lists the partitions of an opened disk that the provider or sub-agent reports as valid.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreListValidPartitions(string sessionToken, Host host, string virtualDiskId, out List<PartitionInfo> partitions)
        {
            // The list is created up front, so denial and error return an empty list instead of
            // null.
            partitions = new List<PartitionInfo>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_310));

                // Local Host...
                if (host == null)
                {
                    // If the provider returns null, Select throws and the catch reports Error.
                    var result = providerFactory.ItemLevelRestoreProvider.ListValidPartitions(virtualDiskId);
                    // Each provider item is converted through the PartitionInfo constructor and
                    // appended in order, so three provider entries give three PartitionInfo
                    // objects.
                    partitions.AddRange(result.Select(p => new PartitionInfo(p)));
                }
                // A HyperV or VMware host...
                else
                {
                    // The initial list here is replaced by the proxy's return value inside the
                    // callback.
                    var subAgentPartitions = new List<PartitionInfo>();
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentPartitions = proxy.ItemLevelRestoreListValidPartitions(virtualDiskId, out res);
                    });
                    // A non-Success result discards whatever the callback assigned and leaves
                    // partitions as the empty list from the start.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_378, "|^|", res.ReturnResult));
                    // The remote list replaces the pre-made list rather than being appended to it.
                    // The caller receives exactly what the sub-agent returned, with no per-item
                    // conversion.
                    partitions = subAgentPartitions;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_130, ex));
            }
        }

        /// <summary>
        /// Opens one partition of an opened disk. partitionNumber is passed unchanged to the
        /// provider or sub-agent, with no range check in this method.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreOpenPartition(string sessionToken, Host host, string virtualDiskId, int partitionNumber, out bool isOpened)
        {
            // isOpened stays false on denial or error.
            isOpened = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_311));

                // Local Host...
                if (host == null)
                {
                    // The local provider's result is returned as is.
                    isOpened = providerFactory.ItemLevelRestoreProvider.OpenPartition(virtualDiskId, partitionNumber);
                }
                // A HyperV or VMware host...
                else
                {
                    // The local variable is needed because an out parameter cannot be assigned
                    // inside the lambda.
                    var subAgentIsOpened = false;
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // The default timeout applies, as for every call here except the disk open.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentIsOpened = proxy.ItemLevelRestoreOpenPartition(virtualDiskId, partitionNumber, out res);
                    });
                    // The failure message uses the same "|^|" format.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_379, "|^|", res.ReturnResult));
                    // The flag is copied only after Success.
                    isOpened = subAgentIsOpened;
                }

                // Success reports that the call completed, not that the partition opened; the
                // caller checks isOpened for that.
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_131, ex));
            }
        }

        /// <summary>
        /// Closes a partition identified by the same disk id and partition number used to open it.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreClosePartition(string sessionToken, Host host, string virtualDiskId, int partitionNumber, out bool isClosed)
        {
            // isClosed stays false on denial or error.
            isClosed = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_312));

                // Local Host...
                if (host == null)
                {
                    // The local provider's result is returned directly.
                    isClosed = providerFactory.ItemLevelRestoreProvider.ClosePartition(virtualDiskId, partitionNumber);
                }
                // A HyperV or VMware host...
                else
                {
                    // The local variable is needed because an out parameter cannot be captured by
                    // the callback.
                    var subAgentIsClosed = false;
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // The default timeout applies.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentIsClosed = proxy.ItemLevelRestoreClosePartition(virtualDiskId, partitionNumber, out res);
                    });
                    // A non-Success result is rethrown with the result value after "|^|" and then
                    // wrapped by the catch.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_380, "|^|", res.ReturnResult));
                    // The flag is copied only after Success.
                    isClosed = subAgentIsClosed;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_132, ex));
            }
        }

        /// <summary>
        /// Synchronously lists the files in directoryPath on an opened disk and returns them
        /// through files.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreListFiles(string sessionToken, Host host, string virtualDiskId, string directoryPath, out List<FileInfo> files)
        {
            // The list is created first so that denial and error return an empty list, not null.
            files = new List<FileInfo>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_313));

                // Local Host...
                if (host == null)
                {
                    // If the provider returns null, Select throws and the method returns Error.
                    var result = providerFactory.ItemLevelRestoreProvider.ListFiles(virtualDiskId, directoryPath);
                    // Each provider entry is wrapped by the FileInfo constructor in the same
                    // order.
                    files.AddRange(result.Select(f => new FileInfo(f)));
                }
                // A HyperV or VMware host...
                else
                {
                    // This initial list is overwritten by the callback.
                    var subAgentFiles = new List<FileInfo>();
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // The default timeout applies.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentFiles = proxy.ItemLevelRestoreListFiles(virtualDiskId, directoryPath, out res);
                    });
                    // On a non-Success result, files remains the empty list from the start.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_381, "|^|", res.ReturnResult));
                    // The sub-agent's list is returned as is, with no conversion, whatever it
                    // contains.
                    files = subAgentFiles;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_133, ex));
            }
        }

        /// <summary>
        /// Synchronously lists the subdirectories of directoryPath on an opened disk.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreListDirectories(string sessionToken, Host host, string virtualDiskId, string directoryPath, out List<DirectoryInfo> subDirectories)
        {
            // The list is created first, so denial and error return an empty list.
            subDirectories = new List<DirectoryInfo>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_314));

                // Local Host...
                if (host == null)
                {
                    var result = providerFactory.ItemLevelRestoreProvider.ListDirectories(virtualDiskId, directoryPath);
                    // Each provider entry is converted through the DirectoryInfo constructor,
                    // keeping provider order.
                    subDirectories.AddRange(result.Select(f => new DirectoryInfo(f)));
                }
                // A HyperV or VMware host...
                else
                {
                    // The initial list is replaced by the callback's result.
                    var subAgentSubDirectories = new List<DirectoryInfo>();
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentSubDirectories = proxy.ItemLevelRestoreListDirectories(virtualDiskId, directoryPath, out res);
                    });
                    // The failure message format matches the other remote calls.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_382, "|^|", res.ReturnResult));
                    // The remote list replaces the local one directly.
                    subDirectories = subAgentSubDirectories;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_134, ex));
            }
        }

        /// <summary>
        /// Unlike ItemLevelRestoreListFiles, this returns no listing, only a boolean from the
        /// provider or sub-agent.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreListFilesAsync(string sessionToken, Host host, string virtualDiskId, string directoryPath, out bool success)
        {
            // success stays false on denial or error.
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_315));

                // Local Host...
                if (host == null)
                {
                    // The provider's boolean is passed through unchanged.
                    success = providerFactory.ItemLevelRestoreProvider.ListFilesAsync(virtualDiskId, directoryPath);
                }
                // A HyperV or VMware host...
                else
                {
                    // The local variable is needed because the out parameter cannot be captured in
                    // the lambda.
                    var subAgentSuccess = false;
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // The default timeout applies.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentSuccess = proxy.ItemLevelRestoreListFilesAsync(virtualDiskId, directoryPath, out res);
                    });
                    // A non-Success result leaves success false and produces an Error response.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_383, "|^|", res.ReturnResult));
                    // The flag is copied only after the success check.
                    success = subAgentSuccess;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_135, ex));
            }
        }

        /// <summary>
        /// The directory counterpart of ItemLevelRestoreListFilesAsync: it reports only a boolean
        /// and returns no entries.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreListDirectoriesAsync(string sessionToken, Host host, string virtualDiskId, string directoryPath, out bool success)
        {
            // success stays false on denial or error.
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_316));

                // Local Host...
                if (host == null)
                {
                    // The provider's boolean is passed through unchanged.
                    success = providerFactory.ItemLevelRestoreProvider.ListDirectoriesAsync(virtualDiskId, directoryPath);
                }
                // A HyperV or VMware host...
                else
                {
                    var subAgentSuccess = false;
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // The default timeout applies.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentSuccess = proxy.ItemLevelRestoreListDirectoriesAsync(virtualDiskId, directoryPath, out res);
                    });
                    // The failure message uses the same "|^|" format.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_384, "|^|", res.ReturnResult));
                    // The flag is copied only after Success.
                    success = subAgentSuccess;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_136, ex));
            }
        }

        /// <summary>
        /// Copies the given paths from an opened disk to destinationPath. The paths array and
        /// destination are passed unchanged, with no validation or emptiness check in this method.
        /// </summary>
        public Data.AgentServiceReturn ItemLevelRestoreExtractFiles(string sessionToken, Host host, string virtualDiskId, string[] paths, string destinationPath, out bool success)
        {
            // success stays false on denial or error.
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Mappers.Response.Map(Data.AgentServiceReturnResult.SecurityPermissionDenied, new Exception(Language.ALTERR_AGENTSERVICE_317));

                // Local Host...
                if (host == null)
                {
                    // The local provider's boolean is returned directly.
                    success = providerFactory.ItemLevelRestoreProvider.ExtractFiles(virtualDiskId, paths, destinationPath);
                }
                // A HyperV or VMware host...
                else
                {
                    // The local variable is needed because the out parameter cannot be captured by
                    // the callback.
                    var subAgentSuccess = false;
                    var res = (SubAgentReturnResult)null;
                    var subAgentHelper = new SubAgentSubAgentServiceProxyHelper();
                    var subAgentServiceConnectionDetails = new SubAgentServiceConnectionDetails()
                    {
                        ServerAddress = host.HostAddress,
                        Password = host.AuthenticationToken
                    };
                    // Unlike the disk open, extraction uses the default timeout.
                    subAgentHelper.OpenConnection(subAgentServiceConnectionDetails, (proxy) => {
                        subAgentSuccess = proxy.ItemLevelRestoreExtractFiles(virtualDiskId, paths, destinationPath, out res);
                    });
                    // A non-Success result is rethrown with its value after "|^|" and then wrapped
                    // by the catch.
                    if (res.ReturnResult != SubAgent.Interface.Data.SubAgentServiceReturnResult.Success)
                        throw new Exception(string.Concat(Language.ALTERR_AGENTSERVICE_385, "|^|", res.ReturnResult));
                    // The flag is copied only after Success, so the Success status can still come
                    // with success false.
                    success = subAgentSuccess;
                }

                return Mappers.Response.Map(Data.AgentServiceReturnResult.Success);
            }
            catch (Exception ex)
            {
                // The cause is wrapped under this method's own localized message, as in every
                // method here.
                return Mappers.Response.Map(Data.AgentServiceReturnResult.Error, new Exception(Language.ALTERR_AGENTSERVICE_137, ex));
            }
        }

        #endregion

    }
}
