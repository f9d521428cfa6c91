/*
 * Turns a backup or restore ResultEntry into the error-history and notification shapes sent to the
 * platform. The operation is Restore only when the entry's exact runtime type is
 * RestoreResultEntry; any other type, including a subclass of it, counts as Backup.
 * ToJobErrorNotificationBrief wraps one notification from ToErrorNotificationBrief and fills it
 * with items built from the entry's error text and extended errors. Each item is first parsed as
 * JSON error info and, if that throws, used as plain text. The result type picks the severity, the
 * summary label and the text class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lannoto.Common.Error;
using Lannoto.PhysicalBackup.Contracts.Data;
using Lannoto.WindowsAgent.Contracts;
using Lannoto.WindowsAgent.Providers.Common.Contracts.Data;
using WelleRix.Contracts.Dto.Enums.Common;
using WelleRix.Contracts.Dto.History;
using WelleRix.Contracts.Dto.PublicApi.Errors;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class ResultEntryMapper
    {
        public static ErrorHistory ToErrorHistory(this ResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }

            var operationType = ErrorMessageOperationType.BackupError;
            if (resultEntry.GetType() == typeof(RestoreResultEntry))
            {
                operationType = ErrorMessageOperationType.RestoreError;
            }

            // The host name, time-zone id and offset come from the machine running this code, not
            // from the entry. BaseUtcOffset leaves out daylight saving, so a zone at UTC+1 reports
            // 60 even in summer, and a zone at UTC-5 reports -300.
            return new ErrorHistory()
            {
                OperationType = operationType,
                HostName = Environment.MachineName,
                ErrorTimeTz = TimeZoneInfo.Local.Id,
                JobId = resultEntry.JobId.ToString(),
                ErrorTime = resultEntry.OperationTimeStamp,
                ErrorTimeOffset = Convert.ToInt16(TimeZoneInfo.Local.BaseUtcOffset.TotalMinutes)
            };
        }

        public static JobErrorNotificationBrief ToJobErrorNotificationBrief(this ResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }

            JobOperationType operationType = JobOperationType.Backup;
            if (resultEntry.GetType() == typeof(RestoreResultEntry))
            {
                operationType = JobOperationType.Restore;
            }

            // Only Warning gives text-warning. Every other result, Success included, gives
            // text-danger.
            var textClass = "text-danger";
            if(resultEntry.Result == ResultType.Warning)
            {
                textClass = "text-warning";
            }

            // OperationLabel is the enum member's name, so it is Backup or Restore here.
            var bg = new JobErrorNotificationBrief
            {
                TextClass = textClass,
                OperationType = (int)operationType,
                JobId = resultEntry.JobId.ToString(),
                AgentType = AgentType.LannotoPhysicalServerBackup,
                AgentName = CmcClientProvider.UIFunctions.GetMachineName(),
                OperationLabel = Enum.GetName(typeof(JobOperationType), operationType)
            };

            ErrorNotificationItemBrief errorNotificationItem = null;
            // The main error text is tried as JSON error info first. Any exception, from parsing
            // or from mapping, falls back to showing the raw text.
            try
            {
                errorNotificationItem = JsonErrorInfoMappers.ToErrorInfo(resultEntry.DbErrorText).ToErrorNotificationItemBrief();
            }
            catch
            {
                errorNotificationItem = resultEntry.DbErrorText.ToErrorNotificationItemBrief();
            }

            var notificationBrief = resultEntry.ToErrorNotificationBrief();
            // The list always starts with the main item, followed by one item per extended error
            // in their original order.
            notificationBrief.ErrorNotificationItems = new List<ErrorNotificationItemBrief> { errorNotificationItem };

            bg.ErrorNotifications = new List<ErrorNotificationBrief>() { notificationBrief};

            // Extended errors use the same JSON-then-text fallback and are all added to this
            // single notification, not to separate ones.
            if (resultEntry.ExtendedErrors != null)
            {
                foreach (var extendedError in resultEntry.ExtendedErrors)
                {
                    ErrorNotificationItemBrief errorNotificationItemBrief = null;
                    try
                    {
                        errorNotificationItemBrief = JsonErrorInfoMappers.ToErrorInfo(extendedError).ToErrorNotificationItemBrief();
                    }
                    catch
                    {
                        errorNotificationItemBrief = extendedError.ToErrorNotificationItemBrief();
                    }
                    notificationBrief.ErrorNotificationItems.Add(errorNotificationItemBrief);
                }
            }

            return bg;
        }

        public static ErrorNotificationBrief ToErrorNotificationBrief(this ResultEntry resultEntry)
        {
            if (resultEntry == null)
            {
                return null;
            }

            JobOperationType operationType = JobOperationType.Backup;
            if (resultEntry.GetType() == typeof(RestoreResultEntry))
            {
                operationType = JobOperationType.Restore;
            }

            var textClass = "text-danger";
            if (resultEntry.Result == ResultType.Warning)
            {
                textClass = "text-warning";
            }

            // Success maps to Information, Warning to Warning, and Failed or any other result to
            // Error. MapSummaryLabel then picks the label from this severity.
            ErrorMessageSeverity severity = ErrorMessageSeverity.Error;
            if (resultEntry.Result == ResultType.Success)
            {
                severity = ErrorMessageSeverity.Information;
            }
            else if(resultEntry.Result == ResultType.Warning)
            {
                severity = ErrorMessageSeverity.Warning;
            }

            // Formatted with the en-GB culture, so day and month abbreviations stay English
            // whatever the machine's culture is. Every call also gets a fresh random Id, so two
            // notifications built from one entry never share an Id.
            var formattedTime = resultEntry.OperationTimeStamp.ToLocalTime().ToString("ddd, dd MMM yyyy HH:mm", CultureInfoFormatting);

            //Operation time in format ddd, dd MMM yyyy HH:mm
            return new ErrorNotificationBrief
            {
                ErrorTime = formattedTime,
                TextClass = textClass,
                Severity = (int)severity,
                Id = Guid.NewGuid().ToString(),
                OperationType = (int)operationType,
                JobId = resultEntry.JobId.ToString(),
                SummaryLabel = MapSummaryLabel(severity),
                OperationLabel = Enum.GetName(typeof(JobOperationType), operationType)
            };
        }
        /// <summary>
        /// Any severity other than Information or Warning gets the error label.
        /// </summary>
        private static string MapSummaryLabel(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Information: { return "Additional Information Reported"; }
                case ErrorMessageSeverity.Warning: { return "A Warning occurred"; }
                default: { return "An Error occurred"; }
            }
        }
        /// <summary>
        /// Wraps plain text as an item that is always shown and has no solution text. Null text
        /// gives a null item.
        /// </summary>
        public static ErrorNotificationItemBrief ToErrorNotificationItemBrief(this string errorText)
        {
            if (errorText == null)
            {
                return null;
            }

            return new ErrorNotificationItemBrief()
            {
                Show = true,
                ErrorText = errorText
            };
        }
        /// <summary>
        /// Resolves the error info first, then copies its Show, Message and Solution into the item.
        /// </summary>
        public static ErrorNotificationItemBrief ToErrorNotificationItemBrief(this ErrorInfo errorInfo)
        {
            if (errorInfo == null)
            {
                return null;
            }

            var resolvedErrorInfo = errorInfo.Resolve(null);

            return new ErrorNotificationItemBrief()
            {
                Show = resolvedErrorInfo.Show,
                ErrorText = resolvedErrorInfo.Message,
                SolutionText = resolvedErrorInfo.Solution,
            };
        }

        /// <summary>
        /// Used for the time format above. Because it is a public static field, assigning another
        /// culture changes the format for all later calls.
        /// </summary>
        public static CultureInfo CultureInfoFormatting = new CultureInfo("en-GB");
    }

    
}
