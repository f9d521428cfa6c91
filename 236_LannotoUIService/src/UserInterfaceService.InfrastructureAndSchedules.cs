/*
 * Serves the user-interface side of the agent for hosts, virtual machines, infrastructure trees,
 * archived jobs, error history, backup schedules, sandbox restore settings and retention policies.
 * Each operation sends its agent calls through Proxy with the token from the shared
 * Session.Instance. Results come back in locals captured by a lambda or in fields of a per-call
 * args object. Agent data contracts are then turned into UI briefs by the mapper classes. A status
 * other than AgentServiceReturnResult.Success becomes a null or false return, or an
 * ActionResultException. Several infrastructure reads fetch the same trio of VM summary,
 * infrastructure summary and cluster list, then add placeholder tree nodes for VMs whose host is
 * not in the infrastructure list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Web;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Proxy;
using Lannoto.Contracts.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Providers;
using Lannoto.Providers.ErrorReport;
using Lannoto.UI.Service.Exceptions;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Helpers.Wcf;
using Lannoto.UI.Service.Interface;
using Lannoto.UI.Service.Interface.Data;
using Lannoto.UI.Service.Interface.Data.HostManagement;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.UI.Service.Mappers;
using Lannoto.Agent.Interface.Proxies;

namespace Lannoto.UI.Service
{
    [ServiceBehavior(
        InstanceContextMode = InstanceContextMode.Single,
        ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360
        )
    ]
    public partial class UserInterfaceService : IUserInterfaceService
    {
        /// <summary>
        /// Reads the VM summary, infrastructure summary and cluster list in one Proxy call. Only
        /// the VM list is used: it is narrowed to the VMs on the given host.
        /// </summary>
        public List<VirtualMachineSummary> GetVirtualDisksForHost(string token, string hostId)
        {
            var targetHostId = hostId;
            // ConfiguredOnly is false, so the lambda below skips ConfigGetVirtualMachines and the
            // configured-VM list is not fetched for this call.
            var ret = new GetVirtualMachineArgs
            {
                ConfiguredOnly = false
            };

            // The lambda stores every agent status and list in fields of the request object
            // instead of in locals. The filter below reads the VM list from the value Proxy
            // returns.
            var result = Proxy(ret, (serviceProxy, request) =>
            {
                if (request.ConfiguredOnly) { serviceProxy.ConfigGetVirtualMachines(Session.Instance.SessionToken, out request.ConfiguredVirtualMachines); }

                // An empty ClusterVmIdentifier list is sent to the agent. All narrowing by host
                // happens locally afterwards.
                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);
            });

            // A VM is kept only when its HostId equals hostId under ordinal string equality and
            // its HostLabel is neither null nor empty. Example: for hostId "h1", the entries
            // (h1,"alpha"), (h1,"") and (h2,"beta") reduce to just the first.
            var hostVirtualMachines = result.SummaryVirtualMachines.Where(
                    x => x.HostId == targetHostId
                    && !string.IsNullOrEmpty(x.HostLabel)
                    )
                .ToList()
            ;

            return hostVirtualMachines;
        }

        /// <summary>
        /// Chooses an authentication mapping and encrypts the supplied account under that mapping's
        /// profile key. It then reads the summary data and builds a single SummaryHostBrief for the
        /// host id it keys on.
        /// </summary>
        [ConnectionScope]
        public SummaryHostBrief AddHost(string name, string account, string password, HostType platform)
        {
            NetworkCredential credentials = null;

            AuthenticationMapping authMapping;
            // The mapping is chosen in a fixed order: the local system account when the session
            // runs as local system, otherwise the Anonymous mapping if the context has one,
            // otherwise the first entry of Mappings. First throws when Mappings is empty and
            // neither earlier case applies.
            if (Lannoto.Helpers.Utilities.SessionIsLocalSystem())
            {
                authMapping = AuthenticationMapping.LocalSystemAccount;
            }
            else if (Session.Instance.Context.Mappings.ContainsKey(AuthenticationScheme.Anonymous))
            {
                authMapping = Session.Instance.Context.Mappings[AuthenticationScheme.Anonymous];
            }
            else
            {
                authMapping = Session.Instance.Context.Mappings.First().Value;
            }
            // The third NetworkCredential argument is the domain, so the context's InteractiveUser
            // becomes the credential's domain part.
            credentials = new NetworkCredential(account, password, Session.Instance.Context.InteractiveUser);

            // The model holds the credentials in encrypted form. They are produced from the
            // runtime EncryptionContext and the chosen mapping's UserProfileKey.
            var argsModel = new ArgsModel
            {
                NewHostName = name,
                NewHostPlatform = platform,
                NewHostAccount = NetworkCredentialHelpers.EncryptCredentials(Session.Instance.Context.RuntimeConfiguration.EncryptionContext, authMapping.UserProfileKey, credentials)
            };

            var addResult = new AgentServiceReturn {ReturnResult = AgentServiceReturnResult.Success};

            var getParams = new GetVirtualMachineArgs
            {
                ConfiguredOnly = false
            };
            // Same read as GetVirtualDisksForHost. Here the second argument is a callback that
            // throws AgentException.
            var result = Proxy(getParams, (serviceProxy, request) =>
            {
                if (request.ConfiguredOnly) { serviceProxy.ConfigGetVirtualMachines(Session.Instance.SessionToken, out request.ConfiguredVirtualMachines); }

                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);

            }, () => { throw new AgentException(); });

            var targetHostId = addResult.NewHostId;

            var hostVirtualMachines = result.SummaryVirtualMachines.Where(
                    x => x.HostId == targetHostId
                )
                .ToList()
            ;

            // ConfiguredVirtualMachines is passed to the mapper as the args object holds it.
            // ConfiguredOnly is false, so the lambda did not request that list.
            var hostSummary = HostGetMapper.MapForVirtualMachine(result, targetHostId, result.ConfiguredVirtualMachines);
            // After RemoveAll only entries with the new host id remain, and one fresh brief is
            // appended. Index 0 is therefore the mapper's own entry for that id when one existed,
            // and the appended brief otherwise.
            hostSummary.SummaryHosts.RemoveAll(x => x.Id != addResult.NewHostId);
            hostSummary.SummaryHosts.Add(new SummaryHostBrief
            {
                Id = addResult.NewHostId,
                Label = name,
                ClusterId = result.Clusters.Where(x => x.ID == addResult.NewHostId).Select(x => x.ID).FirstOrDefault(),
                Status = InfrastructureStatus.Available.ToString(),
                WarningStatus = InfrastructureWarningStatus.None.ToString(),
            });

            return hostSummary.SummaryHosts[0];
        }

        public SummaryHosts GetCluster(string clusterId, bool configuredOnly, string workingClusterId = null)
        {
            IEnumerable<HostCluster> clusters = null;
            IEnumerable<Lannoto.Contracts.Data.Config.VirtualMachine> configuredVirtualMachines = null;
            IEnumerable<VirtualMachineSummary> summaryVirtualMachines = null;
            IEnumerable<InfrastructureSummary> summaryInfrastructure = null;
            AgentServiceReturn summaryResult = null;
            AgentServiceReturn infrastructureResult = null;
            AgentServiceReturn clusterResult = null;

            // When configuredOnly is true, the configured-VM list is read first. The VM summary,
            // infrastructure summary and cluster reads then follow in that order, each writing to
            // a captured local.
            Proxy(serviceProxy =>
            {
                if (configuredOnly) { serviceProxy.ConfigGetVirtualMachines(Session.Instance.SessionToken, out configuredVirtualMachines); }

                summaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out summaryVirtualMachines);
                infrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref summaryInfrastructure);
                clusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref clusters, ClusterType.None);
            });

            return null;
        }

        /// <summary>
        /// Delegates to GetCluster with no cluster id and configuredOnly false, and returns its
        /// result unchanged.
        /// </summary>
        public SummaryHosts GetInfrastructureSummary()
        {
            var result = GetCluster(null, false);
            return result;
        }

        /// <summary>
        /// Sends a one-element array holding the host id to ConfigDeleteHosts and reports whether
        /// the agent accepted it.
        /// </summary>
        public bool RemoveHost(string hostId)
        {
            var ret = new ArgsModel
            {
                HostId = hostId
            };
            AgentServiceReturn deleteResult = null;

            var exceptionResult = Proxy(ret, (serviceProxy, request) =>
            {
                // This deletes a single host by id. The method returns true only when the agent
                // reports success.
                deleteResult = serviceProxy.ConfigDeleteHosts(Session.Instance.SessionToken, new[] { request.HostId });
                return deleteResult;
            }, () => { throw new AgentException(); });

            // The status is read from the captured deleteResult, not from Proxy's return value. If
            // the lambda never assigned it, the method answers false.
            return deleteResult != null && deleteResult.ReturnResult == AgentServiceReturnResult.Success;
        }

        public bool RemoveVirtualMachine(string clusterId, string virtualMachineSystemId)
        {
            AgentServiceReturn delete = null;
            var success = false;
            // Exactly one cluster/VM identifier pair is sent. success is passed by ref, so the
            // agent's flag lands in the local checked below.
            Proxy(serviceProxy =>
            {
                delete = serviceProxy.ConfigDeleteVirtualMachine(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>
                {
                    new Lannoto.Contracts.Data.Config.ClusterVmIdentifier
                    {
                        ClusterId = clusterId,
                        VirtualMachineSystemId = virtualMachineSystemId
                    }
                }, ref success);
            }, () => { throw new AgentException();});

            // True is returned only when the agent reports success and sets the success flag.
            return delete != null && delete.ReturnResult == AgentServiceReturnResult.Success && success;
        }

        /// <summary>
        /// Fetches one page of archived operations and maps it, with paging totals, into
        /// ArchivedOperations.
        /// </summary>
        public ArchivedOperations GetArchived(int pageNumber, int pageSize, string filter, string orderBy, string orderDir)
        {
            // The UI context's HostType is converted to the config HostType enum by numeric value
            // for the agent call. The mapper below still receives the original UI-side value.
            var hostType = (Lannoto.Contracts.Data.Config.HostType)Session.Instance.Context.UiContext.HostType;

            var optionsObj = new Lannoto.Contracts.Data.HostManagement.ArchivedOperationsQueryParameters
            {
                Filter = filter,
                PageNumber = pageNumber,
                PageSize = pageSize,
                OrderBy = orderBy,
                OrderDir = orderDir
            };

            // Both totals start at 0 and are passed by ref. They stay 0 unless the agent writes
            // them, and the mapper combines them with pageSize and pageNumber to describe the
            // page.
            int totalRecords = 0;
            int totalRecordsDisplay = 0;
            IEnumerable<ArchivedJob> archivedJobs = null;
            AgentServiceReturn archivedJobsResult = null;

            Proxy(serviceProxy =>
            {
                archivedJobsResult = serviceProxy.GetArchivedOperations(Session.Instance.SessionToken, optionsObj, ref archivedJobs, ref totalRecords, ref totalRecordsDisplay, hostType);
            }, () => { throw new AgentException(); });

            var mappedResult = ArchivedOperationsMapper.Map(pageSize, pageNumber, archivedJobsResult, archivedJobs, totalRecords, totalRecordsDisplay, Session.Instance.Context.UiContext.HostType);
            return mappedResult;
        }
        /// <summary>
        /// Same paging flow as GetArchived, but for error messages.
        /// </summary>
        public Contracts.Data.Messages.ErrorMessages GetErrorHistory(int pageNumber, int pageSize, string filter, string orderBy, string orderDir)
        {
            // DaysToRetrieve is fixed at 7 whatever the caller passes. Only filter, paging and
            // ordering come from the arguments.
            var optionsObj = new Lannoto.Contracts.Data.HostManagement.ErrorHistoryQueryParameters
            {
                Filter = filter,
                DaysToRetrieve = 7,
                PageNumber = pageNumber,
                PageSize = pageSize,
                OrderBy = orderBy,
                OrderDir = orderDir
            };

            int totalRecords = 0;
            int totalRecordsDisplay = 0;
            IEnumerable<ErrorMessage> errorMessages = null;
            AgentServiceReturn errorHistoryResult = null;

            Proxy(serviceProxy =>
            {
                errorHistoryResult = serviceProxy.GetErrorHistory(Session.Instance.SessionToken, optionsObj, ref errorMessages, ref totalRecords, ref totalRecordsDisplay);
            }, () => { throw new AgentException();});

            var mappedResult = ErrorHistoryMapper.Map(pageSize, pageNumber, errorHistoryResult, errorMessages, totalRecords, totalRecordsDisplay);
            return mappedResult;
        }

        /// <summary>
        /// Loads one backup schedule by id together with a dictionary from schedules to their
        /// virtual machines. The final false argument differs from the true passed by
        /// GetBackupScheduleList.
        /// </summary>
        public BackupScheduleBrief GetBackupSchedule(string id)
        {
            Dictionary<Lannoto.Contracts.Data.Config.BackupSchedule, List<Lannoto.Contracts.Data.Config.VirtualMachine>> subscriptions = null;
            Lannoto.Contracts.Data.Config.BackupSchedule backupSchedule = null;
            AgentServiceReturn schedulesResult = null;

            Proxy(serviceProxy =>
            {
                schedulesResult = serviceProxy.ConfigGetBackupSchedule(
                    Session.Instance.SessionToken,
                    id,
                    ref backupSchedule,
                    ref subscriptions,
                    false
                );
            }, () => { throw new AgentException(); });

            // A non-success status yields null rather than an exception. CreateBackupSchedule and
            // UpdateBackupSchedule hand this value straight back to their callers.
            return schedulesResult.ReturnResult != AgentServiceReturnResult.Success ?
                null :
                Mappers.BackupScheduleMapper.Map(backupSchedule, subscriptions, logProvider)
            ;
        }

        /// <summary>
        /// Lists the virtual machines subscribed to a schedule id. A non-success status yields
        /// null.
        /// </summary>
        public List<SubscribedVirtualMachine> GetBackupScheduleSubscribers(string id)
        {
            IEnumerable<Lannoto.Contracts.Data.Config.VirtualMachine> virtualMachines = null;
            AgentServiceReturn schedulesResult = null;

            Proxy(serviceProxy =>
            {
                schedulesResult = serviceProxy.ConfigGetSubscribers(
                    Session.Instance.SessionToken,
                    id,
                    ref virtualMachines
                );
            }, () => { throw new AgentException(); });

            return schedulesResult.ReturnResult != AgentServiceReturnResult.Success ?
                null :
                Mappers.BackupScheduleMapper.Map(virtualMachines)
            ;
        }

        /// <summary>
        /// Loads every backup-type schedule, or only enabled ones when enabledOnly is true, and
        /// maps each one to a brief.
        /// </summary>
        public List<BackupScheduleItemBrief> GetBackupScheduleList(bool enabledOnly)
        {
            IEnumerable<Lannoto.Contracts.Data.Config.BackupSchedule> backupScheduleList = null;
            Dictionary<Lannoto.Contracts.Data.Config.BackupSchedule, List<Lannoto.Contracts.Data.Config.VirtualMachine>> subscriptions = null;
            AgentServiceReturn schedulesResult = null;

            Proxy(serviceProxy =>
            {
                schedulesResult = serviceProxy.ConfigGetSchedules(
                    Session.Instance.SessionToken,
                    enabledOnly,
                    JobOperationType.Backup,
                    ref backupScheduleList,
                    ref subscriptions,
                    true
                );
            }, () => { throw new AgentException(); });

            // Each schedule is mapped together with the whole subscriptions dictionary and the
            // service's logProvider. The output list keeps the agent's order.
            return schedulesResult.ReturnResult != AgentServiceReturnResult.Success ?
                null :
                backupScheduleList.Select(
                    backupSchedule => Mappers.BackupScheduleMapper.Map(backupSchedule, subscriptions, logProvider)
                    ).ToList()
            ;
        }

        /// <summary>
        /// Validates the brief, creates the schedule only if no matching one exists, and then reads
        /// the stored schedule back.
        /// </summary>
        public BackupScheduleBrief CreateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            // A null or empty BackupIntervalRaw is rejected as FormInvalid before any mapping or
            // agent call takes place.
            if (string.IsNullOrEmpty(backupScheduleItemBrief.BackupIntervalRaw))
            {
                throw new ActionResultException
                {
                    Code = ActionResultType.FormInvalid,
                    ActionResult = new ActionResult
                    {
                        ActionResultType = ActionResultType.FormInvalid,
                        UserContent = ActionResultType.FormInvalid.ToStringWithCode()
                    }
                };
            }

            // The brief is mapped once and wrapped in a one-element list. The existence check and
            // the create call therefore see the same object.
            var backupSchedule = Mappers.BackupScheduleMapper.Map(backupScheduleItemBrief);
            IEnumerable<string> scheduleIds = null;
            string existingScheduleId = null;
            AgentServiceReturn existsResult = null;
            AgentServiceReturn result = null;

            var mappedBackupSchedules = new List<Lannoto.Contracts.Data.Config.BackupSchedule>
            {
                backupSchedule
            };

            // Both agent calls run in one Proxy lambda, so the create only happens within the same
            // call that performed the check.
            Proxy(serviceProxy =>
            {
                existsResult = serviceProxy.ConfigBackupScheduleExists(
                    Session.Instance.SessionToken,
                    mappedBackupSchedules.First(),
                    ref existingScheduleId
                );

                // Creation needs both a successful check and an empty existingScheduleId. Example:
                // if the check returns id "s7", the create is skipped, result stays null, and the
                // exception below is thrown.
                if (existsResult.ReturnResult == AgentServiceReturnResult.Success && String.IsNullOrEmpty(existingScheduleId))
                {
                    result = serviceProxy.ConfigCreateBackupSchedules(
                        Session.Instance.SessionToken,
                        mappedBackupSchedules,
                        ref scheduleIds
                    );
                }
            }, () => { throw new AgentException(); });

            // Every path that leaves result null or unsuccessful is reported as ScheduleExists.
            // That includes a failed existence check, an existing match, and a failed create.
            if (result == null || result.ReturnResult != AgentServiceReturnResult.Success)
            {
                throw new ActionResultException
                {
                    Code = ActionResultType.ScheduleExists.ToActionResultType(),
                    ActionResult = new ActionResult
                    {
                        ActionResultType = ActionResultType.ScheduleExists.ToActionResultType(),
                        UserContent = ActionResultType.ScheduleExists.ToStringWithCode()
                    }
                };
            }

            // Exactly one schedule was sent, so the first returned id is the new one. The response
            // is the agent's stored view of it, and it is null if that read fails.
            return GetBackupSchedule(scheduleIds.First());
        }

        /// <summary>
        /// Updates a schedule only when no other schedule matches it, then reads the stored
        /// schedule back by the brief's Id.
        /// </summary>
        public BackupScheduleBrief UpdateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            AgentServiceReturn existsResult = null;
            AgentServiceReturn result = null;
            string existingScheduleId = null;

            Proxy(serviceProxy =>
            {
                existsResult = serviceProxy.ConfigBackupScheduleExists(
                   Session.Instance.SessionToken,
                   Mappers.BackupScheduleMapper.Map(backupScheduleItemBrief),
                   ref existingScheduleId
               );

                // A failed existence check leaves result null, which leads to the ScheduleExists
                // exception below.
                if (existsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // The update is allowed when nothing matches or the match is this same
                    // schedule. Example: with brief Id "s1", a returned id "s1" or an empty one
                    // proceeds, while "s2" blocks the update.
                    if (String.IsNullOrEmpty(existingScheduleId) || existingScheduleId == backupScheduleItemBrief.Id)
                    {
                        bool updatedBackupSchedule;
                        // The brief is mapped a second time for the update. This is a separate
                        // object from the one used in the existence check.
                        result = serviceProxy.ConfigUpdateBackupSchedules(
                            Session.Instance.SessionToken,
                            new List<Lannoto.Contracts.Data.Config.BackupSchedule>
                            {
                                Mappers.BackupScheduleMapper.Map(backupScheduleItemBrief)
                            },
                            out updatedBackupSchedule
                        );
                    }
                }
            }, () => { throw new AgentException(); });

            if (result == null || result.ReturnResult != AgentServiceReturnResult.Success)
            {
                throw new ActionResultException
                {
                    Code = ActionResultType.ScheduleExists.ToActionResultType(),
                    ActionResult = new ActionResult
                    {
                        ActionResultType = ActionResultType.ScheduleExists.ToActionResultType(),
                        UserContent = ActionResultType.ScheduleExists.ToStringWithCode()
                    }
                };
            }

            // Returns the schedule as the agent now stores it, or null if that read fails.
            return GetBackupSchedule(backupScheduleItemBrief.Id);
        }

        /// <summary>
        /// Same flow as GetBackupSchedule, for a sandbox restore setting and its subscribed VMs.
        /// </summary>
        public SandboxRestoreSettingBrief GetSandboxRestoreSetting(string id)
        {
            Dictionary<Lannoto.Contracts.Data.Config.SandboxRestoreSetting, List<Lannoto.Contracts.Data.Config.VirtualMachine>> subscriptions = null;
            Lannoto.Contracts.Data.Config.SandboxRestoreSetting sandboxRestoreSetting = null;
            AgentServiceReturn schedulesResult = null;

            Proxy(serviceProxy =>
            {
                schedulesResult = serviceProxy.ConfigGetSandboxRestoreSettingSchedule(
                    Session.Instance.SessionToken,
                    id,
                    ref sandboxRestoreSetting,
                    ref subscriptions,
                    false
                );
            }, () => { throw new AgentException(); });

            return schedulesResult.ReturnResult != AgentServiceReturnResult.Success ?
                null :
                Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSetting, subscriptions, logProvider)
            ;
        }

        /// <summary>
        /// Loads all sandbox restore settings with their subscriptions and maps each to a brief.
        /// </summary>
        public List<SandboxRestoreSettingBrief> GetSandboxRestoreSettingList()
        {
            IEnumerable<Lannoto.Contracts.Data.Config.SandboxRestoreSetting> sandboxRestoreSettings = null;
            Dictionary<Lannoto.Contracts.Data.Config.SandboxRestoreSetting, List<Lannoto.Contracts.Data.Config.VirtualMachine>> subscriptions = null;
            AgentServiceReturn sandboxRestoreSettingsResult = null;

            Proxy(serviceProxy =>
            {
                sandboxRestoreSettingsResult = serviceProxy.ConfigGetSandboxRestoreSettings(
                    Session.Instance.SessionToken,
                    ref sandboxRestoreSettings,
                    ref subscriptions,
                    true
                );
            }, () => { throw new AgentException(); });

            // Unlike GetBackupScheduleList, a failed read throws instead of returning null. The
            // message is looked up in the LibraryErrors resource by Failed's string without code.
            if (sandboxRestoreSettingsResult.ReturnResult != AgentServiceReturnResult.Success)
            {
                throw new ActionResultException()
                {
                    ActionResult = new ActionResult()
                    {
                        ActionResultType = ActionResultType.Failed,
                        UserContent = Lannoto.Resources.Strings.ActionResults.LibraryErrors[ActionResultType.Failed.ToStringWithoutCode()]
                    }
                };
            }

            // Each setting is mapped with the whole subscriptions dictionary and logProvider, in
            // the agent's order.
            return sandboxRestoreSettings.Select(
                    backupSchedule => Mappers.SandboxRestoreSettingMapper.Map(backupSchedule, subscriptions, logProvider)
                ).ToList()
            ;
        }

        /// <summary>
        /// Same check-then-create flow as CreateBackupSchedule. The agent also reports ids for
        /// settings and backup schedules, but the response is built from the local object instead
        /// of a fresh read.
        /// </summary>
        public SandboxRestoreSettingBrief CreateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            var sandboxRestoreSetting = Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief);
            IEnumerable<string> sandboxRestoreSettingsId = null;
            IEnumerable<string> backupScheduleIds = null;
            string existingScheduleId = null;
            AgentServiceReturn existsResult = null;
            AgentServiceReturn result = null;

            var mappedSanboxRestoreSettings = new List<Lannoto.Contracts.Data.Config.SandboxRestoreSetting>
            {
                sandboxRestoreSetting
            };

            // The existence check and the create share one Proxy lambda, in the same way as for
            // backup schedules.
            Proxy(serviceProxy =>
            {
                existsResult = serviceProxy.ConfigSandboxRestoreSettingExists(
                    Session.Instance.SessionToken,
                    mappedSanboxRestoreSettings.First(),
                    ref existingScheduleId
                );

                // Creation requires a successful check with an empty existing id. Any other
                // outcome leaves result null and triggers ScheduleExists below.
                if (existsResult.ReturnResult == AgentServiceReturnResult.Success && String.IsNullOrEmpty(existingScheduleId))
                {
                    result = serviceProxy.ConfigCreateSandboxRestoreSettings(
                        Session.Instance.SessionToken,
                        mappedSanboxRestoreSettings,
                        ref sandboxRestoreSettingsId,
                        ref backupScheduleIds
                    );
                }
            }, () => { throw new AgentException(); });

            if (result == null || result.ReturnResult != AgentServiceReturnResult.Success)
            {
                throw new ActionResultException
                {
                    Code = ActionResultType.ScheduleExists.ToActionResultType(),
                    ActionResult = new ActionResult
                    {
                        ActionResultType = ActionResultType.ScheduleExists.ToActionResultType(),
                        UserContent = ActionResultType.ScheduleExists.ToStringWithCode()
                    }
                };
            }

            // The return value is mapped back from the local object once the create call has
            // succeeded.
            return Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSetting);
        }

        /// <summary>
        /// Same guarded update as UpdateBackupSchedule, applied to sandbox restore settings.
        /// </summary>
        public SandboxRestoreSettingBrief UpdateSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            AgentServiceReturn existsResult = null;
            AgentServiceReturn result = null;
            string existingsandboxRestoreSettingId = null;
            bool updatedSandboxRestoreSetting = false;

            Proxy(serviceProxy =>
            {
                existsResult = serviceProxy.ConfigSandboxRestoreSettingExists(
                   Session.Instance.SessionToken,
                   Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief),
                   ref existingsandboxRestoreSettingId
               );

                // A failed existence check leaves result null, which leads to the ScheduleExists
                // exception below.
                if (existsResult.ReturnResult == AgentServiceReturnResult.Success)
                {
                    // The update proceeds when no setting matches or the match carries this
                    // brief's own Id. A match on any other id leaves result null.
                    if (String.IsNullOrEmpty(existingsandboxRestoreSettingId) || existingsandboxRestoreSettingId == sandboxRestoreSettingBrief.Id)
                    {
                        result = serviceProxy.ConfigUpdateSandboxRestoreSettings(
                            Session.Instance.SessionToken,
                            new List<Lannoto.Contracts.Data.Config.SandboxRestoreSetting>
                            {
                                Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief)
                            },
                            ref updatedSandboxRestoreSetting
                        );
                    }
                }

            }, () => { throw new AgentException(); });

            if (result == null || result.ReturnResult != AgentServiceReturnResult.Success)
            {
                throw new ActionResultException
                {
                    Code = ActionResultType.ScheduleExists.ToActionResultType(),
                    ActionResult = new ActionResult
                    {
                        ActionResultType = ActionResultType.ScheduleExists.ToActionResultType(),
                        UserContent = ActionResultType.ScheduleExists.ToStringWithCode()
                    }
                };
            }

            // The returned brief is rebuilt from the input once the update has succeeded.
            return Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief);
        }

        /// <summary>
        /// Maps the brief to a contract object and asks the agent to delete it as a one-element
        /// list.
        /// </summary>
        public bool DeleteSandboxRestoreSetting(SandboxRestoreSettingBrief sandboxRestoreSettingBrief)
        {
            AgentServiceReturn result = null;
            bool deletedSandboxRestoreSettings = false;

            Proxy(serviceProxy =>
            {
                result = serviceProxy.ConfigDeleteSandboxRestoreSettings(
                    Session.Instance.SessionToken,
                    new List<Lannoto.Contracts.Data.Config.SandboxRestoreSetting>
                    {
                        Mappers.SandboxRestoreSettingMapper.Map(sandboxRestoreSettingBrief)
                    },
                    ref deletedSandboxRestoreSettings
                );
            }, () => { throw new AgentException(); });

            // True is returned only when the agent reports success and sets the deleted flag.
            return result != null && result.ReturnResult == AgentServiceReturnResult.Success && deletedSandboxRestoreSettings;
        }

        /// <summary>
        /// Combines the agent's retention policies with per-VM retention days to set ModifiedDays
        /// and IsImmutable on each policy before mapping them to briefs.
        /// </summary>
        public GetRetentionPoliciesResult GetRetentionPolicies()
        {
            List<Lannoto.Contracts.Data.Config.RetentionPolicy> policies = null;
            IEnumerable<VirtualMachineSummary> summaryList = null;
            AgentServiceReturn vmsResult = null;

            // result starts as Success and is replaced by the policies call's status. Only that
            // status is copied into ReturnResult at the end; the VM summary call's status is not
            // part of it.
            var result = new AgentServiceReturn { ReturnResult = AgentServiceReturnResult.Success };
            Proxy(serviceProxy =>
            {
                result = serviceProxy.ConfigGetAllAvailableRetentionPolicies(
                    Session.Instance.SessionToken,
                    ref policies
                );
            }, () => { throw new AgentException(); });

            // A second, separate Proxy call fetches the VM summary list that the loops below group
            // by RetentionDays.
            Proxy(serviceProxy =>
            {
                vmsResult = serviceProxy.GetVirtualMachineSummary(
                    Session.Instance.SessionToken,
                    new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(),
                    out summaryList
                );
            }, () => { throw new AgentException(); });

            // For each distinct VM RetentionDays value, every primary policy with a different day
            // count gets that group's VM count, and later groups overwrite earlier ones. Example:
            // VMs at 7, 7, 30 and primary policies 7, 30, 90. Group 7 (2 VMs) sets 30 and 90 to 2,
            // then group 30 (1 VM) sets 7 and 90 to 1. The result is 7→1, 30→2, 90→1.
            foreach (var grp in summaryList.GroupBy(t => t.RetentionDays))
            {
                var primaryPolicy = grp.Key;
                foreach (var policy in policies.Where(x => x.RetentionDays != primaryPolicy && x.IsPrimary))
                {
                    policy.ModifiedDays = grp.Count();
                    policy.IsImmutable = false;
                }
            }

            // The same overwrite pass, grouped by VM RetentionDays again, is applied to
            // non-primary policies. Both loops also reset IsImmutable to false on every policy
            // they touch.
            foreach (var grp in summaryList.GroupBy(t => t.RetentionDays))
            {
                var secondaryPolicy = grp.Key;
                foreach (var policy in policies.Where(x => x.RetentionDays != secondaryPolicy && !x.IsPrimary))
                {
                    policy.ModifiedDays = grp.Count();
                    policy.IsImmutable = false;
                }
            }

            // A policy becomes immutable when more than one VM uses its day count as primary or
            // secondary retention. Example: policy 7 with VMs at (7,30), (14,7) and (30,30) counts
            // 2 and is marked immutable. This pass runs last, so it overrides the resets above.
            foreach (var pol in policies)
            {
                if (summaryList.Where(x => x.RetentionDays == pol.RetentionDays || x.SecondaryRetentionDays == pol.RetentionDays).Count() > 1)
                {
                    pol.IsImmutable = true;
                }
            }

            // Each contract policy becomes a RetentionPolicyBrief. The agent status is cast to
            // ReturnEnum by numeric value, and the full error text is carried for logging.
            return new GetRetentionPoliciesResult
            {
                RetentionPolicies = policies.Select(x =>
                {
                    return new RetentionPolicyBrief()
                    {
                        Id = x.Id,
                        FriendlyText = x.RetentionDisplay,
                        ModifiedDays = x.ModifiedDays,
                        IsImmutable = x.IsImmutable,
                        IsPrimary = x.IsPrimary,
                        RetentionDays = x.RetentionDays
                    };
                }).ToList(),

                ReturnResult = new ReturnResult()
                {
                    AgentResult = (ReturnEnum)result.ReturnResult,
                    FullErrorForLogging = result.FullErrorForLogging
                }
            };
        }

        /// <summary>
        /// Returns the display texts of the informal retention list, minus every day count the
        /// agent reports. The secondary flag is passed through to the agent.
        /// </summary>
        public List<string> GetBackupRetentionPolicies(bool secondary)
        {
            IEnumerable<int> policies = null;
            AgentServiceReturn result = null;

            Proxy(serviceProxy =>
            {
                result = serviceProxy.ConfigGetAvailableBackupRetentionPolicies(Session.Instance.SessionToken, ref policies, secondary);
            }, () => { throw new AgentException(); });

            // The full informal list, built with argument true, is the starting set before
            // removals.
            IEnumerable<KeyValuePair<int, string>> retentionOptions = VirtualMachine.InformalListOfRetentionPolicies(true);

            foreach (var policy in policies)
            {
                // Each pass wraps another lazy Where around the sequence, and the sequence is only
                // evaluated by the Select below. Example: keys 7, 14 and 30 with agent values [14]
                // leave the texts for 7 and 30.
                retentionOptions = retentionOptions.Where(x => !(x.Key == policy));
            }

            return retentionOptions.Select(x => x.Value).ToList();
        }

        /// <summary>
        /// Builds its list from the informal retention list, minus the minimum retention days of a
        /// default VirtualMachine and a default BackupSettings.
        /// </summary>
        public List<string> GetSecondaryPolicies()
        {
            IEnumerable<int> policies = null;

            var vm = new VirtualMachine();
            var bs = new BackupSettings();
            // The agent is asked for secondary policies. The returned list is built only from the
            // informal list and removeOptions.
            var result = Proxy(new ArgsModel { }, (serviceProxy, request) =>
            {
                return serviceProxy.ConfigGetAvailableBackupRetentionPolicies(Session.Instance.SessionToken, ref policies, true);
            }, () => { throw new AgentException(); });

            List<string> ret = new List<string>();

            // The three minimums are read from freshly constructed objects, so they are those
            // types' default values. Duplicate values among them make no difference to Contains.
            var removeOptions = new List<int>
            {
                { vm.MinimumRetentionDays },
                { bs.MinimumRetentionDays },
                { bs.SecondaryMinimumRetentionDays },
            };

            foreach (var pol in VirtualMachine.InformalListOfRetentionPolicies().Where(x => !removeOptions.Contains(x.Key)))
            {
                ret.Add(pol.Value);
            }

            return ret;
        }

        /// <summary>
        /// Returns a default BackupSettingsBrief unless the host collection was read successfully.
        /// </summary>
        public BackupSettingsBrief GetBackupSettings()
        {
            var backupSettingsBrief = new BackupSettingsBrief();

            Lannoto.Contracts.Data.Config.HostSettingCollection hostCollection;
            var hostResult = VmSettings.getHostCollection(out hostCollection);

            List<Lannoto.Contracts.Data.HostManagement.VirtualDisk> virtualDisks;
            var discoveryResult = VmSettings.getVmCollection(out virtualDisks);

            // When both reads succeed, disks and hosts are mapped together. When only the host
            // read succeeds, null is mapped in place of the disks. When the host read fails, the
            // empty brief built above is returned.
            if (discoveryResult.ReturnResult == AgentServiceReturnResult.Success && hostResult.ReturnResult == AgentServiceReturnResult.Success)
            {
                backupSettingsBrief = Mappers.BackupSettingsMapper.Map(virtualDisks, hostCollection);
            }
            else if (hostResult.ReturnResult == AgentServiceReturnResult.Success)
            {
                backupSettingsBrief = Mappers.BackupSettingsMapper.Map(null, hostCollection);
            }
            return backupSettingsBrief;
        }

        /// <summary>
        /// Makes two Proxy calls that share one args object. The first fills VirtualMachineSummary
        /// and the second fills the lists used below to build a brief.
        /// </summary>
        public SummaryVirtualMachine GetVirtualMachine(string clusterId, string vmToken)
        {
            var args = new ArgsModel();
            var result = Proxy(args, (serviceProxy, request) =>
            {
                // This call fills VirtualMachineSummary, whose HostId and ClusterId drive both
                // filters below.
                request.SummaryResult = serviceProxy.GetVirtualMachine(Session.Instance.SessionToken, out request.VirtualMachineSummary);
            }, () => { throw new AgentException(); });

            var virtualMachineSummary = result.VirtualMachineSummary;

            // The same args instance is reused, so the VirtualMachineSummary filled above is still
            // present on it.
            var summaryResult = Proxy(args, (serviceProxy, request) =>
            {
                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);
            }, () => { throw new AgentException(); });

            // Despite its name, summaryHosts holds VM summaries from every host except the one
            // this VM runs on.
            var summaryHosts = summaryResult.SummaryVirtualMachines.Where(
                    x => x.HostId != virtualMachineSummary.HostId
                    )
                .ToList()
            ;

            // Only clusters whose ID equals the VM's ClusterId are passed to the mapper.
            List<HostCluster> hostClusters = summaryResult.Clusters.Where(
                    x => x.ID == virtualMachineSummary.ClusterId
                    )
                .ToList()
            ;

            return SummaryMapper.MapToBrief(virtualMachineSummary, summaryResult.ConfiguredVirtualMachines, hostClusters, summaryResult.SummaryInfrastructure, summaryHosts);
        }

        /// <summary>
        /// Fetches the usual three lists, but only the infrastructure summary is mapped into host
        /// briefs.
        /// </summary>
        public List<HostBrief> GetHostInfo(string clusterId)
        {
            var args = new ArgsModel();
            var result = Proxy(args, (serviceProxy, request) =>
            {
                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);

            }, () => { throw new AgentException(); });

            return Mappers.SummaryMapper.MapHostBrief(result.SummaryInfrastructure);
        }

        /// <summary>
        /// Builds the cluster tree from the infrastructure summary. It adds placeholder nodes for
        /// VMs whose cluster/host pair has no infrastructure entry.
        /// </summary>
        public List<ClusterBrief> GetInfrastructure()
        {
            var args = new ArgsModel();
            var result = Proxy(args, (serviceProxy, request) =>
            {
                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);

            }, () => { throw new AgentException(); });

            var summaryInfrastructureList = result.SummaryInfrastructure;
            // An orphan is a VM whose ClusterId and HostId pair matches no infrastructure entry.
            // ToList fixes this set before any placeholder is added below.
            var orphans = result.SummaryVirtualMachines.Where(x =>
                !summaryInfrastructureList.Any(
                    y => x.ClusterId == y.ClusterId && x.HostId == y.HostId
                )).ToList();

            // Each orphan VM adds its own nodes. Two VMs on the same unlisted host therefore
            // produce two sets of entries.
            foreach (var orphan in orphans)
            {
                // Orphans whose ClusterId matches no known cluster are left out of the tree
                // entirely.
                if ((!result.Clusters.Any(x => x.ID == orphan.ClusterId)))
                {
                    continue;
                }
                // Single throws if more than one cluster carries this ID.
                var cluster = result.Clusters.Single(x => x.ID == orphan.ClusterId);
                // This checks for a node in the orphan's cluster whose type is FailoverClusterHost
                // when that node's platform is HyperV, and HypervCluster otherwise.
                // summaryInfrastructureList is the same list, so nodes added for earlier orphans
                // take part in this check.
                if (result.SummaryInfrastructure.Any(x => x.ClusterId == orphan.ClusterId && x.NodeType == ((x.Platform == Lannoto.Contracts.Data.Config.HostType.HyperV) ? NodeType.FailoverClusterHost : NodeType.HypervCluster)))
                {
                    // The placeholder's node type comes from the cluster's platform:
                    // FailoverClusterHost for HyperV, HypervCluster otherwise. It hangs directly
                    // under the cluster id.
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId,
                        NodeType = ((Lannoto.Contracts.Data.Config.HostType.HyperV == cluster.Platform) ? NodeType.FailoverClusterHost : NodeType.HypervCluster),
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                }
                else
                {
                    // Otherwise three nodes of type UnknownCluster, UnknownClusterHost and
                    // UnknownClusterGuest are added. All three share a ParentId of the cluster id
                    // plus "_UNKNOWN_CLUSTER" and are labelled with the VM's host label.
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                        NodeType = NodeType.UnknownCluster,
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                        NodeType = NodeType.UnknownClusterHost,
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                    summaryInfrastructureList.Add(
                        new InfrastructureSummary
                        {
                            ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                            NodeType = NodeType.UnknownClusterGuest,
                            ObjectName = orphan.HostLabel,
                            HostName = orphan.HostLabel,
                            ClusterId = orphan.ClusterId,
                            HostId = orphan.HostId,
                        }
                        );
                }
            }

            // result.SummaryInfrastructure is the same list object as summaryInfrastructureList,
            // so the placeholders added above are included in the mapped tree.
            return Mappers.SummaryMapper.Map(result.SummaryInfrastructure);
        }

        /// <summary>
        /// Finds the infrastructure node whose Id matches hostParentId. It returns the mapped VM
        /// briefs on that node's host and cluster, or an empty list when the id is null, empty or
        /// unknown.
        /// </summary>
        public List<SummaryVirtualMachineBrief> GetInfrastructureVirtualDisks(string hostParentId)
        {
            if (string.IsNullOrEmpty(hostParentId))
            {
                return new List<SummaryVirtualMachineBrief>();
            }

            var args = new ArgsModel();
            var result = Proxy(args, (serviceProxy, request) =>
            {
                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(
                    Session.Instance.SessionToken,
                    new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(),
                    out request.SummaryVirtualMachines
                );
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);

            }, () => { throw new AgentException(); });

            InfrastructureSummary hostOfVmInfrastructure = null;
            var summaryInfrastructureList = result.SummaryInfrastructure;
            // Orphan detection and placeholder insertion here match GetInfrastructure step for
            // step.
            var orphans = result.SummaryVirtualMachines.Where(x =>
                !summaryInfrastructureList.Any(
                    y => x.ClusterId == y.ClusterId && x.HostId == y.HostId
                )).ToList();

            foreach (var orphan in orphans)
            {
                if ((!result.Clusters.Any(x => x.ID == orphan.ClusterId)))
                {
                    continue;
                }
                var cluster = result.Clusters.Single(x => x.ID == orphan.ClusterId);
                if (result.SummaryInfrastructure.Any(x => x.ClusterId == orphan.ClusterId && x.NodeType == ((x.Platform == Lannoto.Contracts.Data.Config.HostType.HyperV) ? NodeType.FailoverClusterHost : NodeType.HypervCluster)))
                {
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId,
                        NodeType = ((Lannoto.Contracts.Data.Config.HostType.HyperV == cluster.Platform) ? NodeType.FailoverClusterHost : NodeType.HypervCluster),
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                }
                else
                {
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                        NodeType = NodeType.UnknownCluster,
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                        NodeType = NodeType.UnknownClusterHost,
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                    summaryInfrastructureList.Add(
                        new InfrastructureSummary
                        {
                            ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                            NodeType = NodeType.UnknownClusterGuest,
                            ObjectName = orphan.HostLabel,
                            HostName = orphan.HostLabel,
                            ClusterId = orphan.ClusterId,
                            HostId = orphan.HostId,
                        }
                        );
                }
            }

            // Only host-type nodes (FailoverClusterHost, HypervClusterHost, HypervHost) that have
            // VMs on their cluster/host pair receive child nodes. Every other node is skipped.
            foreach (var summary in summaryInfrastructureList)
            {
                if (result.SummaryVirtualMachines.Any(x => x.HostId == summary.HostId && x.ClusterId == summary.ClusterId))
                {
                    if (summary.NodeType != NodeType.FailoverClusterHost &&
                        summary.NodeType != NodeType.HypervClusterHost &&
                        summary.NodeType != NodeType.HypervHost
                    )
                    {
                        continue;
                    }
                    var items = result.SummaryVirtualMachines.Where(x => x.HostId == summary.HostId && x.ClusterId == summary.ClusterId).ToList();
                    foreach (var child in items)
                    {
                        // The child type follows the host type: FailoverClusterHost gives
                        // FailoverClusterGuest, HypervClusterHost gives HypervClusterGuest, and
                        // HypervHost gives HypervGuest. ParentId is set to the VM's own Id.
                        summary.Children.Add(new InfrastructureSummary
                        {
                            ParentId = child.Id,
                            NodeType = (summary.NodeType == NodeType.FailoverClusterHost) ? NodeType.FailoverClusterGuest : (summary.NodeType == NodeType.HypervClusterHost ? NodeType.HypervClusterGuest : NodeType.HypervGuest),
                            ObjectName = child.DisplayName,
                            HostName = child.HostLabel,
                            ClusterId = child.ClusterId,
                            HostId = child.HostId,
                            Application = child.Label
                        });
                    }
                }
            }

            // The settings object is built from null, and its SummaryClusters are then replaced by
            // the mapping of the enriched infrastructure list.
            var backupSettings = Mappers.BackupSettingsMapper.Map(null);
            backupSettings.SummaryClusters = Mappers.GetClusterMapper.Map(summaryInfrastructureList);

            // The Id match ignores case. When several nodes share the id, First takes the earliest
            // in list order.
            if (summaryInfrastructureList.Any(x => x.Id.Equals(hostParentId, StringComparison.OrdinalIgnoreCase)))
            {
                hostOfVmInfrastructure = summaryInfrastructureList.Where(x => x.Id.Equals(hostParentId, StringComparison.OrdinalIgnoreCase)).First();

                // ClusterId is compared ignoring case, but HostId uses exact ordinal equality. A
                // host id that differs only in case therefore matches nothing.
                return backupSettings.SummaryClusters.Where(
                        x => x.HostId == hostOfVmInfrastructure.HostId
                        && x.ClusterId.Equals(hostOfVmInfrastructure.ClusterId, StringComparison.OrdinalIgnoreCase)
                    )
                    .ToList()
                ;
            }
            return new List<SummaryVirtualMachineBrief>();
        }

        /// <summary>
        /// Returns mapped briefs in the cluster of a configured HypervClusterGuest node's parent.
        /// It returns an empty list for a null or empty id, or when the node's cluster or host
        /// differs from the settings' ClusterId or HostId.
        /// </summary>
        public List<SummaryHostBrief> GetInfrastructureHosts(string virtualMachineParentId)
        {
            if (string.IsNullOrEmpty(virtualMachineParentId))
            {
                return new List<SummaryHostBrief>();
            }

            var args = new ArgsModel();
            var result = Proxy(args, (serviceProxy, request) =>
            {
                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);

            }, () => { throw new AgentException(); });

            InfrastructureSummary hostOfVmInfrastructure = null;
            var summaryInfrastructureList = result.SummaryInfrastructure;
            // Orphan detection and placeholders match GetInfrastructure. Unlike
            // GetInfrastructureVirtualDisks, no child guest nodes are attached here.
            var orphans = result.SummaryVirtualMachines.Where(x =>
                !summaryInfrastructureList.Any(
                    y => x.ClusterId == y.ClusterId && x.HostId == y.HostId
                )).ToList();

            foreach (var orphan in orphans)
            {
                if ((!result.Clusters.Any(x => x.ID == orphan.ClusterId)))
                {
                    continue;
                }
                var cluster = result.Clusters.Single(x => x.ID == orphan.ClusterId);
                if (result.SummaryInfrastructure.Any(x => x.ClusterId == orphan.ClusterId && x.NodeType == ((x.Platform == Lannoto.Contracts.Data.Config.HostType.HyperV) ? NodeType.FailoverClusterHost : NodeType.HypervCluster)))
                {
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId,
                        NodeType = ((Lannoto.Contracts.Data.Config.HostType.HyperV == cluster.Platform) ? NodeType.FailoverClusterHost : NodeType.HypervCluster),
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                }
                else
                {
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                        NodeType = NodeType.UnknownCluster,
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                    summaryInfrastructureList.Add(new InfrastructureSummary
                    {
                        ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                        NodeType = NodeType.UnknownClusterHost,
                        ObjectName = orphan.HostLabel,
                        HostName = orphan.HostLabel,
                        ClusterId = orphan.ClusterId,
                        HostId = orphan.HostId,
                    });
                    summaryInfrastructureList.Add(
                        new InfrastructureSummary
                        {
                            ParentId = orphan.ClusterId + "_UNKNOWN_CLUSTER",
                            NodeType = NodeType.UnknownClusterGuest,
                            ObjectName = orphan.HostLabel,
                            HostName = orphan.HostLabel,
                            ClusterId = orphan.ClusterId,
                            HostId = orphan.HostId,
                        }
                        );
                }
            }

            // The settings object is built from null, and its SummaryClusters come from the
            // enriched infrastructure list. Its ClusterId and HostId are what the check below
            // compares against.
            var backupSettings = Mappers.BackupSettingsMapper.Map(null);
            backupSettings.SummaryClusters = Mappers.GetClusterMapper.Map(summaryInfrastructureList);

            // All conditions must hold on one node: its Id equals the argument ignoring case, its
            // type is HypervClusterGuest, it is Configured, its cluster equals the settings'
            // ClusterId, and its non-empty HostId equals the settings' HostId, all ignoring case.
            if (summaryInfrastructureList.Any(x => x.Id.Equals(virtualMachineParentId, StringComparison.OrdinalIgnoreCase) &&
                    x.NodeType == NodeType.HypervClusterGuest &&
                    x.Configured &&
                    x.ClusterId.Equals(backupSettings.ClusterId, StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrEmpty(x.HostId) &&
                    x.HostId.Equals(backupSettings.HostId, StringComparison.OrdinalIgnoreCase)
                )
            )
            {
                // This lookup filters differently from the check above: it matches the Id and
                // requires VirtualMachineOutOfSync to return null. First throws
                // InvalidOperationException if no node passes, and the matching node's Parent
                // supplies the cluster.
                hostOfVmInfrastructure = summaryInfrastructureList.Where(
                        x => x.Id.Equals(virtualMachineParentId, StringComparison.OrdinalIgnoreCase) &&
                             Mappers.SummaryMapper.VirtualMachineOutOfSync(x) == null
                    )
                    .Select(x => x.Parent)
                    .First()
                ;
                // Briefs are kept when their ClusterId equals the parent's ClusterId under exact
                // ordinal equality.
                return backupSettings.SummaryClusters.Where(
                        x => x.ClusterId == hostOfVmInfrastructure.ClusterId
                    )
                    .ToList()
                ;
            }
            return new List<SummaryHostBrief>();
        }

        public List<SummaryHosts> GetHostsForVirtualDisks(string hostToken)
        {
            var ret = new GetVirtualMachineArgs
            {
                ConfiguredOnly = false
            };

            // Same read as GetVirtualDisksForHost with ConfiguredOnly false. The configured-VM
            // list is therefore not requested.
            var result = Proxy(ret, (serviceProxy, request) =>
            {
                if (request.ConfiguredOnly) { serviceProxy.ConfigGetVirtualMachines(Session.Instance.SessionToken, out request.ConfiguredVirtualMachines); }

                request.SummaryResult = serviceProxy.GetVirtualMachineSummary(Session.Instance.SessionToken, new List<Lannoto.Contracts.Data.Config.ClusterVmIdentifier>(), out request.SummaryVirtualMachines);
                request.InfrastructureResult = serviceProxy.GetInfrastructureSummary(Session.Instance.SessionToken, ref request.SummaryInfrastructure);
                request.ClusterResult = serviceProxy.ConfigGetClustersByType(Session.Instance.SessionToken, ref request.Clusters, ClusterType.None);

            });

            return null;
        }
    }
}
