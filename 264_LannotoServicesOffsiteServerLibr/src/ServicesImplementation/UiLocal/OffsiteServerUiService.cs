/*
 * Serves UI requests by forwarding each one to a remote offsite server through
 * OffsiteServerUiProxyHelper and handing the remote SimpleResponse back, usually unchanged.
 * TestConnection and Connect build UiConnectionDetails from the caller's credentials and store
 * them in a field that every later call reads. Both check that the server's protocol version
 * matches ConnectionRequest.ProtocolVersion, and Disconnect clears the stored details when it
 * succeeds. Most other methods pass the current web operation context and the stored details to
 * RequestHeaderManager.SetSessionToken, then open a proxy connection and copy the remote result
 * out of a callback into a local. Exceptions are logged through the injected ILogProvider and
 * returned as a ResponseMapper.MapFail response, except in the three methods that have no outer
 * try block.
 */
using Lannoto.Base.Errors;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.Connection;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using static Lannoto.Contracts.OffsiteServer.Service.Data.Dto.Enums;
using Lannoto.Contracts.OffsiteServer.Service.Interfaces;
using Lannoto.Providers.OffsiteServer.Client.ProxyHelpers;
using Lannoto.Services.OffsiteServer.Library.Helpers;
using Lannoto.Services.OffsiteServer.Library.Mappers;
using System;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Web;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Services.OffsiteServer.Library.ServicesImplementation.UiLocal
{
    /// <summary>
    /// WCF builds one instance for every caller and lets calls run at the same time. The
    /// connectionDetails field is therefore shared by all clients of this host. Whichever
    /// TestConnection or Connect ran last decides the credentials and server address that every
    /// forwarded call uses.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple,
        MaxItemsInObjectGraph = 656360)]
    public class OffsiteServerUiService : IOffsiteServerUiService, IOffsiteServerUiServiceCmc, IOffsiteServerUiServiceReplication, IOffsiteServerUiServiceHost
    {
        /// <summary>
        /// Injected logger that every catch block reports to. Some methods use the (instance,
        /// method, exception) Trace overload and others use the (method name, exception) one. The
        /// two profile-related methods also pass a message text.
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        /// One helper reused by every method. Each call passes it the current connection details
        /// and a callback that receives a proxy typed as IOffsiteServerUiService. The CMC, host and
        /// replication methods cast that proxy to their own interfaces.
        /// </summary>
        private readonly OffsiteServerUiProxyHelper<IOffsiteServerUiService> offsiteServerProxy =
            new OffsiteServerUiProxyHelper<IOffsiteServerUiService>();

        /// <summary>
        /// Used only to read the SessionBrief that the remote TestConnection returns as JSON in
        /// SimpleResponse.Data, so that its protocol version can be compared.
        /// </summary>
        private readonly JsonSerializer serializer = new JsonSerializer();
        /// <summary>
        /// Starts as an empty UiConnectionDetails. TestConnection and Connect replace it before
        /// they make any remote call, so it stays replaced even when the test or connect then
        /// fails. A successful Disconnect sets it to null, and it stays null until one of those two
        /// methods runs again.
        /// </summary>
        private UiConnectionDetails connectionDetails = new UiConnectionDetails();

        public OffsiteServerUiService(ILogProvider logProvider)
        {
            // Keeps the logger for the catch blocks, then writes a banner naming this local UI
            // service and the system information to the trace output when this instance is built.
            this.logProvider = logProvider;
            Tracer.Banner("Local OffsiteServerUiService", this);
            Tracer.TraceSystemInfo(this);
        }

        /// <summary>
        /// Checks credentials and protocol compatibility without asking the remote server to
        /// connect. It stores the new connection details first, then runs the remote test. It
        /// returns the remote response only when the test succeeded and the reported protocol
        /// version matches; a version mismatch gives a plain MapFail. No try block wraps this
        /// method, so an exception from the proxy or from deserializing the session data reaches
        /// the WCF caller instead of becoming a failure response.
        /// </summary>
        public SimpleResponse TestConnection(ConnectionRequest connection)
        {
            SimpleResponse result = null;

            // Remote connections keep the username exactly as given. Local connections with a
            // non-blank domain join domain and username with a backslash, trimming both: Domain "
            // corp " and Username "alice" give corp\alice. A blank domain leaves the username
            // untrimmed and unprefixed.
            var userName = (connection.Type == ConnectionType.Remote)
                ? connection.Username
                : string.IsNullOrWhiteSpace(connection.Domain)
                    ? connection.Username
                    : (connection.Domain.Trim() + "\\" + connection.Username.Trim());
            connectionDetails = new UiConnectionDetails
            {
                UserName = Regex.Replace($@"{userName.TrimStart('\\')}", @"(.*?)\\(.*)", @"$2@$1")
                    .Replace(@"@.", @""),
                Password = connection.Password,
                Domain = (connection.Type == ConnectionType.Remote) ? connection.Domain : null,
                UseIntegratedWindowsSecurity = connection.UseIntegratedWindowsSecurity,
                ServerAddress = connection.ServerAddress
            };

            // The callback runs the remote test. result is assigned only inside the callback, so
            // after OpenConnection returns it holds whatever the proxy produced.
            offsiteServerProxy.OpenConnection(connectionDetails,
                serviceProxy =>
                {
                    result = serviceProxy.TestConnection(connection);
                }
            );

            // A failed test goes back as it came, keeping the server's own return code and data.
            if (!result.Success)
            {
                return result;
            }
            // result.Data carries a JSON SessionBrief. Its ProtocolVersion is compared with
            // ConnectionRequest.ProtocolVersion ignoring case, so "V2" matches "v2" while "2" does
            // not match "2.0".
            var sessionInfo = serializer.Deserialize<SessionBrief>(result.Data);
            if (!sessionInfo.ProtocolVersion.Equals(ConnectionRequest.ProtocolVersion,
                StringComparison.OrdinalIgnoreCase))
            {
                //protocol mismatch
                return ResponseMapper.MapFail();
            }
            // Passes the remote response on unchanged, session data included, once the versions
            // agree.
            return result;
        }

        /// <summary>
        /// Repeats TestConnection's credential handling and version check. Only when both pass does
        /// it ask the remote server to connect. The test and the connect run inside one
        /// OpenConnection callback, so they share one proxy. The details are stored before either
        /// remote call, so they stay replaced even if the connect fails. Unlike TestConnection,
        /// every exception here is caught and mapped.
        /// </summary>
        public SimpleResponse Connect(ConnectionRequest connection)
        {
            try
            {
                SimpleResponse result = null;
                // A return inside the callback only leaves the lambda, so this flag carries the
                // mismatch out to the final decision.
                var isProtocolMismatch = false;

                // Same username derivation as in TestConnection. Both copies have to change
                // together, or a test and a connect with the same request would send different
                // credentials.
                var userName = (connection.Type == ConnectionType.Remote)
                    ? connection.Username
                    : string.IsNullOrWhiteSpace(connection.Domain)
                        ? connection.Username
                        : (connection.Domain.Trim() + "\\" + connection.Username.Trim());

                connectionDetails = new UiConnectionDetails
                {
                    UserName = Regex.Replace($@"{userName.TrimStart('\\')}", @"(.*?)\\(.*)", @"$2@$1")
                        .Replace(@"@.", @""),
                    Password = connection.Password,
                    Domain = (connection.Type == ConnectionType.Remote) ? connection.Domain : null,
                    UseIntegratedWindowsSecurity = connection.UseIntegratedWindowsSecurity,
                    ServerAddress = connection.ServerAddress
                };

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        result = serviceProxy.TestConnection(connection);
                        // The connect is tried only after a successful test. A failed test leaves
                        // result holding the test response, and that response decides the failure
                        // code below.
                        if (result.Success)
                        {
                            // Reads the protocol version from the test response the same way
                            // TestConnection does, with the same case-insensitive comparison.
                            var sessionInfo = serializer.Deserialize<SessionBrief>(result.Data);
                            if (!sessionInfo.ProtocolVersion.Equals(ConnectionRequest.ProtocolVersion,
                                StringComparison.OrdinalIgnoreCase))
                            {
                                //protocol mismatch
                                isProtocolMismatch = true;
                                // Skips the remote connect. result still holds the successful test
                                // response at this point.
                                return;
                            }
                            // Replaces the test response, so the final check below sees the
                            // outcome of the connect itself.
                            result = serviceProxy.Connect(connection);
                        }
                    }
                );

                // A mismatch and a failed call both become MapFail with result's ReturnResultCode
                // cast to ServiceReturnResult. On a mismatch, result is the successful test
                // response, so its code is the one passed on. On a failure, it is the code of
                // whichever call failed. Only a fully successful connect returns the remote
                // response itself.
                return (isProtocolMismatch || !result.Success)
                    ? ResponseMapper.MapFail((ServiceReturnResult)result.ReturnResultCode)
                    : result;
            }
            catch (System.Security.Authentication.AuthenticationException ex)
            {
                // An AuthenticationException thrown anywhere in the test, version check or connect
                // gets the specific AuthenticationFailed result instead of the generic failure
                // used by the next catch.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail(ServiceReturnResult.AuthenticationFailed);
            }
            catch (Exception ex)
            {
                // Every other exception, including a failed JSON deserialization of the session
                // data, is logged with this instance and method and returned as a generic failure.
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards a disconnect using the stored details. A failed disconnect keeps those details,
        /// so later calls still use them.
        /// </summary>
        public SimpleResponse Disconnect()
        {
            try
            {
                // Passes the current web operation context and the stored details to
                // RequestHeaderManager before opening the proxy, so whatever that step sets up is
                // in place for the forwarded call. Every session-bound method below repeats this
                // step in the same position.
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { result = serviceProxy.Disconnect(); }
                );

                // If OpenConnection returns without running the callback, result is still null;
                // the NullReferenceException raised here is then turned into a generic failure by
                // the catch below.
                if (result.Success)
                {
                    // From here on, forwarded methods pass null details to the session-token step
                    // and to OpenConnection until TestConnection or Connect stores new ones.
                    connectionDetails = null;
                }
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Plain pass-through of the heartbeat: session-token step, remote call, remote response
        /// returned unchanged, and any exception mapped to a generic failure. The methods that
        /// follow have the same shape unless a comment notes a difference.
        /// </summary>
        public SimpleResponse Heartbeat()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.Heartbeat();
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reads one named global value from the remote server. The name is forwarded without local
        /// checks, and errors are logged with the method name only, not the instance.
        /// </summary>
        public SimpleResponse GetGlobal(string name)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.GetGlobal(name);
                });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }
        /// <summary>
        /// Writes a boolean global on the remote server. Whether the write took effect is shown
        /// only by the remote response, which is returned as is.
        /// </summary>
        public SimpleResponse SetGlobal(string name, bool value)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.SetGlobal(name, value);
                });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Fetches the AosMigrate globals in a single remote call that takes no arguments.
        /// </summary>
        public SimpleResponse GetAosMigrateGlobals()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.GetAosMigrateGlobals();
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server which virtual machines are seeded at the given backup location.
        /// The brief is forwarded exactly as received.
        /// </summary>
        public SimpleResponse GetSeededVms(BackupLocationBrief seedLocationBrief)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.GetSeededVms(seedLocationBrief);
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Lists the virtual machines for one customer id. An empty or unknown id is passed on and
        /// left for the remote side to answer.
        /// </summary>
        public SimpleResponse GetAccountVms(string customerId)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.GetAccountVms(customerId);
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards a seed import request. Unlike Connect, this method does not inspect the
        /// response code; success or failure comes back from the remote server unchanged.
        /// </summary>
        public SimpleResponse SeedImport(SeedImportBrief seedImportBrief)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.SeedImport(seedImportBrief);
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards a reverse seed export described by the ReseedExportBrief, with the same
        /// pass-through handling as the seed import.
        /// </summary>
        public SimpleResponse ReverseSeedExport(ReseedExportBrief reseedExportBrief)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.ReverseSeedExport(reseedExportBrief);
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server to abort the job with the given id. The id is not validated
        /// locally.
        /// </summary>
        public SimpleResponse AbortJob(string id)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy =>
                {
                    result = serviceProxy.AbortJob(id);
                });

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse StartDataVerificationJob(string backupLocationId)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                return null;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse StopDataVerificationJob()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                return null;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the account list as the remote server reports it, with no local filtering or
        /// mapping.
        /// </summary>
        public SimpleResponse GetAccounts()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { result = serviceProxy.GetAccounts(); });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Looks up one account by id. An id that matches nothing is reported through the remote
        /// response rather than by an exception here.
        /// </summary>
        public SimpleResponse GetAccountById(string id)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { result = serviceProxy.GetAccountById(id); });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        public SimpleResponse IsUsernameUnique(string username)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { result = serviceProxy.IsUsernameUnique(username); });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards the whole AccountBrief for creation. Nothing in it is read or changed locally.
        /// </summary>
        public SimpleResponse CreateAccount(AccountBrief account)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { result = serviceProxy.CreateAccount(account); });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards the whole AccountBrief as an update, in the same way as CreateAccount.
        /// </summary>
        public SimpleResponse UpdateAccount(AccountBrief account)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { result = serviceProxy.UpdateAccount(account); });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Sends the account brief for a password change. Which fields carry the new password is
        /// read only on the remote side.
        /// </summary>
        public SimpleResponse ChangePassword(AccountBrief account)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { result = serviceProxy.ChangePassword(account); });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Written with an anonymous delegate that has an explicit IOffsiteServerUiService
        /// parameter rather than a lambda. It behaves the same way, and the captured result works
        /// as in the lambda-based methods.
        /// </summary>
        public SimpleResponse DeleteAccountById(string id)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, delegate (IOffsiteServerUiService serviceProxy)
                {
                    result = serviceProxy.DeleteAccountById(id);
                });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the remote server's drive list; the drives listed are those the remote side
        /// reports.
        /// </summary>
        public SimpleResponse GetDriveList()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, delegate (IOffsiteServerUiService serviceProxy)
                {
                    result = serviceProxy.GetDriveList();
                });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Lists the contents of the directory named by the DirectoryBrief on the remote side.
        /// </summary>
        public SimpleResponse ListDirectory(DirectoryBrief location)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, delegate (IOffsiteServerUiService serviceProxy)
                {
                    result = serviceProxy.ListDirectory(location);
                });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server to create the directory described by the DirectoryBrief. Errors
        /// such as an existing path come back in the response.
        /// </summary>
        public SimpleResponse AddDirectory(DirectoryBrief location)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;
                offsiteServerProxy.OpenConnection(connectionDetails, delegate (IOffsiteServerUiService serviceProxy)
                {
                    result = serviceProxy.AddDirectory(location);
                });
                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Has the remote server check a network backup location. The brief, including any
        /// credentials it holds, is forwarded untouched.
        /// </summary>
        public SimpleResponse VerifyNetworkBackupLocation(BackupLocationBrief backupLocationBrief)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse simpleResponse = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        simpleResponse = serviceProxy.VerifyNetworkBackupLocation(backupLocationBrief);
                    }
                );

                return simpleResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Fetches operation history filtered by the ReportFilterBrief. Filtering happens on the
        /// remote server.
        /// </summary>
        public SimpleResponse GetOperationHistory(ReportFilterBrief filter)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { response = serviceProxy.GetOperationHistory(filter); });
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the operation history used by the widget view. It takes no filter, so the remote
        /// side chooses the range.
        /// </summary>
        public SimpleResponse GetWidgetOperationHistory()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { response = serviceProxy.GetWidgetOperationHistory(); });
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Fetches error history with the same filter type as GetOperationHistory.
        /// </summary>
        public SimpleResponse GetErrorHistory(ReportFilterBrief filter)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;

                offsiteServerProxy.OpenConnection(connectionDetails, serviceProxy => { response = serviceProxy.GetErrorHistory(filter); });

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the details of one failed job, identified by its id.
        /// </summary>
        public SimpleResponse GetErrorJobDetails(string id)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { response = serviceProxy.GetErrorJobDetails(id); });

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Reads the current data verification setting from the remote server.
        /// </summary>
        public SimpleResponse GetDataVerificationSetting()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse simpleResponse = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { simpleResponse = serviceProxy.GetDataVerificationSetting(); });

                return simpleResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Saves the given data verification setting remotely. The new setting is not cached here,
        /// so a later read goes back to the server.
        /// </summary>
        public SimpleResponse SaveDataVerificationSetting(DataVerificationSettingBrief setting)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse simpleResponse = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { simpleResponse = serviceProxy.SaveDataVerificationSetting(setting); });

                return simpleResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }


        /// <summary>
        /// Returns the data verification report produced by the remote server.
        /// </summary>
        public SimpleResponse GetDataVerificationReport()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse simpleResponse = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { simpleResponse = serviceProxy.GetDataVerificationReport(); });

                return simpleResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(this, MethodBase.GetCurrentMethod(), ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards the request to dismiss one affected virtual machine from the data verification
        /// results. Errors are logged by method name only.
        /// </summary>
        public SimpleResponse DismissAffectedVirtualMachine(AffectedVirtualMachineBrief affectedVirtualMachineBrief)
        {
            try
            {
                 RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                 SimpleResponse response = null;
                 offsiteServerProxy.OpenConnection(connectionDetails,
                     serviceProxy =>
                     {
                         response = serviceProxy.DismissAffectedVirtualMachine(affectedVirtualMachineBrief);
                     }
                 );

                return response;
             }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the current data verification status as the remote server reports it.
        /// </summary>
        public SimpleResponse GetDataVerificationStatus()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse simpleResponse = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy => { simpleResponse = serviceProxy.GetDataVerificationStatus(); });

                return simpleResponse;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Tests a replication host connection using the host description passed in, not the stored
        /// UI connection details. Those details only carry the call to the offsite server.
        /// </summary>
        public SimpleResponse TestHostConnection(ReplicationHostDei host)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.TestHostConnection(host);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Looks up the cluster for the given replication host on the remote side.
        /// </summary>
        public SimpleResponse GetCluster(ReplicationHostDei host)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.GetCluster(host);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server to discover the environment reachable through the given host.
        /// </summary>
        public SimpleResponse DiscoverEnvironment(ReplicationHostDei host)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.DiscoverEnvironment(host);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the vCenter address the remote server resolves for the host.
        /// </summary>
        public SimpleResponse GetVCenterAddress(ReplicationHostDei host)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.GetVCenterAddress(host);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Lists the datastores of one host identified by its id.
        /// </summary>
        public SimpleResponse GetHostDatastores(string hostId)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.GetHostDatastores(hostId);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Fetches datastores for several hosts in a single remote call. The list is forwarded as
        /// is, and an empty list is passed on.
        /// </summary>
        public SimpleResponse GetHostsDatastores(List<HostBase> hosts)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.GetHostsDatastores(hosts);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server whether the configuration backup password should be hidden in the
        /// UI.
        /// </summary>
        public SimpleResponse ShouldHideConfigBackupPassword()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.ShouldHideConfigBackupPassword();
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Sends a new configuration backup password. The brief is forwarded without being logged
        /// or stored locally.
        /// </summary>
        public SimpleResponse SetConfigBackupPassword(ConfigBackupPasswordBrief configBackupPasswordBrief)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = serviceProxy.SetConfigBackupPassword(configBackupPasswordBrief);
                    }
                );

                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Checks the prerequisites of the offsite product. No session-token step runs before this
        /// call. The try block sits inside the callback, so an exception from the remote call is
        /// logged with a message and response stays null. An exception from OpenConnection itself
        /// is not caught and reaches the caller.
        /// </summary>
        public SimpleResponse GetOffsiteProductPreReq()
        {
            SimpleResponse response = null;
            offsiteServerProxy.OpenConnection(connectionDetails,
                serviceProxy =>
                {
                    try
                    {
                        response = serviceProxy.GetOffsiteProductPreReq();
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Error occurred while detecting V8 profile folder", ex);
                    }
                }
            );

            return response;
        }

        /// <summary>
        /// Starts the profile migration tool on the remote side, with the same structure as
        /// GetOffsiteProductPreReq: no session-token step, errors from the remote call logged
        /// inside the callback, and a null response returned after such an error.
        /// </summary>
        public SimpleResponse StartProfileMigrationTool()
        {
            SimpleResponse response = null;
            offsiteServerProxy.OpenConnection(connectionDetails,
                serviceProxy =>
                {
                    try
                    {
                        response = serviceProxy.StartProfileMigrationTool();
                    }
                    catch (Exception ex)
                    {
                        logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                            "Error occurred while starting profile migration tool", ex);
                    }
                }
            );

            return response;
        }

        /// <summary>
        /// Forwards a reconnect to CMC. The proxy is typed as IOffsiteServerUiService, so it is
        /// cast to IOffsiteServerUiServiceCmc. If the runtime proxy does not implement that
        /// interface, the cast throws InvalidCastException inside the callback and the catch below
        /// turns it into a generic failure.
        /// </summary>
        public SimpleResponse ReconnectToCmc()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        result =
                            ((IOffsiteServerUiServiceCmc)serviceProxy).ReconnectToCmc();
                    }
                );

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Forwards an unregister-from-CMC request through the same IOffsiteServerUiServiceCmc cast
        /// as ReconnectToCmc.
        /// </summary>
        public SimpleResponse UnregisterFromCmc()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        result = ((IOffsiteServerUiServiceCmc)serviceProxy).UnregisterFromCmc();
                    }
                );

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Sends the CMC credentials to fetch the MSP details and accounts. The credential brief
        /// goes straight to the remote server through the CMC interface cast.
        /// </summary>
        public SimpleResponse GetMspDetailsAndAccounts(CmcCredentialBrief cmcCredential)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        result = ((IOffsiteServerUiServiceCmc)serviceProxy).GetMspDetailsAndAccounts(cmcCredential);
                    }
                );

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Registers with CMC using the given registration details, through the same CMC interface
        /// cast.
        /// </summary>
        public SimpleResponse RegisterToCmc(CmcRegistrationBrief registrationDetails)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);

                SimpleResponse result = null;

                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        result =
                            ((IOffsiteServerUiServiceCmc)serviceProxy).RegisterToCmc(registrationDetails);
                    }
                );

                return result;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Creates replication hosts from the list. The proxy is cast to
        /// IOffsiteServerUiServiceHost, and a failed cast is caught and mapped to a generic
        /// failure.
        /// </summary>
        public SimpleResponse CreateReplicationHost(List<ReplicationHostDei> hosts)
        {
            try {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceHost)serviceProxy).CreateReplicationHost(hosts);
                    }
                    );
                return response;
            } catch(Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Removes a cluster by id through the host interface cast.
        /// </summary>
        public SimpleResponse RemoveCluster(string clusterId)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceHost)serviceProxy).RemoveCluster(clusterId);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the configured replication hosts as the remote server reports them.
        /// </summary>
        public SimpleResponse GetReplicationHosts()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceHost)serviceProxy).GetReplicationHosts();
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Deletes one replication host by id through the host interface cast.
        /// </summary>
        public SimpleResponse DeleteReplicationHost(string hostId)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceHost)serviceProxy).DeleteReplicationHost(hostId);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Tests the replication host connection with no arguments, so the host it tests is chosen
        /// by the remote server.
        /// </summary>
        public SimpleResponse TestReplicationHostConnection()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceHost)serviceProxy).TestReplicationHostConnection();
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Sends the whole host list as an update through the host interface. Hosts left out of the
        /// list are left for the remote side to handle.
        /// </summary>
        public SimpleResponse UpdateReplicationHost(List<ReplicationHostDei> hosts)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceHost)serviceProxy).UpdateReplicationHost(hosts);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Fetches the replication versions of a virtual machine. The proxy is cast to
        /// IOffsiteServerUiServiceReplication, and a failed cast is caught and mapped to a generic
        /// failure.
        /// </summary>
        public SimpleResponse GetReplicationVersions(ReplicationVmDetailsTargetOperationBrief versionDetails)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).GetReplicationVersions(versionDetails);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server to attach and power on a VM version described by the attach
        /// brief.
        /// </summary>
        public SimpleResponse AttachAndPowerOnVm(ReplicationVmDetailsAttachBrief versionDetails)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).AttachAndPowerOnVm(versionDetails);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Turns off and discards a VM version through the replication interface cast.
        /// </summary>
        public SimpleResponse TurnOffAndDiscardVm(ReplicationVmDetailsTargetOperationBrief versionDetails)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).TurnOffAndDiscardVm(versionDetails);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Shuts down a VM version and makes it live through the replication interface cast.
        /// </summary>
        public SimpleResponse ShutdownAndMakeVmLive(ReplicationVmDetailsTargetOperationBrief versionDetails)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).ShutdownAndMakeVmLive(versionDetails);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Returns the replication summary as the remote server has it.
        /// </summary>
        public SimpleResponse ReplicationSummary()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).ReplicationSummary();
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Asks the remote server to refresh the replication summary. The refreshed data comes back
        /// in the remote response.
        /// </summary>
        public SimpleResponse RefreshReplicationSummary()
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).RefreshReplicationSummary();
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }

        /// <summary>
        /// Deletes the replication with the given id, using the same replication interface cast and
        /// error mapping as the other replication methods.
        /// </summary>
        public SimpleResponse DeleteReplication(string id)
        {
            try
            {
                RequestHeaderManager.SetSessionToken(WebOperationContext.Current, connectionDetails);
                SimpleResponse response = null;
                offsiteServerProxy.OpenConnection(connectionDetails,
                    serviceProxy =>
                    {
                        response = ((IOffsiteServerUiServiceReplication)serviceProxy).DeleteReplication(id);
                    }
                    );
                return response;
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);
                return ResponseMapper.MapFail();
            }
        }
    }
}
