/*
 * Lists the restorable backup versions for a local location that is attached to a host running the
 * backup agent, by calling the agent service over that host's connection. The connection is looked
 * up by host id and opened through BackupAgentProxyHelper. Inside the callback, the service call
 * fills restoreDetails through an out parameter. A result other than success is traced and turned
 * into an exception that carries an error code string.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.Proxy;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.BackupAgent.Interface;
using Lannoto.Services.BackupAgent.Proxy;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.BackupData.Managers
{
    public class BackupAgentClientRestoreLocator : IRestoreLocator
    {
        private readonly IConnectionManager connectionManager;
        private readonly bool configuredEntitiesOnly;

        #region Constructors

        public BackupAgentClientRestoreLocator(IConnectionManager connectionManager, bool configuredEntitiesOnly)
        {
            this.connectionManager = connectionManager;
            this.configuredEntitiesOnly = configuredEntitiesOnly;
        }

        #endregion

        /// <summary>
        /// Requires both a Local location type and a non-null ConnectedToHost; because &amp;&amp;
        /// short-circuits, the cast is reached only after the type check passes.
        /// </summary>
        public static bool SupportsBackupLocation(BackupLocation location)
        {
            return location.LocationType == LocationType.Local && ((LocalBackupLocation)location).ConnectedToHost != null;
        }

        public EntityRestoreDetails[] GetRestoreDetails(BackupLocation location, EntityIdentifier.EntityTypes entityType, EntityIdentifier[] onlyForEntities, CancellationToken cancellation)
        {
            // Declared outside the callback so the lambda can assign it and the method can return
            // it afterward; it stays null unless the service call assigns it.
            EntityRestoreDetails[] restoreDetails = null;

            Tracer.Info("Listing backup versions for restore", this, "GetRestoreDetails");

            if (!SupportsBackupLocation(location))
            {
                throw new NotSupportedException("Backup location is not supported");
            }

            var localLocation = (LocalBackupLocation)location;

            var connection = connectionManager.GetConnectionByHostId(localLocation.ConnectedToHost.ID);

            using (var logProvider = new TraceLogProvider(TraceContext.Current.Source, true))
            {
                var proxy = new BackupAgentProxyHelper<IBackupAgentService>(logProvider);
                proxy.OpenConnection(connection,(serviceProxy) =>
                {
                    var restoreDetailsRequest = new RestoreDetailsRequest
                    {
                        EntityType = entityType,
                        OnlyForEntities = onlyForEntities,
                        ConfiguredEntitiesOnly = configuredEntitiesOnly
                    };
                    // The request carries the caller's entity type and filter together with the
                    // configuredEntitiesOnly flag, and the host's AuthenticationToken goes with
                    // the call.
                    var result = serviceProxy.GetRestoreDetails(localLocation.ConnectedToHost.AuthenticationToken, location, restoreDetailsRequest, out restoreDetails);

                    // Any result other than Success counts as failure; the exception leaves the
                    // callback, so no details are returned.
                    if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.Success)
                    {
                        Tracer.Info("Call to BackupAgent failed", result, this, "GetRestoreDetails");
                        throw new Exception("ALTERR_RESTORABLEBACKUPDATALOCATOR_001");
                    }
                });

                return restoreDetails;
            }
        }
    }
}
