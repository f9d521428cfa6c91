/*
 * These methods make up the item-level restore part of the agent service, and every one follows
 * the same path. It checks the session token, then either forwards the request to a sub-agent over
 * a proxy connection when a Host is given, or calls the local item-level restore provider when
 * host is null. Each reports through an AgentServiceReturn plus an out value that carries the
 * actual outcome. Any exception is caught and mapped to ActionFailed, including a sub-agent result
 * other than ActionSucceeded, and the original exception is kept as the inner exception. All calls
 * identify their work by the same virtualDiskId string.
 */
#region

using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Base;
using Lannoto.Base.Logging.Settings;
using Lannoto.Base.Logging.Settings.Enum;
using Lannoto.Base.Security;
using Lannoto.Contracts;
using Lannoto.Contracts.Constants;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.Config.CloudConnectProxy;
using Lannoto.Contracts.Data.ErrorReport;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HistoryEntry;
using Lannoto.Contracts.Data.Licensing;
using Lannoto.Contracts.Data.Migration;
using Lannoto.Contracts.Data.Notification;
using Lannoto.Contracts.Data.Operation;
using Lannoto.Contracts.Data.PluginContainer;
using Lannoto.Contracts.Data.RemoteDataTransfer;
using Lannoto.Contracts.Enums;
using Lannoto.Contracts.Interface.Managers;
using Lannoto.Itp.Helper.Enterprise;
using Lannoto.Itp.VeeamSupport;
using Lannoto.Providers;
using Lannoto.Providers.CentralMonitoring.Db.Data;
using Lannoto.Providers.Config.Settings;
using Lannoto.Providers.Config.Settings.Connection;
using Lannoto.Providers.Config.Settings.Global.Security;
using Lannoto.Providers.Config.Settings.SubAgents;
using Lannoto.Providers.Config.Settings.SubAgents.Exceptions;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.Managers;
using Lannoto.Providers.RemoteDataTransfer;
using Lannoto.Providers.RemoteDataTransfer.Response;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Proxy;
using WelleRix.Contracts.Dto;
using DriveInfo = Lannoto.Contracts.Data.BackupData.DriveInfo;
using ILogger = Lannoto.Contracts.Interface.Logging.ILogger;

