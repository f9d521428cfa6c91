/*
 * Serves user-interface requests, mostly by forwarding them to an agent service and turning each
 * outcome into a `Dto.SimpleResponse` through `ResponseMapper`. Each agent-backed method opens a
 * proxy connection with `Session.Instance.AgentServiceConnectionDetails`, calls the agent inside
 * the callback, stores the result in captured locals, and checks `ReturnResult` after
 * `OpenConnection` returns. The session token comes from the shared `Session.Instance`. The
 * notification methods also read and write its error query token and cached error list. Every
 * public method catches exceptions, logs them and returns a fixed error code with
 * `OperationFailed`.
 */
namespace Lannoto.Services.UserInterface.Worker.ServiceImplementation;

using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Security;
using Lannoto.Services.UserInterface.Worker.Helpers;
using Lannoto.Services.UserInterface.Worker.Mappers;
using Newtonsoft.Json;
using Dto = Lannoto.Services.UserInterface.Interface.Dto;

public partial class UserInterfaceService : Interface.IUserInterfaceService
{
    #region IUserInterfaceProduct

    /// <summary>
    /// Serializes whatever the local support provider returns to JSON and sends it as the success
    /// payload, without going through the agent proxy. Any exception, including one from
    /// serialization, is logged and reported as code 473.
    /// </summary>
    public Dto.SimpleResponse RetrieveSupportStatistics()
    {
        try
        {
            return Mappers.ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(this.providerFactory.SupportProvider.RetrieveSupportStatistics()));
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_473", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    #endregion IUserInterfaceProduct

    #region IUserInterfaceJobHandling

    /// <summary>
    /// Contacts no service at all. It serializes `true`, so a caller always receives the payload
    /// "true" unless serializing or mapping throws.
    /// </summary>
    public Dto.SimpleResponse AbortMaintenanceMode()
    {
        try
        {
            return Mappers.ResponseMapper.MapSuccess(Newtonsoft.Json.JsonConvert.SerializeObject(true));
        }
        catch (Exception ex)
        {
            // Unlike the other catch blocks, this one logs a label built from the runtime type
            // name and the method name, not the method name alone.
            this.logProvider.Trace(logProvider.GetTypeMethodLabel(GetType().ToString(), System.Reflection.MethodBase.GetCurrentMethod().Name), ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_459", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    #endregion IUserInterfaceJobHandling

    #region UserInterfaceSettings

    /// <summary>
    /// Returns the agent's current master encryption key as the plain success payload. The key is
    /// not wrapped in JSON.
    /// </summary>
    public Dto.SimpleResponse GetMasterEncryptionKey()
    {
        try
        {
            // The value stays empty when the agent returns no brief or an empty key, so the caller
            // then gets a success response with an empty string, not a failure.
            string value = string.Empty;
            Contracts.Data.Services.ServiceReturn result = null;
            MasterEncryptionKeyBrief masterEncryptionKey = null;

            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
            {
                result = ((Lannoto.Services.Agent.Interface.IUserInterfaceSettings)serviceProxy).RetrieveMasterEncryptionKey(Session.Instance.SessionToken, out masterEncryptionKey);

                // The null-conditional check covers both a null brief and a null key before the
                // key is copied out of the callback.
                if (!string.IsNullOrEmpty(masterEncryptionKey?.Key))
                {
                    value = masterEncryptionKey.Key;
                }
            });

            // If the callback never assigned `result`, this dereference throws and the catch block
            // reports code 211.
            if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.NoError)
            {
                // response is mapped according to the fail and the result
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_210", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, string.Empty, this.logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, result);
            }
            else
            {
                return Mappers.ResponseMapper.MapSuccess(value);
            }
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_211", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    /// <summary>
    /// Maps the request DTO to the contract brief and asks the agent to update the key, passing
    /// `true` as the third argument. The agent's out flag becomes the payload.
    /// </summary>
    public Dto.SimpleResponse SetMasterEncryptionKey(Dto.SetMasterEncryptionKeyRequestBrief setMasterEncryptionKeyRequestBrief)
    {
        try
        {
            Contracts.Data.Services.ServiceReturn result = null;
            bool success = false;

            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
            {
                result = ((Lannoto.Services.Agent.Interface.IUserInterfaceSettings)serviceProxy).UpdateMasterEncryptionKey(Session.Instance.SessionToken, setMasterEncryptionKeyRequestBrief.ToMasterEncryptionKeyBrief(), true, out success);
            });

            if (result.ReturnResult != Contracts.Data.Services.ServiceReturnResult.NoError)
            {
                // response is mapped according to the fail and the result
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_212", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, string.Empty, this.logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, result);
            }
            else
            {
                // `bool.ToString` produces "True" or "False". This differs from the "1"/"0"
                // payloads of the test and pre-verify methods, so a client must parse each
                // method's format separately.
                return Mappers.ResponseMapper.MapSuccess(success.ToString());
            }
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_213", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    /// <summary>
    /// Asks the agent whether the supplied key matches the stored one. The outcome is encoded as
    /// "1" for a match and "0" otherwise.
    /// </summary>
    public Dto.SimpleResponse TestMasterEncryptionKey(string key)
    {
        try
        {
            Contracts.Data.Services.ServiceReturn result = null;
            bool isMatch = false;
            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
            {
                result = ((Lannoto.Services.Agent.Interface.IUserInterfaceSettings)serviceProxy).TestMasterEncryptionKey(Session.Instance.SessionToken, key, out isMatch);
            });

            if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.NoError)
            {
                return Mappers.ResponseMapper.MapSuccess(isMatch ? "1" : "0");
            }
            else
            {
                // This reuses code 210, the same code as the retrieval failure. The catch path
                // instead shares code 509 with the credential pre-verification.
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_210", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, string.Empty, this.logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, result);
            }
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_509", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    /// <summary>
    /// Converts the DTO credentials to the contract type and has the agent check them in advance.
    /// The result comes back as "1" or "0" in the same way as the key test.
    /// </summary>
    public Dto.SimpleResponse PreVerifySecurityChallengeCredentials(Dto.SecurityChallengeCredentialsBrief securityChallengeCredentialsBrief)
    {
        try
        {
            Contracts.Data.Services.ServiceReturn result = null;
            bool success = false;
            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
            {
                result = ((Lannoto.Services.Agent.Interface.IUserInterfaceSettings)serviceProxy).PreVerifySecurityChallengeCredentials(Session.Instance.SessionToken, securityChallengeCredentialsBrief.ToSecurityChallengeCredentialsBrief(), out success);
            });

            if (result.ReturnResult == Contracts.Data.Services.ServiceReturnResult.NoError)
            {
                return Mappers.ResponseMapper.MapSuccess(success ? "1" : "0");
            }
            else
            {
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_210", result.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Error, string.Empty, this.logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, result);
            }
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_509", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    #endregion UserInterfaceSettings

    #region Notifications

    /// <summary>
    /// Keeps a per-session cache of agent error messages and tops it up on each call. It then
    /// returns the whole cache, oldest first, as JSON notifications.
    /// </summary>
    public Dto.SimpleResponse GetLatestErrorNotifications()
    {
        try
        {
            List<ErrorNotificationBrief> errorNotifications = new();
            Contracts.Data.Services.ServiceReturn errorsResult = null;
            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
            {
                // The first call in a session has no query token yet, so it starts a new error
                // query and stores the token in the session for later calls.
                if (string.IsNullOrEmpty(Session.Instance.ErrorsQueryToken))
                {
                    errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).BeginErrorMessageQuery(Session.Instance.SessionToken, out string queryToken);
                    Session.Instance.ErrorsQueryToken = queryToken;
                }
                else
                {
                    // An existing token is checked with the agent first. If it is no longer valid,
                    // a new query replaces it. `errorsResult` is overwritten at each step, so only
                    // the last call decides the next branch.
                    errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).IsErrorHistoryQueryTokenValid(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out bool isValid);
                    if (!isValid)
                    {
                        errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).BeginErrorMessageQuery(Session.Instance.SessionToken, out string queryToken);
                        Session.Instance.ErrorsQueryToken = queryToken;
                    }
                }

                // When obtaining or validating the token fails, no messages are fetched, and the
                // list returned below stays empty.
                if (errorsResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.NoError)
                {
                    bool moreEntriesAvailable = false;
                    List<Contracts.Data.Messages.ErrorMessage> errorMessages;
                    // An empty cache asks for the next batch of the query. A non-empty cache asks
                    // for new messages instead. Both calls pass 10 as the last argument.
                    if (Session.Instance.ErrorList.Any())
                    {
                        errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).GetNewErrorMessages(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out errorMessages, out moreEntriesAvailable, 10);
                    }
                    else
                    {
                        errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).GetNextErrorMessages(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out errorMessages, out moreEntriesAvailable, 10);
                    }

                    // A null batch is ignored, leaving the cache unchanged.
                    if (errorMessages != null)
                    {
                        // The lock makes the duplicate check and the appends a single step for
                        // anyone else locking the same list.
                        lock (Session.Instance.ErrorList)
                        {
                            // Messages already cached are skipped by Guid. The filter is evaluated
                            // lazily inside the loop, so it also sees messages added earlier in
                            // the same batch. For example, with A and B cached and a batch of B,
                            // C, C, only the first C is added.
                            foreach (ErrorMessage errorMessage in errorMessages.Where(errorMessage => Session.Instance.ErrorList.All(x => x.Guid != errorMessage.Guid)))
                            {
                                Session.Instance.ErrorList.Add(errorMessage);
                            }
                        }
                    }

                    // This maps the full cached list sorted by error time, not just the new batch.
                    // It runs even when the fetch call failed, so the failure response below can
                    // still carry previously cached notifications.
                    errorNotifications.AddRange(Session.Instance.ErrorList.OrderBy(s => s.ErrorTime).Select(x => Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper.Map(x, Helpers.Utilities.ProductName)));
                }
            });

            // At this point `errorsResult` holds the fetch result if the fetch was reached, and
            // the token step's result otherwise. Failures use Warning severity and still include
            // the serialized list, which may be "[]".
            if (errorsResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.NoError)
            {
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_127", errorsResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Warning, JsonConvert.SerializeObject(errorNotifications), this.logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, errorsResult);
            }
            else
            {
                return Mappers.ResponseMapper.MapSuccess(JsonConvert.SerializeObject(errorNotifications));
            }
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_128", Contracts.Data.Services.ServiceReturnResult.OperationFailed);
        }
    }

