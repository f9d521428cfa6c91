/*
 * Relays backup-schedule and error-notification requests from the UI to the agent service and
 * wraps each result in a SimpleResponse. Each agent-backed method opens a connection through proxy
 * using the connection details and session token held by the Session singleton, calls the agent
 * inside the callback, and stores the returned status and data in locals for use after the
 * connection closes. Agent data is mapped to DTOs, serialized to JSON and passed through
 * ResponseMapper, with a distinct error code for an agent failure and for a thrown exception. The
 * error lookup keeps a query token in Session across calls, and create and update check the
 * schedule name before writing. The schedule preview is computed locally without contacting the
 * agent.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using Lannoto.Agent.Interface;
using Lannoto.Agent.Interface.Data;
using Lannoto.Base.Utilities.DataSerializers;
using Lannoto.Contracts.Data.Config;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;

#endregion

namespace Lannoto.UI.Service
{
    public partial class UserInterfaceService : Interface.IUserInterfaceService
    {
        #region Public methods

        /// <summary>
        /// Fetches one full error message by id and returns it as a JSON list holding zero or one
        /// brief. The agent needs a valid error query token first, so the token is obtained or
        /// refreshed before the message is requested.
        /// </summary>
        public SimpleResponse GetErrorNotificationById(string errorId)
        {
            try
            {
                var errorNotifications = new List<Interface.Dto.ErrorNotificationBrief>();

                AgentServiceReturn errorsResult = null;
                // All agent calls for this request share one connection. The shared errorsResult
                // holds whichever token call ran last, and that value alone decides success or
                // failure below.
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (serviceProxy) =>
                {
                    // The token is cached on the Session singleton, so later lookups can reuse it
                    // instead of opening a new query each time.
                    if (string.IsNullOrEmpty(Session.Instance.ErrorsQueryToken))
                    {
                        string errorQueryToken;
                        errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken, out errorQueryToken);
                        Session.Instance.ErrorsQueryToken = errorQueryToken;
                    }
                    else
                    {
                        // A cached token is checked first. If the agent reports it as no longer
                        // valid, a new query is started and its token replaces the cached one.
                        bool isValidToken;
                        errorsResult = serviceProxy.IsErrorHistoryQueryTokenValid(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, out isValidToken);
                        if (!isValidToken)
                        {
                            string errorQueryToken;
                            errorsResult = serviceProxy.BeginErrorMessageQuery(Session.Instance.SessionToken, out errorQueryToken);
                            Session.Instance.ErrorsQueryToken = errorQueryToken;
                        }
                    }

                    if (errorsResult.ReturnResult == AgentServiceReturnResult.AgentSuccess) // in case fetching errors or creating the query token fails, don't bother with rest and return what we have
                    {
                        List<Contracts.Data.Messages.ErrorMessage> fullErrorMessages;
                        // The call's own status is not checked. An empty or null message list just
                        // leaves errorNotifications empty, which still yields a success response
                        // with "[]".
                        serviceProxy.GetFullErrorMessages(Session.Instance.SessionToken, Session.Instance.ErrorsQueryToken, new List<string> { errorId }, out fullErrorMessages);
                        if (fullErrorMessages != null
                            && fullErrorMessages.Any())
                        {
                            // Only the first returned message is mapped, even if the agent sends
                            // back several for the single requested id.
                            errorNotifications.Add(Mappers.ErrorNotificationMapper.Map(fullErrorMessages.First(), logProvider));
                        }
                    }
                });

                // On a failed token step the failure response still carries the serialized list,
                // which is always empty then because message fetching was skipped.
                return errorsResult.ReturnResult != AgentServiceReturnResult.AgentSuccess
                    ? Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_131", errorsResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Warning, new JsonSerializer().Serialize<List<Interface.Dto.ErrorNotificationBrief>>(errorNotifications), logProvider, MethodBase.GetCurrentMethod().Name, errorsResult)
                    : Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<List<Interface.Dto.ErrorNotificationBrief>>(errorNotifications));
            }
            catch (Exception ex)
            {
                // Any exception, including one raised inside the connection callback, ends up here
                // and is reported with its own code, separate from the agent-failure code.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                    "ALTERR_USERINTERFACESERVICE_132",
                    AgentServiceReturnResult.AgentGeneralError,
                    ErrorDisplayType.PageAlert,
                    ErrorMessageSeverity.Error,
                    string.Empty);
            }
        }

        #region Backup Schedule

        /// <summary>
        /// Loads one schedule by id together with its subscriptions and returns the mapped brief as
        /// JSON.
        /// </summary>
        public SimpleResponse GetBackupSchedule(string id)
        {
            try
            {
                BackupScheduleItemBrief toRet = null;

                // Both locals are passed by ref to the agent call and so must be definitely
                // assigned first. That is why the schedule starts as null and the dictionary
                // starts empty.
                BackupSchedule backupSchedule = null;
                Dictionary<BackupSchedule, List<Contracts.Data.Config.VirtualMachine>> subscriptions = new Dictionary<BackupSchedule, List<Contracts.Data.Config.VirtualMachine>>();
                AgentServiceReturn schedulesResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (service) =>
                {
                    schedulesResult = service.GetBackupSchedule(Session.Instance.SessionToken, id, ref backupSchedule, ref subscriptions);
                });

                if (schedulesResult.ReturnResult == AgentServiceReturnResult.AgentSuccess)
                {
                    // Mapping runs only on agent success, so a failed call never reaches the
                    // mapper with the unfilled ref values.
                    toRet = Mappers.BackupScheduleMapper.Map(backupSchedule, subscriptions, logProvider);
                }

                return schedulesResult.ReturnResult != AgentServiceReturnResult.AgentSuccess
                    ? Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_136", schedulesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, schedulesResult)
                    : Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<BackupScheduleItemBrief>(toRet));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_137",
                   AgentServiceReturnResult.AgentGeneralError,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Returns the IDs of the virtual machines the agent lists as subscribers of the schedule
        /// with this id, as a JSON array of strings.
        /// </summary>
        public SimpleResponse GetSubscribers(string id)
        {
            try
            {
                var toret = new List<string>();
                IEnumerable<Contracts.Data.Config.VirtualMachine> virtualMachines = null;

                AgentServiceReturn schedulesResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (service) =>
                {
                    schedulesResult = service.GetSubscribers(Session.Instance.SessionToken, id, out virtualMachines);
                });

                if (schedulesResult.ReturnResult == AgentServiceReturnResult.AgentSuccess)
                {
                    // Each machine contributes its ID in the order the agent returned them. For
                    // example, machines with IDs "vm1" and "vm2" serialize to ["vm1","vm2"].
                    toret.AddRange(virtualMachines.Select(x => x.ID));
                }

                return schedulesResult.ReturnResult != AgentServiceReturnResult.AgentSuccess
                    ? Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_138", schedulesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, schedulesResult)
                    : Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<List<string>>(toret));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_139",
                   AgentServiceReturnResult.AgentGeneralError,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Lists all schedules, or only the enabled ones when enabledOnly is true, mapped to briefs
        /// and sorted by their Order value.
        /// </summary>
        public SimpleResponse GetBackupSchedules(bool enabledOnly)
        {
            try
            {
                List<BackupScheduleItemBrief> toRet = new List<BackupScheduleItemBrief>();

                List<BackupSchedule> backupScheduleList = new List<BackupSchedule>();
                Dictionary<BackupSchedule, List<Contracts.Data.Config.VirtualMachine>> subscriptions = new Dictionary<BackupSchedule, List<Contracts.Data.Config.VirtualMachine>>();
                AgentServiceReturn schedulesResult = null;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (service) =>
                {
                    schedulesResult = service.GetBackupSchedules(Session.Instance.SessionToken, enabledOnly, out backupScheduleList, out subscriptions);
                });

                if (schedulesResult.ReturnResult == AgentServiceReturnResult.AgentSuccess)
                {
                    // The whole subscription dictionary is passed for each schedule, and the
                    // mapper receives the schedule to look up alongside it.
                    toRet.AddRange(backupScheduleList.Select(x => Mappers.BackupScheduleMapper.Map(x, subscriptions, logProvider)));
                }
                // OrderBy is a stable ascending sort, so briefs with equal Order keep the agent's
                // order. For example, Orders 2, 1, 2 for A, B, C become B, A, C. On failure the
                // list is empty and the sort is a no-op.
                toRet = toRet.OrderBy(x => x.Order).ToList();

                return schedulesResult.ReturnResult != AgentServiceReturnResult.AgentSuccess
                    ? Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_140", schedulesResult.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, schedulesResult)
                    : Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<List<BackupScheduleItemBrief>>(toRet));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_141",
                   AgentServiceReturnResult.AgentGeneralError,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Creates a schedule after the agent confirms no schedule already uses its name. It
        /// returns the stored schedule, carrying the agent-assigned id, as a JSON list.
        /// </summary>
        public SimpleResponse CreateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            try
            {
                AgentServiceReturn existsResult = null;
                AgentServiceReturn result = null;
                string existingScheduleId = string.Empty;
                List<string> scheduleIds = new List<string>();
                // The brief is mapped up front into a one-element list because
                // CreateBackupSchedules takes a list and returns one id per entry.
                var mappedBackupSchedules = new List<BackupSchedule> { Mappers.BackupScheduleMapper.Map(backupScheduleItemBrief) };
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (service) =>
                {
                    // Validation check
                    existsResult = service.BackupScheduleExists(Session.Instance.SessionToken, backupScheduleItemBrief.Name, out existingScheduleId);
                    if (existsResult.ReturnResult == AgentServiceReturnResult.AgentSuccess && string.IsNullOrEmpty(existingScheduleId))
                    {
                        // Creation runs only when the name check succeeded and came back with no
                        // id. Otherwise result stays null.
                        result = service.CreateBackupSchedules(Session.Instance.SessionToken, mappedBackupSchedules, out scheduleIds);
                    }
                });

                // The && binds tighter than ||, so this reads: the name check failed, or the
                // create ran and failed. A null result means the create was skipped because of a
                // name conflict, and the null test lets that case fall through to the check below.
                if (existsResult.ReturnResult != AgentServiceReturnResult.AgentSuccess || result != null && result.ReturnResult != AgentServiceReturnResult.AgentSuccess)
                {
                    return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_142", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                // A non-empty id means another schedule already has this name. The create call has
                // not run in that case, because the name check gates on the call succeeding
                // and on no id being returned.
                if (!string.IsNullOrEmpty(existingScheduleId))
                {
                    // The conflicting schedule's id is sent as the response payload instead of an
                    // empty string.
                    return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_143", AgentServiceReturnResult.AgentGeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, existingScheduleId, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                // Ids are copied back by position, so entry i receives the i-th returned id. With
                // the single entry here only index 0 is used. If fewer ids came back, ElementAt
                // throws and the catch returns code 144.
                for (int i = 0; i < mappedBackupSchedules.Count(); i++)
                {
                    mappedBackupSchedules.ElementAt(i).ID = scheduleIds.ElementAt(i);
                }

                // The mapper gets null in place of the subscription dictionary, and the result is
                // serialized as a list even though it holds one schedule.
                return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<IEnumerable<BackupScheduleItemBrief>>(Mappers.BackupScheduleMapper.Map(mappedBackupSchedules, null, logProvider)));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_144",
                   AgentServiceReturnResult.AgentGeneralError,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Updates a schedule unless its new name is already used by a different schedule. On
        /// success it returns the brief exactly as the caller sent it, not a copy re-read from the
        /// agent.
        /// </summary>
        public SimpleResponse UpdateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            try
            {
                AgentServiceReturn existsResult = null;
                AgentServiceReturn result = null;
                string existingScheduleId = string.Empty;
                proxy.OpenConnection(Session.Instance.AgentServiceConnectionDetails, (service) =>
                {
                    // Validation check
                    existsResult = service.BackupScheduleExists(Session.Instance.SessionToken, backupScheduleItemBrief.Name, out existingScheduleId);
                    // For example, with brief Id "7", a found id of "7" or an empty id lets the
                    // update run, while a found id of "9" skips it and leaves result null.
                    if (existsResult.ReturnResult == AgentServiceReturnResult.AgentSuccess && (string.IsNullOrEmpty(existingScheduleId) || existingScheduleId == backupScheduleItemBrief.Id))
                    {
                        result = service.UpdateBackupSchedule(Session.Instance.SessionToken, Mappers.BackupScheduleMapper.Map(backupScheduleItemBrief));
                    }
                });

                // result is null when the existence check fails, so the return below throws in that
                // case and the catch returns code 147.
                if (existsResult.ReturnResult != AgentServiceReturnResult.AgentSuccess || result != null && result.ReturnResult != AgentServiceReturnResult.AgentSuccess)
                {
                    return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_145", result.ReturnResult, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, string.Empty, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                // A name match is a conflict only when it belongs to a different schedule. Keeping
                // a schedule's own name, so the found id equals its Id, is allowed. The update
                // call has not run on a conflict.
                if (!string.IsNullOrEmpty(existingScheduleId) && existingScheduleId != backupScheduleItemBrief.Id)
                {
                    // The id of the schedule that already holds the name is returned as the
                    // payload so the caller can see which one conflicts.
                    return Mappers.ResponseMapper.MapFail("ALTERR_USERINTERFACESERVICE_146", AgentServiceReturnResult.AgentGeneralError, ErrorDisplayType.PageAlert, ErrorMessageSeverity.Error, existingScheduleId, logProvider, MethodBase.GetCurrentMethod().Name, result);
                }

                return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<BackupScheduleItemBrief>(backupScheduleItemBrief));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_147",
                   AgentServiceReturnResult.AgentGeneralError,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        /// <summary>
        /// Builds schedule preview strings for an unsaved brief without contacting the agent or
        /// using the session.
        /// </summary>
        public SimpleResponse CalculateBackupSchedule(BackupScheduleItemBrief backupScheduleItemBrief)
        {
            try
            {
                // The brief is wrapped in a one-element list because FormatSchedulePreview works
                // on a list of schedules. The JSON result is a list of strings.
                var previews = Utilities.FormatSchedulePreview(new List<BackupSchedule> { Mappers.BackupScheduleMapper.Map(backupScheduleItemBrief) }, logProvider);
                return Mappers.ResponseMapper.MapSuccess(new JsonSerializer().Serialize<List<string>>(previews));
            }
            catch (Exception ex)
            {
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex);

                return Mappers.ResponseMapper.MapFail(
                   "ALTERR_USERINTERFACESERVICE_150",
                   AgentServiceReturnResult.AgentGeneralError,
                   ErrorDisplayType.PageAlert,
                   ErrorMessageSeverity.Error,
                   string.Empty);
            }
        }

        #endregion

        #endregion
    }
}
