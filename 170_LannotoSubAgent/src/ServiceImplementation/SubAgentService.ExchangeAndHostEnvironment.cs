/*
 * Exposes Exchange item-level restore and Hyper-V host environment operations as part of the
 * sub-agent service. Nearly every method follows the same shape: preset its out values, check the
 * session token with VerifySessionToken, hand the work to a provider, and turn the outcome into a
 * SubAgentServiceReturn through Response.Map. Exchange calls share one ExchangeRestoreProvider
 * instance, so InitializeStream must run before the browse, sort, count and reset calls, and
 * Dispose ends that instance. Host calls all go to the hypervHostEnvironmentProvider field. Any
 * exception is logged under the calling method's name and returned as a Fail result that wraps it,
 * so callers receive a result object and never an exception.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.SubAgent.Interface;
using Lannoto.SubAgent.Interface.Data;
using Lannoto.SubAgent.Mappers;

namespace Lannoto.SubAgent.ServiceImplementation
{
    public partial class SubAgentService : ISubAgentService,
        ISubAgentConnectionManagement,
        ISubAgentControllerOperations,
        ISubAgentSnapshotOperations,
        ISubAgentHostEnvironmentOperations,
        ISubAgentRestoreOperations,
        ISubAgentItemLevelRestore,
        ISubAgentExchangeItemLevelRestore,
        ISubAgentMaintenance,
        ISubAgentErrorReport
    {
        #region ISubAgentExchangeItemLevelRestore Members

        /// <summary>
        /// Starts an Exchange item-level restore session and returns its token through
        /// exchangeSessionToken. That token is what the later browse, sort, count and
        /// extraction-list calls pass back to the provider.
        /// </summary>
        public SubAgentServiceReturn ExchangeItemLevelRestoreInitializeStream(string sessionToken, string backupDrivePath, string dtrestorePath, DateTime timestamp, string edbLocation, bool encrypted, string password, bool isHyperV, BackupLocation backupLocation, out Guid exchangeSessionToken)
        {
            // C# requires out parameters to be assigned on every path, so this runs before the
            // token check. new Guid() equals Guid.Empty, which is what the caller receives on a
            // token error or any exception.
            exchangeSessionToken = new Guid();
            try
            {
                // A failed token check returns at once, without touching the shared provider.
                if (!VerifySessionToken(sessionToken))
                    return(Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_106")));

                // Only one Exchange provider is held for the whole service. Disposing the previous
                // one before replacing it means a second InitializeStream tears down the earlier
                // session instead of leaving it open; if the new construction then throws, the
                // field still points at the disposed instance.
                if (ExchangeRestoreProvider != null)
                    ExchangeRestoreProvider.Dispose();
                ExchangeRestoreProvider = new Lannoto.Providers.Exchange.ExchangeRestoreProvider(Lannoto.Providers.Exchange.ExchangeRestoreProvider.EXEPATH);
        
                // The provider fills in exchangeSessionToken directly. If it throws partway
                // through, the catch below still returns Fail, and whatever value the variable
                // holds at that point is what the caller sees.
                ExchangeRestoreProvider.InitializeStream(backupDrivePath, dtrestorePath, timestamp, edbLocation, encrypted, password, isHyperV, backupLocation, out exchangeSessionToken);
                
                return Response.Map(SubAgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                // MethodBase.GetCurrentMethod().Name gives this method's own name, so the log
                // entry names the operation that failed without a hard-coded string.
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                // The original exception is wrapped as the inner exception of the coded one, so
                // its detail stays available to whatever reads the result.
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_023", ex));
            }
        }

        /// <summary>
        /// Resets the current Exchange provider without disposing it, so the same instance stays in
        /// place for further calls.
        /// </summary>
        public SubAgentServiceReturn ExchangeItemLevelRestoreReset(string sessionToken, out bool success)
        {
            // success stays false on a token error or an exception and is set to true only after
            // Reset returns normally.
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return(Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_107")));

                // No null check is made here. If InitializeStream was never called, or Dispose
                // already cleared the field, this throws, and the catch turns that into a Fail
                // result.
                ExchangeRestoreProvider.Reset();

                success = true;

                return Response.Map(SubAgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_024", ex));
            }
        }

        /// <summary>
        /// Ends the Exchange restore session by disposing the provider and clearing the shared
        /// field.
        /// </summary>
        public SubAgentServiceReturn ExchangeItemLevelRestoreDispose(string sessionToken, out bool success)
        {
            success = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_108"));

                // Dispose comes before the field is cleared. If Dispose throws, the field keeps
                // its reference and the method returns Fail with success still false.
                ExchangeRestoreProvider.Dispose();
                // After this runs, every Exchange call except InitializeStream fails until a new
                // stream is started, because each of them uses the field without a null check.
                // InitializeStream itself skips disposal when the field is null.
                ExchangeRestoreProvider = null;

                success = true;

                return Response.Map(SubAgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_025", ex));
            }
        }

        /// <summary>
        /// Lists the child nodes of nodeId in the restored Exchange store for the given Exchange
        /// session token.
        /// </summary>
        public SubAgentServiceReturn GetExchangeSubfolders(string sessionToken, string nodeId, Guid exchangeSessionToken, out List<ExchangeTreeNode> exchangeTreeNodeList)
        {
            // The list starts empty, so a token error or a failure returns an empty list rather
            // than null.
            exchangeTreeNodeList = new List<ExchangeTreeNode>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_109"));

                // The list built above is replaced with whatever the provider returns. The
                // provider's result is passed through unchanged, so a null from it reaches the
                // caller as null.
                exchangeTreeNodeList = ExchangeRestoreProvider.GetSubfolders(nodeId, exchangeSessionToken);

                return Response.Map(SubAgentServiceReturnResult.Success, null); 
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_026", ex));
            }
        }

        /// <summary>
        /// Clears the set of items chosen for extraction in the given Exchange session. It returns
        /// only the service result and has no out value.
        /// </summary>
        public SubAgentServiceReturn ExchangeItemLevelRestoreResetExtractionList(string sessionToken, Guid exchangeSessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_110"));

                ExchangeRestoreProvider.ResetExtractList(exchangeSessionToken);
            
                return Response.Map(SubAgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_027", ex)); 
            }
        }

        /// <summary>
        /// Sorts the active mail list of the given Exchange session by column, in the direction
        /// isAscending chooses. Only the provider's state changes; no data is returned here.
        /// </summary>
        public SubAgentServiceReturn ExchangeItemLevelRestoreSortActiveMailList(string sessionToken, ExchangeColumn column, bool isAscending, Guid exchangeSessionToken)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_198"));

                ExchangeRestoreProvider.SortActiveMailList(column, isAscending, exchangeSessionToken);

                return Response.Map(SubAgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_200", ex));
            }
        }

        /// <summary>
        /// Reports how many mailboxes the provider currently holds for the given Exchange session.
        /// </summary>
        public SubAgentServiceReturn ExchangeItemLevelRestoreGetCurrentMailboxCount(string sessionToken, Guid exchangeSessionToken, out int currentMailboxCount)
        {
            // On a token error or a failure the caller receives 0, so a count of zero alone cannot
            // tell an empty session from a failed call; the returned result must be checked.
            currentMailboxCount = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_199"));

                currentMailboxCount = ExchangeRestoreProvider.CurrentMailboxCount(exchangeSessionToken);

                return Response.Map(SubAgentServiceReturnResult.Success, null);
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_201", ex));
            }
        }
        #endregion //ISubAgentExchangeItemLevelRestore Members

        #region ISubAgentHostEnvironmentOperations Members

        /// <summary>
        /// Unlike the other members in this file, this takes no session token and runs no token
        /// check.
        /// </summary>
        public SubAgentServiceReturn GetHostName(out string hostName)
        {
            // String.Empty is what the caller receives if the provider throws.
            hostName = String.Empty;
            try
            {
                // Passes null to the provider's GetHostName. The other calls in this file pass a
                // Host.
                hostName = hypervHostEnvironmentProvider.GetHostName(null);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_025", ex));
            }
        }

        /// <summary>
        /// Looks up the cluster for the given host. hostCluster is preset to null, so null is what
        /// callers receive on any failure path.
        /// </summary>
        public SubAgentServiceReturn GetCluster(string sessionToken, Host host, out HostCluster hostCluster)
        {
            hostCluster = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_109"));

                hostCluster = hypervHostEnvironmentProvider.GetCluster(host);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_026", ex));
            }
        }

        /// <summary>
        /// Returns the provider's virtual machines for the host. The empty List preset means
        /// failure paths yield an empty sequence rather than null.
        /// </summary>
        public SubAgentServiceReturn GetVirtualMachines(string sessionToken, Host host, out IEnumerable<VirtualMachine> virtualMachines)
        {
            virtualMachines = new List<VirtualMachine>();

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_110"));

                virtualMachines = hypervHostEnvironmentProvider.GetVirtualMachines(host);

                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_027", ex));
            }
        }

        /// <summary>
        /// Returns only the number of virtual machines on the host, through a separate provider
        /// call from GetVirtualMachines; it is not counted from that list. The count is 0 on any
        /// failure path.
        /// </summary>
        public SubAgentServiceReturn GetVirtualMachinesCount(string sessionToken, Host host, out int virtualMachinesCount)
        {
            virtualMachinesCount = 0;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_111"));

                virtualMachinesCount = hypervHostEnvironmentProvider.GetVirtualMachineCount(host);

                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_028", ex));
            }
        }

        /// <summary>
        /// Asks the provider whether virtualMachine is running on one of hostsToCheck instead of
        /// the current host. If it is, owningHost reports which host.
        /// </summary>
        public SubAgentServiceReturn IsVirtualMachineRunningOnAnotherHost(string sessionToken, VirtualMachine virtualMachine,
                                                                          List<Host> hostsToCheck, out Host owningHost, out bool runningOnAnotherHost)
        {
            // Both out values start at their negative defaults (no owning host, not running
            // elsewhere), which is what a token error returns.
            owningHost = null;
            runningOnAnotherHost = false;

            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_112"));

                // owningHost is handed straight to the provider as an out argument, so the
                // provider sets it on a normal return.
                runningOnAnotherHost = hypervHostEnvironmentProvider.IsVirtualMachineOnAnotherHost(virtualMachine, hostsToCheck, out owningHost);

                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_029", ex));
            }
        }

        /// <summary>
        /// Returns the virtual disks the provider finds for a virtual machine on the host.
        /// </summary>
        public SubAgentServiceReturn GetVirtualDisks(string sessionToken, Host host, VirtualMachine virtualMachine, out IEnumerable<VirtualDisk> virtualDisks)
        {
            virtualDisks = new List<VirtualDisk>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_113"));

                virtualDisks = hypervHostEnvironmentProvider.GetVirtualDisks(host, virtualMachine);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_030", ex));
            }
        }

        /// <summary>
        /// Uses the same provider method name as GetVirtualDisks, but the overload that takes a
        /// configuration file path instead of a VirtualMachine object.
        /// </summary>
        public SubAgentServiceReturn GetVirtualDisksByConfigFilePath(string sessionToken, Host host, string configFilePath, out IEnumerable<VirtualDisk> virtualDisks)
        {
            virtualDisks = new List<VirtualDisk>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_114"));

                virtualDisks = hypervHostEnvironmentProvider.GetVirtualDisks(host, configFilePath);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_031", ex));
            }
        }

        /// <summary>
        /// Returns the virtual machine's state as reported by the provider.
        /// </summary>
        public SubAgentServiceReturn GetVirtualMachineState(string sessionToken, Host host, VirtualMachine virtualMachine, out VirtualMachineState state)
        {
            // VirtualMachineState.NotDefined is the value callers receive on a token error or an
            // exception.
            state = VirtualMachineState.NotDefined;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_115"));

                state = hypervHostEnvironmentProvider.GetVirtualMachineState(host, virtualMachine);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_032", ex));
            }
        }

        /// <summary>
        /// Reports whether the virtual machine exists on the host. It is false on a token error or
        /// a failure, so a Fail result must be told apart from a machine that is missing.
        /// </summary>
        public SubAgentServiceReturn VirtualMachineExists(string sessionToken, Host host, VirtualMachine virtualMachine, out bool exists)
        {
            exists = false;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_116"));

                exists = hypervHostEnvironmentProvider.VirtualMachineExists(host, virtualMachine);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_033", ex));
            }
        }

        /// <summary>
        /// Asks the provider to move the virtual machine into newState. Any exception from the
        /// provider comes back as Fail rather than being thrown to the caller.
        /// </summary>
        public SubAgentServiceReturn ChangeVirtualMachineState(string sessionToken, Host host, VirtualMachine virtualMachine, VirtualMachineState newState)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_117"));

                hypervHostEnvironmentProvider.ChangeVirtualMachineState(host, virtualMachine, newState);

                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_034", ex));
            }
        }

        /// <summary>
        /// Asks the provider to shut the virtual machine down, through its ShutDownVirtualMachine
        /// method. Success means only that the call returned without throwing.
        /// </summary>
        public SubAgentServiceReturn ShutdownVirtualMachine(string sessionToken, Host host, VirtualMachine virtualMachine)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_118"));

                hypervHostEnvironmentProvider.ShutDownVirtualMachine(host, virtualMachine);

                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_035", ex));
            }
        }

        /// <summary>
        /// Asks the provider to delete the virtual machine on the host. Errors come back as Fail in
        /// the same way as the other operations.
        /// </summary>
        public SubAgentServiceReturn DeleteVirtualMachine(string sessionToken, Host host, VirtualMachine virtualMachine)
        {
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_119"));

                hypervHostEnvironmentProvider.DeleteVirtualMachine(host, virtualMachine);

                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_036", ex));
            }
        }

        /// <summary>
        /// Resolves a Host from an address, port and credential.
        /// </summary>
        public SubAgentServiceReturn GetHost(string sessionToken, string hostAddress, string hostPort, UserAccountCredential credential, out Host host)
        {
            host = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_120"));

                // The session token is passed on to the provider as well, unlike the other host
                // calls in this file.
                host = hypervHostEnvironmentProvider.GetHost(hostAddress, hostPort, credential, sessionToken);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_037", ex));
            }
        }

        /// <summary>
        /// Shares a local backup location on the host through the provider, with the given account,
        /// IP address and the primary and restore flags.
        /// </summary>
        public SubAgentServiceReturn ShareDrive(string sessionToken, Host host, LocalBackupLocation location, string shareName,
            string shareDescription, string userName, string password, string ipAddress, bool isPrimary, bool isRestore, out LocalBackupLocation updatedLocation)
        {
            // updatedLocation is assigned from location before the try, so every return path,
            // including token errors and exceptions, hands back the location value that was passed
            // in.
            updatedLocation = location;
            try
            {
                if (!VerifySessionToken(sessionToken))
                    return Response.Map(SubAgentServiceReturnResult.SessionTokenError, new Exception("ALTERR_SUBAGENTSERVICE_121"));

                // shareName and shareDescription are not among the arguments passed to the
                // provider; only the host, location, credentials, IP address and the two flags
                // are.
                hypervHostEnvironmentProvider.ShareLocalBackupLocation(host, location, userName, password, ipAddress, isPrimary, isRestore);
                return (Response.Map(SubAgentServiceReturnResult.Success, null));
            }
            catch (Exception ex)
            {
                Log(MethodBase.GetCurrentMethod().Name, "An exception has occured while processing the Sub Agent call", ex);
                return Response.Map(SubAgentServiceReturnResult.Fail, new Exception("ALTERR_SUBAGENTSERVICE_038", ex));
            }
        }
        #endregion
    }
}
