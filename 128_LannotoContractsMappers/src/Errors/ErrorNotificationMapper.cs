/*
 * Turns error messages into the brief objects the UI displays. ToJobErrorNotificationBrief wraps a
 * single message in a list and hands it to the list overload of Map, which builds one job-level
 * brief and maps every message through the per-message Map into an ErrorNotificationBrief. Each of
 * those maps its items through the private item Map and MapFromLannotoError. Item text is resolved
 * from an ErrorInfo and has the product name substituted, and the TechnicalSupport and VSS flags
 * are rolled up from items to messages to the job with Any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Resources;
using Lannoto.Common.Error;
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Resources.Strings;

namespace Lannoto.Contracts.Mappers.Errors
{
    /// <summary>
    /// Mapper to handle Error notification mapping and business logic helpers
    /// </summary>
    public static class ErrorNotificationMapper
    {
        public static ErrorNotificationBrief Map(ErrorMessage errorMessage, string productName)
        {
            // Severity and OperationType are stored as their integer values; the enum member's
            // name for the operation is passed to Utilities.GetResource with the
            // ErrorJobTypeOperations resource manager to get the label.
            ErrorNotificationBrief notification = new ErrorNotificationBrief
            {
                Id = errorMessage.Guid,
                ErrorGroupId = errorMessage.ErrorGroupGuid,
                ClusterId = errorMessage.ClusterGuid,
                HostId = errorMessage.HostGuid,
                VirtualMachineSystemId = errorMessage.VmGuid,
                JobId = errorMessage.JobId,
                VssError = errorMessage.VssError,
                VssAgentError = errorMessage.VssAgentError,
                Severity = (int)errorMessage.Severity,
                OperationType = (int)errorMessage.OperationType,
                OperationLabel = Utilities.GetResource(ErrorJobTypeOperations.ResourceManager, Enum.GetName(typeof(ErrorMessageOperationType), errorMessage.OperationType), productName),
                VirtualMachineName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorTime = Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty, false, false, false, false),
                IconClass = errorMessage.Severity.MapGridIcon(),
                TextClass = errorMessage.Severity.MapTextClass(),
                SummaryLabel = errorMessage.Severity.MapSummaryLabel(),
                BackupLocationId = errorMessage.BackupLocationId,
                ShareUnavailable = errorMessage.ShareUnavailable,
            };

            foreach (var errorMessageItem in errorMessage.Items)
            {
                ErrorNotificationItemBrief errorItem = Map(errorMessageItem, productName);
                // Items whose resolved Show flag is false are left out of the notification.
                if (errorItem.Show)
                {
                    notification.ErrorNotificationItems.Add(errorItem);
                }
            }

            // if no item of the notification is shown although the message had items, all of them were hidden,
            // so show the top level item (or the first item) anyway
            if (errorMessage.Items.Any() && !notification.ErrorNotificationItems.Any())
            {
                if (errorMessage.Items.Any(x => x.TopLevelItem))
                {
                    // Only the first top-level item is added; for items A, B and C that are all
                    // hidden, with B and C top-level, the result holds just B, forced visible.
                    var errorItem = Map(errorMessage.Items.First(x => x.TopLevelItem), productName);
                    errorItem.Show = true;
                    notification.ErrorNotificationItems.Add(errorItem);
                }
                else
                {
                    var errorItem = Map(errorMessage.Items.First(), productName);
                    errorItem.Show = true;
                    notification.ErrorNotificationItems.Add(errorItem);
                }
            }

            // Counts only the items actually added, so a hidden item that asks for technical
            // support does not set the flag unless the fallback added it.
            notification.TechnicalSupport = notification.ErrorNotificationItems.Any(x => x.TechnicalSupport);
            return notification;
        }

        /// <summary>
        /// Maps a single error message coming from the SBL into a JobErrorNotificationBrief object which can then be used in the UI to display messages
        /// in an enriched manner
        /// </summary>
        /// <param name="errorMessage">The single error message from the SBL</param>
        /// <param name="productName">The product name to use when we need to replace certain values in the error message</param>
        /// <returns>The JobErrorNotificationBrief object</returns>
        public static JobErrorNotificationBrief ToJobErrorNotificationBrief(this ErrorMessage errorMessage, string productName)
        {
            if (errorMessage == null)
            {
                return null;
            }

            // The one-element list satisfies the list overload's need for a non-empty input.
            return Map(new List<ErrorMessage> { errorMessage }, productName);
        }

        /// <summary>
        /// The list must be non-empty, because First() throws InvalidOperationException on an empty
        /// list. Header fields are taken from the first message in the caller's order, not from the
        /// highest-severity one that ends up first in ErrorNotifications.
        /// </summary>
        public static JobErrorNotificationBrief Map(List<ErrorMessage> errorMessages, string productName)
        {
            JobErrorNotificationBrief jobErrorNotification = new JobErrorNotificationBrief
            {
                ClusterId = errorMessages.First().ClusterGuid,
                HostId = errorMessages.First().HostGuid,
                VirtualMachineSystemId = errorMessages.First().VmGuid,
                JobId = errorMessages.First().JobId,
                OperationType = (int)errorMessages.First().OperationType,
                OperationLabel = Utilities.GetResource(ErrorJobTypeOperations.ResourceManager, Enum.GetName(typeof(ErrorMessageOperationType), errorMessages.First().OperationType), productName),
                VirtualMachineName = errorMessages.First().VmName,
                HostName = errorMessages.First().HostName,
                SummaryLabel = errorMessages.MapSummaryLabel(),
                TextClass = errorMessages.MapTextClass()
            };

            // Highest Severity value first; OrderByDescending is stable, so messages of equal
            // severity keep their input order, e.g. severities 1, 3, 1 come out as 3, then the
            // first 1, then the second 1.
            foreach (ErrorMessage errorMessage in errorMessages.OrderByDescending(x => x.Severity))
            {
                jobErrorNotification.ErrorNotifications.Add(Map(errorMessage, productName));
            }

            // Each job flag is true when any of its message briefs has it set.
            jobErrorNotification.TechnicalSupport = jobErrorNotification.ErrorNotifications.Any(x => x.TechnicalSupport);
            jobErrorNotification.VssError = jobErrorNotification.ErrorNotifications.Any(x => x.VssError);
            jobErrorNotification.VssAgentError = jobErrorNotification.ErrorNotifications.Any(x => x.VssAgentError);
            try
            {
                // Because the list is already sorted, the highest-severity message that reports an
                // unavailable share with a non-blank location wins; if none does, the job-level
                // share fields keep their defaults.
                var shareUnavailableErrorNotification = jobErrorNotification.ErrorNotifications.FirstOrDefault(x => x.ShareUnavailable && !string.IsNullOrWhiteSpace(x.BackupLocationId));
                if (shareUnavailableErrorNotification != null)
                {
                    jobErrorNotification.ShareUnavailable = shareUnavailableErrorNotification.ShareUnavailable;
                    jobErrorNotification.BackupLocationId = shareUnavailableErrorNotification.BackupLocationId;
                }
            }
            catch (Exception ex)
            {
                // A failure here is only logged as a warning, and the job brief is still returned.
                Common.Tracing.Tracer.Warn($"Failed to map, error: ", ex, typeof(ErrorNotificationMapper));
            }
            
            return jobErrorNotification;
        }

        private static ErrorNotificationItemBrief MapFromLannotoError(ErrorInfo errorInfo, bool systemError, string productName)
        {
            IResolvedErrorInfo resolvedErrorInfo = errorInfo.Resolve(null);

            // The knowledgebase and solution flags are true only when the resolved text is
            // non-blank; solution and message text get the product name substituted before
            // display.
            return new ErrorNotificationItemBrief
            {
                Show = resolvedErrorInfo.Show,
                TechnicalSupport = resolvedErrorInfo.TechSupportEnabled,
                HasKnowledgebaseUrl = !string.IsNullOrWhiteSpace(resolvedErrorInfo.Url),
                KnowledgebaseUrl = resolvedErrorInfo.Url,
                HasSolution = !string.IsNullOrWhiteSpace(resolvedErrorInfo.Solution),
                SolutionText = resolvedErrorInfo.Solution.SanitizeProductName(productName),
                ErrorText = resolvedErrorInfo.Message.SanitizeProductName(productName),
                SystemError = systemError
                
            };
        }

        private static ErrorNotificationItemBrief Map(ErrorMessageItem errorMessageItem, string productName)
        {
            ErrorInfo errorInfo;

            // The text comes from one of three sources. A system error shows its raw error code as
            // a visible message, an item without ErrorInfoType resolves its code against the
            // Exceptions resources, and one with ErrorInfoType uses that named type; the latter
            // two pass ErrorParameters, which must be non-null.
            if (errorMessageItem.SystemError)
            {
                // If it's a system error then use the error code as the error message
                var fixedErrorInfo = new FixedErrorInfo { Message = errorMessageItem.ErrorCode, Show = true };
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, fixedErrorInfo);
            }
            else
            {
                // Get the well-known error message from the Exceptions resources
                if (string.IsNullOrWhiteSpace(errorMessageItem.ErrorInfoType))
                {
                    errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, typeof(Exceptions), errorMessageItem.ErrorParameters.ToArray());
                }
                else // custom error that is resulting from SBL specific errors.
                {
                    errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, errorMessageItem.ErrorInfoType, errorMessageItem.ErrorParameters.ToArray());
                }
            }
            return MapFromLannotoError(errorInfo, errorMessageItem.SystemError, productName);
        }
    }
}
