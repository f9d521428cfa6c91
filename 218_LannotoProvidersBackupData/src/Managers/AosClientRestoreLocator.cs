/*
 * Fetches the restore details of backup entities stored on a server-type backup location from the
 * remote service. Each call opens a client metadata session and reads its error status and
 * protocol version. The returned token is attached to the connection details before the
 * restore-details request is sent with the same session ID. The session is ended in a finally
 * block. The class keeps only a profile folder provider, used to build a new proxy per call, and a
 * flag copied into every request.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Contracts.Interfaces.BackupData;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Contracts.OffsiteServer.Service;
using Lannoto.Obs.SharedContracts.Service.Data.Connection;
using Lannoto.Obs.SharedContracts.Service.Data.PostArguments;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.OffsiteServer.Client.ClientProxies;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Store.Contracts;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Paths = Lannoto.Base.IO.Paths;

namespace Lannoto.Providers.BackupData.Managers
{
    public class AosClientRestoreLocator : IRestoreLocator
    {
        private readonly IProfileFolderProvider profileFolderProvider;
        /// <summary>
        /// Sent unchanged as ConfiguredEntitiesOnly in every restore-details request this instance
        /// makes.
        /// </summary>
        private readonly bool configuredEntitiesOnly;

        #region Constructors

        public AosClientRestoreLocator(IProfileFolderProvider profileFolderProvider, bool configuredEntitiesOnly)
        {
            this.profileFolderProvider = profileFolderProvider;
            this.configuredEntitiesOnly = configuredEntitiesOnly;
        }

        #endregion

        /// <summary>
        /// Only server-type locations qualify, which is what makes the cast to ServerBackupLocation
        /// in GetRestoreDetails valid.
        /// </summary>
        public static bool SupportsBackupLocation(BackupLocation location)
        {
            return location.LocationType == LocationType.Server;
        }

        public EntityRestoreDetails[] GetRestoreDetails(BackupLocation location, EntityIdentifier.EntityTypes entityType, EntityIdentifier[] onlyForEntities, CancellationToken cancellation)
        {
            Tracer.Info("Listing backup versions for restore", this, "GetRestoreDetails");

            // Checked before the cast below, so an unsupported location raises
            // NotSupportedException rather than an InvalidCastException.
            if (!SupportsBackupLocation(location))
            {
                throw new NotSupportedException("Backup location is not supported");
            }

            var locationDetails = (ServerBackupLocation)location;

            // The log provider lives only for this call and is disposed after the session has been
            // ended in the finally block.
            using (var logProvider = new TraceLogProvider(TraceContext.Current.Source, true))
            {
                // Set only when the main body throws, so the cleanup below knows whether an error
                // from ending the session may replace the original exception.
                var isFailed = false;
                var proxy = new Proxy(profileFolderProvider, logProvider);

                var connectionDetails = new ControlConnectionDetails
                {
                    ServerAddress = locationDetails.ServerAddress,
                    ServerPort = locationDetails.ControlPort,
                    UserName = locationDetails.Credential.Username,
                    Password = locationDetails.Credential.Password,
                    BaseUrl = "api",
                    PasswordHash = "",
                    UseHttps = false
                };

                var sessionDetails = new SessionDetails(Lannoto.Obs.SharedContracts.Service.Data.PostArguments.SessionType.ClientMetadataSession, locationDetails.Credential.Username, locationDetails.Credential.Password, ServiceVersions.Current.Vmb);
                // The session is started outside the try, so if StartSession itself throws, the
                // finally block does not run and no EndSession is attempted.
                var sessionResponse = proxy.Sessions.StartSession(connectionDetails, sessionDetails);

                try
                {
                    // Errors are checked before the version check, so a failed response is never
                    // version-checked. EndSession still runs afterwards with whatever SessionId
                    // the response carries.
                    sessionResponse.ThrowIfError();
                    ServiceVersions.CheckObsVersion(sessionResponse.ProductProtocolVersion);
                    // Every later request depends on this token being set on the shared connection
                    // details.
                    connectionDetails.SetAuthenticatedDetails(sessionResponse.Jwt);

                    var restoreDetailsRequest = new RestoreDetailsRequest
                                                {
                                                    EntityType = entityType, OnlyForEntities = onlyForEntities, ConfiguredEntitiesOnly = configuredEntitiesOnly
                                                };
                    var restoreDetailsResponse = proxy.RestoreableOperationsProxy.GetRestoreDetails(connectionDetails, restoreDetailsRequest, sessionResponse.SessionId);
                    // The response is checked before its RestoreDetails array is returned, so
                    // callers never receive the details of a failed request.
                    restoreDetailsResponse.ThrowIfError();

                    return restoreDetailsResponse.RestoreDetails;
                }
                catch
                {
                    isFailed = true;
                    throw;
                }
                finally
                {
                    try
                    {
                        proxy.Sessions.EndSession(connectionDetails, sessionResponse.SessionId).ThrowIfError();
                    }
                    catch
                    {
                        // A failure to end the session is rethrown only after a successful query.
                        // After a failed query it is swallowed and the query's exception
                        // propagates.
                        if (!isFailed)
                            throw;
                    }
                }
            }
        }
    }
}