#endregion

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService : IAgentService
    {
        /// <summary>
        /// Extracts a directory from the virtual disk to destinationPath, remotely or locally. The
        /// returned ActionSucceeded only means no exception occurred; whether the extraction itself
        /// worked is in success, which comes from the sub-agent's out value or from the provider's
        /// boolean. ActionSucceeded with success false is therefore a possible combination.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreExtractDirectory(
            string sessionToken,
            Host host,
            string virtualDiskId,
            string path,
            string destinationPath,
            out bool success)
        {
            // An out parameter must be assigned before any return, so it starts as false; the
            // token-failure return and the catch path both leave it false.
            success = false;
            try
            {
                // The token is checked before any connection or provider call, so an invalid token
                // does no work and returns SessionTokenExpiredOrInvalid rather than ActionFailed.
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_318"));
                // A non-null host selects the sub-agent path; a null host means the restore runs
                // on this agent through providerFactory.
                if (host != null)
                {
                    // C# forbids using an out parameter inside a lambda, so the sub-agent's result
                    // is captured in this local and copied to success afterwards. It is
                    // initialised because it is read after the lambda, and the compiler cannot
                    // prove the lambda assigned it.
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn res = null;
                    // The sub-agent is reached at the host's address, and the host's
                    // AuthenticationToken is sent as the connection password.
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    // The delegate passed to OpenConnection is where the remote call happens; res
                    // and subAgentSuccess are only filled in from inside it.
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a => { res = a.ItemLevelRestoreExtractDirectory(virtualDiskId, path, destinationPath, out subAgentSuccess); });
                    // A non-success sub-agent result becomes an exception whose message is the
                    // error code, then "|^|", then the result value. The catch below wraps it as
                    // the inner exception of ALTERR_AGENTSERVICE_138, so the caller sees
                    // ActionFailed with both codes.
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_007|^|{res.ReturnResult}");
                    // Reached only when the sub-agent reported ActionSucceeded; otherwise success
                    // stays false.
                    success = subAgentSuccess;
                }
                else
                {
                    success =
                        providerFactory.ItemLevelRestoreProvider
                                       .ExtractDirectory(
                                           virtualDiskId,
                                           path,
                                           destinationPath);
                }
                // Success here means the call path completed; the out value still has to be
                // checked separately.
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                // Each method uses its own outer code (138 to 144 in this file), which tells the
                // caller which item-level restore step failed.
                return
                    Response.Map(
                        AgentServiceReturnResult.ActionFailed,
                        new Exception(
                            "ALTERR_AGENTSERVICE_138",
                            ex));
            }
        }

        /// <summary>
        /// Ends the item-level restore operation for the given virtual disk, either through the
        /// sub-agent or through the provider's EndOperation. The token, branching and error mapping
        /// are the same as for directory extraction, with codes 319 and 386 for the token and
        /// sub-agent failures.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreEndOperation(
            string sessionToken,
            Host host,
            string virtualDiskId,
            out bool success)
        {
            // Initialised first so every exit, including the early token return, leaves a defined
            // out value.
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_319"));
                if (host != null)
                {
                    // Captured local for the lambda's out argument, for the same out-parameter
                    // restriction as above.
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn res = null;
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a =>
                            {
                                res = a
                                    .ItemLevelRestoreEndOperation(
                                        virtualDiskId,
                                        out subAgentSuccess);
                            });
                    // The sub-agent's result value is embedded after "|^|" so the caller can tell
                    // which sub-agent result caused the failure.
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_386|^|{res.ReturnResult}");
                    success = subAgentSuccess;
                }
                else
                {
                    // On the local path the provider's boolean becomes success directly; no
                    // exception is raised when it returns false.
                    success =
                        providerFactory.ItemLevelRestoreProvider.EndOperation(
                            virtualDiskId);
                }
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                return
                    Response.Map(
                        AgentServiceReturnResult.ActionFailed,
                        new Exception(
                            "ALTERR_AGENTSERVICE_139",
                            ex));
            }
        }

        /// <summary>
        /// Fetches the current result of an item-level restore on a virtual disk. Progress values,
        /// completion and error text come back in ilrRes rather than in the return value. ilrRes
        /// stays null whenever the token is invalid or an exception occurs.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreGetResults(
            string sessionToken,
            Host host,
            string virtualDiskId,
            out FileLevelRestoreResult ilrRes)
        {
            // Null is the value callers receive on every non-success exit.
            ilrRes = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_320"));
                if (host != null)
                {
                    // Holds the sub-agent's out value, because ilrRes itself cannot be assigned
                    // inside the lambda.
                    FileLevelRestoreResult subAgentIlrRes = null;
                    SubAgentServiceReturn res = null;
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a =>
                            {
                                res = a
                                    .ItemLevelRestoreGetResults(
                                        virtualDiskId,
                                        out subAgentIlrRes);
                            });
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_387|^|{res.ReturnResult}");
                    // On the remote path the sub-agent's FileLevelRestoreResult object is handed
                    // back as received.
                    ilrRes = subAgentIlrRes;
                }
                else
                {
                    // On the local path the provider's result is read here; if it were null,
                    // reading its members would throw and the catch would return ActionFailed.
                    var res
                        = providerFactory.ItemLevelRestoreProvider.GetResults(
                            virtualDiskId);
                    // Six fields are copied from the provider's result into a new
                    // FileLevelRestoreResult: Completed, CurrentProgress, EndOfResult,
                    // ErrorMessage, MaxProgress and Result. Any other member the provider result
                    // might carry is not transferred.
                    ilrRes = new FileLevelRestoreResult
                    {
                        Completed = res.Completed,
                        CurrentProgress = res.CurrentProgress,
                        EndOfResult = res.EndOfResult,
                        ErrorMessage = res.ErrorMessage,
                        MaxProgress = res.MaxProgress,
                        Result = res.Result
                    };
                }
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                return
                    Response.Map(
                        AgentServiceReturnResult.ActionFailed,
                        new Exception(
                            "ALTERR_AGENTSERVICE_140",
                            ex));
            }
        }

        /// <summary>
        /// Extracts the items chosen by a ruleset to dest, optionally on a UNC share. The domain,
        /// user name and password are forwarded unchanged to whichever side does the work. The
        /// ruleset maps a string to a bool and is passed through as the same SortedList instance,
        /// without being read here.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreExtractRuleset(
            string sessionToken, Host host,string virtualDiskId,
            SortedList<string, bool> ruleset, string dest, string uncDomain,
            string uncUsername, string uncPassword, out bool success)
        {
            // Set before the try so the catch and the token check both return with success false.
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_321"));
                if (host != null)
                {
                    // The local copy of the sub-agent's out value, assigned inside the lambda and
                    // read afterwards.
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn res = null;
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a =>
                            {
                                // The remote call receives the UNC credentials as plain
                                // parameters, in the same order as the provider call below.
                                res = a
                                    .ItemLevelRestoreExtractRuleset(
                                        virtualDiskId, ruleset, dest, uncDomain,
                                        uncUsername, uncPassword, out subAgentSuccess);
                            });
                    // The sub-agent failure is reported as ALTERR_AGENTSERVICE_388, with the
                    // result value appended; it ends up wrapped under ALTERR_AGENTSERVICE_141.
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_388|^|{res.ReturnResult}");
                    success = subAgentSuccess;
                }
                else
                {
                    // The local provider returns a boolean that goes straight into success.
                    success =
                        providerFactory.ItemLevelRestoreProvider
                                       .ExtractRuleset(
                                           virtualDiskId, ruleset, dest, uncDomain,
                                           uncUsername, uncPassword);
                }
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                return
                    Response.Map(
                        AgentServiceReturnResult.ActionFailed,
                        new Exception(
                            "ALTERR_AGENTSERVICE_141",
                            ex));
            }
        }

        /// <summary>
        /// Returns a stream for one file on the virtual disk. Unlike the other methods, the out
        /// value is never null: it starts as an empty FileLevelRestoreFileStream. On failure the
        /// caller still gets that object, with FileStream left as the constructor set it.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreGetFileStream(
            string sessionToken,
            Host host,
            string virtualDiskId,
            string path,
            out FileLevelRestoreFileStream stream)
        {
            // Initialised to an object rather than null, so a caller can read stream.FileStream
            // even after a failed call.
            stream = new FileLevelRestoreFileStream();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_322"));
                if (host != null)
                {
                    // Initialised because it is read after the lambda; the sub-agent's out
                    // argument then replaces this instance.
                    var subAgentStream = new FileLevelRestoreFileStream();
                    SubAgentServiceReturn res = null;
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a =>
                            {
                                res = a
                                    .ItemLevelRestoreGetFileStream(
                                        virtualDiskId, path,
                                        out subAgentStream);
                            });
                    // Any result other than ActionSucceeded throws before stream is replaced, so
                    // the caller keeps the empty object from the start of the method.
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_389|^|{res.ReturnResult}");
                    // The remote path swaps in the sub-agent's whole object, while the local path
                    // below only sets its FileStream property.
                    stream = subAgentStream;
                }
                else
                    stream.FileStream =
                        providerFactory.ItemLevelRestoreProvider
                                       .GetFileStream(virtualDiskId, path);
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                return
                    Response.Map(
                        AgentServiceReturnResult.ActionFailed,
                        new Exception(
                            "ALTERR_AGENTSERVICE_142",
                            ex));
            }
        }

        /// <summary>
        /// Releases the file system opened for item-level restore on a virtual disk. Locally this
        /// calls the provider's DisposeFileStream; remotely it asks the sub-agent to do the same.
        /// Success reports the provider's or sub-agent's boolean.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreDisposeFilesystem(
            string sessionToken,
            Host host,
            string virtualDiskId,
            out bool success)
        {
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_323"));
                if (host != null)
                {
                    // A captured local that receives the sub-agent's out value, since success
                    // cannot be used inside the lambda.
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn res = null;
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a =>
                            {
                                res = a
                                    .ItemLevelRestoreDisposeFilesystem(
                                        virtualDiskId,
                                        out subAgentSuccess);
                            });
                    // The sub-agent failure code here is 390; it is wrapped under
                    // ALTERR_AGENTSERVICE_143 by the catch.
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_390|^|{res.ReturnResult}");
                    success = subAgentSuccess;
                }
                else
                {
                    // The provider call's boolean is passed through unchanged as success.
                    success =
                        providerFactory.ItemLevelRestoreProvider
                                       .DisposeFileStream(virtualDiskId);
                }
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                return
                    Response.Map(
                        AgentServiceReturnResult.ActionFailed,
                        new Exception(
                            "ALTERR_AGENTSERVICE_143",
                            ex));
            }
        }

        /// <summary>
        /// Sends a skip request for the given virtual disk, either to the sub-agent or to the local
        /// provider. Token failure, sub-agent failure and any exception are reported under codes
        /// 324, 393 and 144.
        /// </summary>
        public AgentServiceReturn ItemLevelRestoreSkip(string sessionToken,
            Host host, string virtualDiskId, out bool success)
        {
            // The default false covers the token-failure return and the catch path.
            success = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(
                        AgentServiceReturnResult.SessionTokenExpiredOrInvalid,
                        new Exception("ALTERR_AGENTSERVICE_324"));
                if (host != null)
                {
                    bool subAgentSuccess = false;
                    SubAgentServiceReturn res = null;
                    var connectionDetails
                        = new SubAgentServiceConnectionDetails
                        {
                            ServerAddress = host.HostAddress,
                            Password = host.AuthenticationToken
                        };
                    new ProxyHelper<ISubAgentService>()
                        .OpenConnection(
                            connectionDetails,
                            a =>
                            {
                                // Only subAgentSuccess and res are set inside the lambda; they are
                                // copied out once OpenConnection returns.
                                res = a.ItemLevelRestoreSkip(virtualDiskId,
                                    out subAgentSuccess);
                            });
                    // The sub-agent's own success flag is ignored unless its ReturnResult is
                    // ActionSucceeded.
                    if (res.ReturnResult
                        != SubAgentServiceReturnResult.ActionSucceeded)
                        throw new Exception(
                            $"ALTERR_AGENTSERVICE_393|^|{res.ReturnResult}");
                    success = subAgentSuccess;
                }
                else
                {
                    // On the local path the provider's Skip result becomes success.
                    success =
                        providerFactory.ItemLevelRestoreProvider.Skip(
                            virtualDiskId);
                }
                return Response.Map(AgentServiceReturnResult.ActionSucceeded);
            }
            catch (Exception ex)
            {
                // The caught exception stays as the inner exception, so the original cause
                // survives beneath ALTERR_AGENTSERVICE_144.
                return Response.Map(AgentServiceReturnResult.ActionFailed,
                    new Exception("ALTERR_AGENTSERVICE_144",
                        ex));
            }
        }
    }
}
