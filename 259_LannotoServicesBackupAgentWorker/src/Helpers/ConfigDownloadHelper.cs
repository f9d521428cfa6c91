/*
 * Fetches a JSON configuration cache from the backup agent through a custom-auth proxy, loads it
 * into the local configuration database when it carries more than proxy data, and then applies the
 * installation id, web proxy and store-service address before syncing the job scheduler. The
 * loader delegate returns true only after all of these steps finish; a missing connection, a
 * non-success reply, an empty payload or any exception yields false. The proxy and store-service
 * helpers are also public and write process-wide state: WebRequest.DefaultWebProxy and the
 * StoreServiceProvider singleton.
 */
using Lannoto.Base;
using Lannoto.Contracts;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Data.ConfigCache;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Cache;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Contracts.Interfaces.Scheduler;
using Lannoto.Providers.Deduplication.Providers;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Vmb.SharedContracts.Data.HostManagement;
using Newtonsoft.Json;
using System;
using System.Linq;
using System.Net;
using System.Reflection;
using NetworkCredential = System.Net.NetworkCredential;

namespace Lannoto.Services.BackupAgent.Worker.Helpers
{
    public static class ConfigDownloadHelper
    {
        #region Fields
        private static string _myType = "ConfigDownloadHelper";
        #endregion

        #region Public Methods
        public static Func<object, bool> GetConfigLoader(ILogProvider logProvider, IProxyHelper<IAgentCustomAuthService> customAuthProxyHelper, IDatabaseProvider<IConfigurationUow> configurationProvider, IJobScheduler jobScheduler, IConnectionManager connectionManager)
        {
            // The object argument is never read; the delegate only uses the services captured from
            // the enclosing call.
            return new Func<object, bool>(
                (obj) =>
                {
                    try
                    {
                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Getting Configuration Cache Database From Agent");
                        // Assigned inside the proxy callback; if the callback never runs it stays
                        // null, which the check after the call treats as failure.
                        var result = default(ServiceReturn<string>);
                        var connDetails = connectionManager.GetDefaultConnectionDetails(HostOperatingSystemType.Windows);
                        if (connDetails == null)
                        {
                            return false;
                        }
                        // The cast requires the default connection details to be
                        // AgentCustomAuthConnectionDetails; any other type throws
                        // InvalidCastException, which the general handler turns into false.
                        var backupAgentId = ((AgentCustomAuthConnectionDetails)connDetails).BackupAgentId;
                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Backup Agent Id: " + backupAgentId);
                        customAuthProxyHelper.OpenConnection(connDetails, proxy => { result = proxy.GetConfigurationCache(backupAgentId); }, null, ServiceTimeoutType.Control, false);
                        if (result == null || result.ReturnResult != ServiceReturnResult.Success)
                        {
                            return false;
                        }

                        if (string.IsNullOrEmpty(result.ReturnData))
                        {
                            logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "No Configuration cache data received");
                            return false;
                        }

                        var configDatabase = JsonConvert.DeserializeObject<ConfigCacheDatabase>(result.ReturnData);
                        // When OnlyProxyData is set, only the database load is skipped; the
                        // installation id, proxy and store-service settings below are still
                        // applied.
                        if (!configDatabase.OnlyProxyData)
                        {
                            // The context and unit of work are disposed right after Load, so
                            // nothing from the load outlives this block.
                            using (var context = configurationProvider.DbContext)
                            {
                                using (var uow = context.Object.CreateUnitOfWork(false))
                                {
                                    uow.Loader.Load(configDatabase);
                                }
                            }
                        }


                        // SingleOrDefault throws if two globals share this key, and Guid.Parse
                        // below throws on a malformed value; either ends in the catch and a false
                        // result.
                        var installationId = configDatabase.Globals.SingleOrDefault(g => g.Key == "SblInstallationStoreId")?.Value;
                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Installation Id: " + installationId);
                        if (!string.IsNullOrEmpty(installationId))
                        {
                            StoreServiceProvider.Instance.InstallationId = Guid.Parse(installationId);
                        }

                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Setting proxy settings");
                        SetProxySettings(configDatabase.ProxyConfig);

                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Setting store service settings");
                        SetStoreServiceSettings(configDatabase.StoreService);

                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Syncing job scheduler state");
                        jobScheduler.SyncState();
                    }
                    catch (System.ServiceModel.EndpointNotFoundException epEx)
                    {
                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Cannot connect to Agent: " + epEx.Message + " [" + epEx.GetType().FullName + "]");
                        return false;
                    }
                    catch (Exception e)
                    {
                        logProvider.Trace(_myType, MethodBase.GetCurrentMethod(), "Cannot connect to Agent", e);
                        return false;
                    }
                    // Reached only after the scheduler sync, so true means every step above
                    // completed.
                    return true;
                }
            );
        }

        public static void SetProxySettings(ProxyData proxySettings)
        {
            // A null configuration leaves the current default proxy unchanged.
            if (proxySettings == null)
            {
                return;
            }

            switch (proxySettings.Options)
            {
                case ProxyOptions.None:
                    {
                        WebRequest.DefaultWebProxy = null;
                        break;
                    }

                case ProxyOptions.Manual:
                    {
                        var proxy = new WebProxy(proxySettings.Ip, proxySettings.Port);
                        // Credentials are attached only when both username and password are
                        // non-blank; otherwise the proxy is used without credentials.
                        if (!string.IsNullOrWhiteSpace(proxySettings.Username) && !string.IsNullOrWhiteSpace(proxySettings.Password))
                        {
                            proxy.Credentials = new NetworkCredential(proxySettings.Username, proxySettings.Password);
                        }

                        WebRequest.DefaultWebProxy = proxy;
                        break;
                    }

                case ProxyOptions.System:
                    {
                        WebRequest.DefaultWebProxy = WebRequest.GetSystemWebProxy();
                        break;
                    }

                // An unrecognised option leaves the existing default proxy unchanged, as a null
                // configuration does.
                default:
                    {
                        return;
                    }

            }
        }

        public static void SetStoreServiceSettings(StoreServiceConfig storeServiceConfig)
        {
            // The argument is dereferenced without a null check; inside the loader a resulting
            // exception is caught and reported as false.
            StoreServiceProvider.Instance.ServerAddress = storeServiceConfig.Address;
        }
        #endregion
    }
}