    /// <summary>
    /// Returns the errors of one job as at most one combined notification. `id` serves as a
    /// fallback for locating the job when `jobId` yields nothing.
    /// </summary>
    public Dto.SimpleResponse GetErrorNotificationsByJobId(string jobId, string id)
    {
        try
        {
            List<JobErrorNotificationBrief> errorNotifications = new();
            Contracts.Data.Services.ServiceReturn errorsResult = null;
            proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
            {
                // This uses the same session-wide token bootstrap and validation as the
                // latest-notifications method, and shares its token.
                if (string.IsNullOrEmpty(Session.Instance.ErrorsQueryToken))
                {
                    errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).BeginErrorMessageQuery(Session.Instance.SessionToken, out string queryToken);
                    Session.Instance.ErrorsQueryToken = queryToken;
                }
                else
                {
                    errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).IsErrorHistoryQueryTokenValid(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out bool isValid);
                    if (!isValid)
                    {
                        errorsResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).BeginErrorMessageQuery(Session.Instance.SessionToken, out string queryToken);
                        Session.Instance.ErrorsQueryToken = queryToken;
                    }
                }

                // The status returned by the job lookup is not inspected. `errorsResult` therefore
                // reflects only the token step, and an empty or null list simply produces no
                // notification.
                if (errorsResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.NoError)
                {
                    ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).GetFullErrorMessagesForJobs(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, new List<string> { jobId }, out List<Contracts.Data.Messages.ErrorMessage> errorList);

