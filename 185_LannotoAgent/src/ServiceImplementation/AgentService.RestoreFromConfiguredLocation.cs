/*
 * Lists the virtual machines that have restorable backup data at a given backup location. With no
 * filter list it asks the restoreable-backup locator for every VM at that location. Otherwise it
 * first resolves each requested cluster VM identifier to its VM record and host through a config
 * unit of work. It then asks the locator for only those VMs. The result list stays empty when the
 * token is rejected or an exception occurs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Agent.Interface.Data;
using Lannoto.Agent.Mappers;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Exceptions;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Data.BackupData;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Jobs.OperationParameters;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Controllers.Helpers;
using Lannoto.Contracts.Interfaces.Controllers.Operations;
using Lannoto.Contracts.Locations;
using Lannoto.HostingProcess.Mappers;
using Lannoto.HostingProcess.SubAgent.ServiceImplementation;
using Lannoto.SubAgent.Interface.Data;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Gets the virtual machines available for restore from the configured backup location
        /// </summary>
        public AgentServiceReturn GetVirtualMachinesAvailableForRestoreFromConfiguredLocation(string sessionToken, BackupLocation backupLocation, bool isPrimary, List<ClusterVmIdentifier> configuredVmsToInclude, out List<VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            // Assigned before the try so the out list is never null, even on early return or
            // exception.
            vmRestoreDetails = new List<VirtualMachineRestoreDetails>();

            try
            {
                //Verify the session token
                if (!this.VerifySessionToken(sessionToken))
                {
                    // A rejected token returns before any locator or database access.
                    return Response.Map(AgentServiceReturnResult.IndeterminatePleaseStartANewSessionAndReauthenticate, new Exception("ALTERR_AGENTSERVICE_346"), null, "");
                }

                // Keyed by host, so Add throws if a second identifier resolves to a host key
                // already in the map. The catch below reports that as UnexpectedExceptionOccurred.
                Dictionary<Host, VirtualMachine> specificVirtualMachinesToRetrieve = new Dictionary<Host, VirtualMachine>();
                // A null list and an empty list both mean "no filter": all VMs at the location are
                // returned.
                if (configuredVmsToInclude == null || !configuredVmsToInclude.Any())
                {
                    vmRestoreDetails = this.providerFactory.RestoreableBackupDataLocator.GetAllVirtualMachinesAvailableForRestore(backupLocation, isPrimary, true, this.logProvider);
                }
                else
                {
                    // The config context and unit of work are disposed once the lookups finish,
                    // before the locator call runs.
                    using (var config = this.providerFactory.Config.DbContext)
                    using (var uow = config.CreateUnitOfWork(true))
                    {
                        foreach (var cvi in configuredVmsToInclude)
                        {
                            // The VM is found by cluster and system id, and its host is then
                            // loaded from the VM's HostId.
                            var vm = uow.VirtualMachines.GetByClusterVmIdentifier(cvi, false);
                            var host = uow.Hosts.Get(vm.HostId, false);

                            specificVirtualMachinesToRetrieve.Add(host, vm);
                        }
                    }
                    // The locator gets both the resolved host/VM pairs and the original identifier
                    // list.
                    vmRestoreDetails = this.providerFactory.RestoreableBackupDataLocator.GetSpecificVirtualMachinesAvailableForRestore(backupLocation, isPrimary, specificVirtualMachinesToRetrieve, configuredVmsToInclude, this.logProvider);
                }

                return Response.Map(AgentServiceReturnResult.Successful, null, null, "");
            }
            catch (Exception e)
            {
                // Exceptions from the database lookups or the locator are wrapped here, and
                // vmRestoreDetails keeps whatever value it had when the exception was thrown.
                return Response.Map(AgentServiceReturnResult.UnexpectedExceptionOccurred, new Exception("ALTERR_AGENTSERVICE_166", e), null, "");
            }
        }
    }
}
