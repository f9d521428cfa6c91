/*
 * Exposes agent-service entry points for restore discovery, virtual machine and infrastructure
 * summaries, and dashboard chart data, each of which hands the request to a provider. Every method
 * follows the same sequence: it sets its out parameter first, checks the session token with
 * VerifySessionToken, calls one provider, and maps the outcome through Mappers.Response.Map. A
 * failed token check returns SessionTokenVerificationFailed without calling the provider. Any
 * exception from the provider is caught and returned as an Exception result, with the original
 * wrapped as the inner exception. Each method uses its own pair of error codes, one for the token
 * failure and one for the exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Agent.Common;
using Lannoto.Agent.Interface.Data;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.FileLevelRestore;
using Lannoto.Contracts.Data.History;
using Lannoto.Contracts.Interfaces.BackupServer;

namespace Lannoto.Agent.ServiceImplementation
{
    public partial class AgentService
    {
        /// <summary>
        /// Lists the virtual machines that can be restored from a backup location passed in by the
        /// caller rather than read from the agent's own configuration.
        /// </summary>
        public AgentServiceReturn GetVirtualMachinesAvailableForRestoreFromUnconfiguredLocation(string sessionToken,
            BackupLocation backupLocation, bool isPrimary, out List<Contracts.Data.BackupData.VirtualMachineRestoreDetails> vmRestoreDetails)
        {
            // The out list is created before the try block, so a caller always receives a non-null
            // list, which stays empty when the token check fails or the locator throws.
            vmRestoreDetails = new List<Contracts.Data.BackupData.VirtualMachineRestoreDetails>();
            try
            {
                // The token is checked before any provider call, so an invalid session never
                // touches the backup location.
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_347"));
                }

                // The location and primary flag are passed through unchanged, together with a
                // fixed false argument and the shared logProvider.
                vmRestoreDetails = providerFactory.RestoreableBackupDataLocator.GetAllVirtualMachinesAvailableForRestore(backupLocation, isPrimary, false, logProvider);

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                // The original exception becomes the inner exception of the coded one, so its
                // details reach the mapper rather than being lost.
                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_167", e));
            }
        }


        #region Summary Methods

        /// <summary>
        /// Returns summaries for the given cluster and VM identifiers; unlike the chart methods,
        /// the out value is null rather than empty when the method does not succeed.
        /// </summary>
        public AgentServiceReturn GetVirtualMachineSummary(string sessionToken, List<ClusterVmIdentifier> clusterVmIdentifiers, out IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> virtualMachineSummaries)
        {
            // It is set to null first because an out parameter must be assigned on every path,
            // including the early token-failure return.
            virtualMachineSummaries = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_349"));
                }

                // The provider's result is assigned as returned, without ToList, so this method
                // does not enumerate it.
                virtualMachineSummaries = VirtualMachineSummaryProvider.Get(clusterVmIdentifiers, false);

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_169", e));
            }
        }


        /// <summary>
        /// Same pattern as GetVirtualMachineSummary, but it selects virtual machines by a single
        /// host id instead of a list of identifiers.
        /// </summary>
        public AgentServiceReturn GetVirtualMachineSummaryByHostId(string sessionToken, string hostId, out IEnumerable<Contracts.Data.HostManagement.VirtualMachineSummary> virtualMachineSummaries)
        {
            virtualMachineSummaries = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_350"));
                }

                // Both flags after the host id are passed as false here; only the host id comes
                // from the caller.
                virtualMachineSummaries = VirtualMachineSummaryProvider.Get(hostId, false, false);

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_170", e));
            }
        }

        /// <summary>
        /// Asks the summary provider to discover live virtual machines on the listed hosts and
        /// reports per-host failures through hostErrors instead of failing the whole call.
        /// </summary>
        public AgentServiceReturn DiscoverAndInsertVirtualMachines(string sessionToken, List<string> hostIds, out SortedList<string, Contracts.Data.Messages.ErrorMessage> hostErrors, bool updateVmNamesInConfig)
        {
            // A fresh SortedList is created before the token check, so a caller always gets a
            // non-null collection; it stays empty when the token check fails.
            hostErrors = new SortedList<string, Contracts.Data.Messages.ErrorMessage>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_352"));
                }

                // hostErrors is passed by ref, which lets the provider add entries or replace the
                // instance; the caller's flag for updating VM names is forwarded, and the last
                // argument is fixed at true.
                VirtualMachineSummaryProvider.DiscoverLiveVirtualMachines(hostIds, ref hostErrors, updateVmNamesInConfig, true);

                // The result is OK even when hostErrors holds entries, so callers must inspect
                // hostErrors to learn about individual host failures.
                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_172", e));
            }
        }

        /// <summary>
        /// Returns infrastructure summaries; the out value is null unless the provider call
        /// completes.
        /// </summary>
        public AgentServiceReturn GetInfrastructureSummary(string sessionToken, out IEnumerable<Contracts.Data.HostManagement.InfrastructureSummary> infrastructureSummaries)
        {
            infrastructureSummaries = null;
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_446"));
                }

                // The only argument is a literal null, so the caller has no way to narrow this
                // query.
                infrastructureSummaries = VirtualMachineSummaryProvider.GetInfrastructure(null);

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_443", e));
            }
        }


        #endregion

        #region Charts methods

        /// <summary>
        /// Returns pie-chart data on backup drive usage for the given chart query.
        /// </summary>
        public AgentServiceReturn PlotBackupDriveStatus(string sessionToken, ChartQuery chartQuery, out List<BackupSizePieChart> backupSizePieCharts)
        {
            backupSizePieCharts = new List<BackupSizePieChart>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_415"));
                }

                // ToList enumerates the provider's result inside the try block, so an error raised
                // during enumeration is caught here and mapped instead of reaching the caller.
                backupSizePieCharts = chartsProvider.QueryBackupSizePieChart(chartQuery).ToList();

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                // If the query throws, the earlier empty list is still what the caller receives.
                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_416", e));
            }
        }

        /// <summary>
        /// Gets data for the total backup size trending chart.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="chartQuery">An object containing the query data</param>
        /// <param name="trendBackupSizeCharts">The output containing the total backup size data</param>
        public AgentServiceReturn PlotTotalBackupSizePerDay(string sessionToken, ChartQuery chartQuery, out List<TrendBackupSizeChart> trendBackupSizeCharts)
        {
            trendBackupSizeCharts = new List<TrendBackupSizeChart>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_417"));
                }

                // Materialized with ToList for the same reason as in PlotBackupDriveStatus, so any
                // query failure is reported through the exception result.
                trendBackupSizeCharts = chartsProvider.QueryTrendBackupSizeChart(chartQuery).ToList();

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                // On this path trendBackupSizeCharts keeps the empty list set at the top of the
                // method.
                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_418", e));
            }
        }

        /// <summary>
        /// Gets data for the avg backup duration trending chart.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="chartQuery">An object containing the query data</param>
        /// <param name="trendBackupDurationCharts">The output containing the backup duration data</param>
        public AgentServiceReturn PlotAvgBackupDurationPerDay(string sessionToken, ChartQuery chartQuery, out List<TrendBackupDurationChart> trendBackupDurationCharts)
        {
            trendBackupDurationCharts = new List<TrendBackupDurationChart>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_419"));
                }

                // The chart query is forwarded unchanged, so any filtering or grouping of the
                // duration data is done by chartsProvider.
                trendBackupDurationCharts = chartsProvider.QueryTrendBackupDurationChart(chartQuery).ToList();

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                // The caller receives an empty duration list together with the wrapped exception.
                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_420", e));
            }
        }

        /// <summary>
        /// Gets data for the data backed up trending chart.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="chartQuery">An object containing the query data</param>
        /// <param name="trendBackupTransferCharts">The output containing the data backed up</param>
        public AgentServiceReturn PlotDataBackedUpPerDay(string sessionToken, ChartQuery chartQuery, out List<TrendBackupTransferChart> trendBackupTransferCharts)
        {
            trendBackupTransferCharts = new List<TrendBackupTransferChart>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_421"));
                }

                // Forces enumeration of the transfer data inside the try block, like the other
                // chart queries.
                trendBackupTransferCharts = chartsProvider.QueryTrendBackupTransferChart(chartQuery).ToList();

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_422", e));
            }
        }

        /// <summary>
        /// Gets data for the compression chart.
        /// </summary>
        /// <param name="sessionToken">The session token.</param>
        /// <param name="chartQuery">An object containing the query data</param>
        /// <param name="compressionCharts">The output containing the compression data</param>
        public AgentServiceReturn PlotCompression(string sessionToken, ChartQuery chartQuery, out List<CompressionChart> compressionCharts)
        {
            compressionCharts = new List<CompressionChart>();
            try
            {
                if (!VerifySessionToken(sessionToken))
                {
                    return Mappers.Response.Map(AgentServiceReturnResult.SessionTokenVerificationFailed, new Exception("ALTERR_AGENTSERVICE_445"));
                }
                // The compression query follows the same pattern: it runs after the token check
                // and is materialized before the OK result is returned.
                compressionCharts = chartsProvider.QueryCompressionChart(chartQuery).ToList();

                return Mappers.Response.Map(AgentServiceReturnResult.OK, null);
            }
            catch (Exception e)
            {

                // On failure compressionCharts remains the empty list assigned at the top of the
                // method, never null.
                return Mappers.Response.Map(AgentServiceReturnResult.Exception, new Exception("ALTERR_AGENTSERVICE_444", e));
            }
        }
        #endregion


    }
}