                    // The fallback runs only when `id` is non-blank and the direct lookup found
                    // nothing. It asks the agent which job the id belongs to and repeats the
                    // lookup with that job id when one is returned.
                    if (!string.IsNullOrWhiteSpace(id))
                    {
                        if (errorList == null || !errorList.Any())
                        {
                            Contracts.Data.Services.ServiceReturn<string> jobIdResult = ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).GetErrorJobIdFromId(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, id);
                            if (jobIdResult.ReturnResult == Contracts.Data.Services.ServiceReturnResult.NoError && !string.IsNullOrEmpty(jobIdResult.ReturnData))
                            {
                                ((Lannoto.Services.Agent.Interface.IAgentErrorHistory)serviceProxy).GetFullErrorMessagesForJobs(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, new List<string> { jobIdResult.ReturnData }, out errorList);
                            }
                        }
                    }

                    // All messages for the job are mapped together into a single notification, so
                    // the serialized array has zero or one element.
                    if (errorList != null && errorList.Any())
                    {
                        errorNotifications.Add(Lannoto.Contracts.Mappers.Errors.ErrorNotificationMapper.Map(errorList, Helpers.Utilities.ProductName));
                    }
                }
            });

            // Failures here are shown with Info severity, not the Warning used for the latest
            // notifications.
            if (errorsResult.ReturnResult != Contracts.Data.Services.ServiceReturnResult.NoError)
            {
                return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_129", errorsResult.ReturnResult, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Info, JsonConvert.SerializeObject(errorNotifications), this.logProvider, System.Reflection.MethodBase.GetCurrentMethod().Name, errorsResult);
            }
            else
            {
                return Mappers.ResponseMapper.MapSuccess(JsonConvert.SerializeObject(errorNotifications));
            }
        }
        catch (Exception ex)
        {
            this.logProvider.Trace(System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
            // This catch block passes the page-alert display type and Info severity explicitly,
            // unlike the other catch blocks, which give only the code and result.
            return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_130", Contracts.Data.Services.ServiceReturnResult.OperationFailed, Helpers.ErrorDisplayType.PageAlert, Helpers.ErrorMessageSeverity.Info);
        }
    }
    #endregion Notifications
}
