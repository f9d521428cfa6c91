/*
 * Turns stored error messages into notification DTOs for the client. A single ErrorMessage becomes
 * an ErrorNotificationBrief with one item per visible ErrorMessageItem. A list of messages from
 * one job becomes a JobErrorNotificationBrief that wraps one such brief per message. Each item is
 * resolved through ErrorInfo.Resolve into text, solution, knowledge-base link and support flag,
 * with the product name substituted into the text and solution. Labels and CSS classes come from
 * CommonMappers, and flags such as TechnicalSupport and the VSS errors are rolled up from children
 * to parents only after the children are mapped.
 */
#region
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Error;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Mappers.Helpers;
using WelleRix.Contracts.Dto;
using WelleRix.Contracts.Dto.PublicApi.Errors;
using Lannoto.Resources.Strings;

#endregion

namespace Lannoto.Contracts.Mappers.Errors
{
    /// <summary>
    /// translates client/CMC classes from server/client classes
    /// </summary>
    public static class CmcErrorNotificationMapper
    {
        /// <summary>
        /// Maps an error into a client ready representation
        /// </summary>
        public static ErrorNotificationBrief Map(ErrorMessage errorMessage, string productName)
        {
            // Copies identifiers and severity straight from the message. OperationLabel is looked
            // up by the enum member name of OperationType, and ErrorTime is formatted with an
            // empty format string and all four options off.
            var cmcErrorNotificationDto = new ErrorNotificationBrief
            {
                Id = errorMessage.Guid,
                ErrorGroupId = errorMessage.ErrorGroupGuid,
                ClusterId = errorMessage.ClusterGuid,
                HostId = errorMessage.HostGuid,
                VirtualMachineSystemId = errorMessage.VmGuid,
                JobId = errorMessage.JobId,
                VssError = errorMessage.VssError,
                VssAgentError = errorMessage.VssAgentError,
                Severity = (int) errorMessage.Severity,
                OperationType = (int) errorMessage.OperationType,
                OperationLabel = Utilities.GetResource(ErrorJobTypeOperations.ResourceManager, Enum.GetName(typeof(ErrorMessageOperationType), errorMessage.OperationType),productName),
                VirtualMachineName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorTime = Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty, false, false, false, false),
                IconClass = CommonMappers.MapGridIcon(errorMessage.Severity),
                TextClass = CommonMappers.MapTextClass(errorMessage.Severity),
                SummaryLabel = CommonMappers.MapSummaryLabel(errorMessage.Severity)
            };

            // Only items whose resolved solution says Show are kept, and the rest are dropped from
            // the client view.
            foreach (var errorMessageItem in errorMessage.Items)
            {
                var itemBrief = Map(errorMessageItem, productName);
                if (itemBrief.Show)
                {
                    cmcErrorNotificationDto.ErrorNotificationItems.Add(itemBrief);
                }
            }

            // When the message has items but all were hidden, one is forced visible so the client
            // never gets an empty notification: the first TopLevelItem if there is one, otherwise
            // the first item.
            if (errorMessage.Items.Any() && !cmcErrorNotificationDto.ErrorNotificationItems.Any())
            {
                if (errorMessage.Items.Any((errorMessageItem) => errorMessageItem.TopLevelItem))
                {
                    var itemBrief = Map(errorMessage.Items.First((errorMessageItem) => errorMessageItem.TopLevelItem), productName);
                    // Overrides the resolved Show flag so the fallback item is displayed.
                    itemBrief.Show = true;
                    cmcErrorNotificationDto.ErrorNotificationItems.Add(itemBrief);
                }
                else
                {
                    var itemBrief = Map(errorMessage.Items.First(), productName);
                    itemBrief.Show = true;
                    cmcErrorNotificationDto.ErrorNotificationItems.Add(itemBrief);
                }
            }

            // Must run after the item list is final, including any fallback item, because it is
            // true when any kept item has technical support enabled.
            cmcErrorNotificationDto.TechnicalSupport =
                cmcErrorNotificationDto.ErrorNotificationItems.Any(
                    (errorBrief) => errorBrief.TechnicalSupport);

            return cmcErrorNotificationDto;
        }

        /// <summary>
        /// Maps a list of errors into a client ready representation
        /// </summary>
        public static JobErrorNotificationBrief Map(List<ErrorMessage> errorMessages, string productName)
        {
            // The list must be non-empty, since Enumerable.First throws on an empty list. Shared
            // job fields come from the first message, while the summary label and text class
            // summarize severities across all messages.
            var jobErrorNotificationDto = new JobErrorNotificationBrief
            {
                ClusterId = errorMessages.First().ClusterGuid,
                HostId = errorMessages.First().HostGuid,
                VirtualMachineSystemId = errorMessages.First().VmGuid,
                JobId = errorMessages.First().JobId,
                OperationType = (int) errorMessages.First().OperationType,
                OperationLabel = Utilities.GetResource(ErrorJobTypeOperations.ResourceManager, Enum.GetName(typeof(ErrorMessageOperationType), errorMessages.First().OperationType),productName),
                VirtualMachineName = errorMessages.First().VmName,
                HostName = errorMessages.First().HostName,
                SummaryLabel = CommonMappers.MapSummaryLabel(errorMessages),
                TextClass = CommonMappers.MapTextClass(errorMessages)
            };


            // Messages are added in descending Severity value, and each is mapped by the
            // single-message overload.
            foreach (var errorMessage in errorMessages.OrderByDescending(x => x.Severity))
            {
                jobErrorNotificationDto.ErrorNotifications.Add(Map(errorMessage, productName));
            }

            // Job-level flags are ORs over the child notifications, so they are computed only
            // after all children are added.
            jobErrorNotificationDto.TechnicalSupport =
                jobErrorNotificationDto.ErrorNotifications.Any(
                    (errorBrief) => errorBrief.TechnicalSupport);

            jobErrorNotificationDto.VssError =
                jobErrorNotificationDto.ErrorNotifications.Any(
                    (errorBrief) => errorBrief.VssError);

            jobErrorNotificationDto.VssAgentError =
                jobErrorNotificationDto.ErrorNotifications.Any(
                    (errorBrief) => errorBrief.VssAgentError);

            return jobErrorNotificationDto;
        }

        /// <summary>
        /// Resolves the error info and copies the result into an item DTO. The Has flags are true
        /// only for non-blank values: a solution of "  " gives HasSolution false.
        /// </summary>
        private static ErrorNotificationItemBrief MapFromLannotoError(ErrorInfo errorInfo, bool systemError, string productName)
        {
            var solution = errorInfo.Resolve();
            var itemErrorDto = new ErrorNotificationItemBrief
            {
                Show = solution.Show,
                TechnicalSupport = solution.TechSupportEnabled,
                HasKnowledgebaseUrl = !string.IsNullOrWhiteSpace(solution.Url),
                KnowledgebaseUrl = solution.Url,
                HasSolution = !string.IsNullOrWhiteSpace(solution.Solution),
                SolutionText = solution.Solution.SanitizeProductName(productName),
                ErrorText = solution.Message.SanitizeProductName(productName),
                SystemError = systemError
            };

            return itemErrorDto;
        }



        /// <summary>
        /// Builds an ErrorInfo in one of three ways, then resolves it. System errors use the error
        /// code itself as a fixed, always-shown message. Items without ErrorInfoType are looked up
        /// in the Exceptions resources with their parameters, and the rest use the named
        /// ErrorInfoType.
        /// </summary>
        private static ErrorNotificationItemBrief Map(ErrorMessageItem errorMessageItem, string productName)
        {
            ErrorInfo errorInfo;
            if (errorMessageItem.SystemError)
            {
                var fixedErrorInfo = new FixedErrorInfo {Message = errorMessageItem.ErrorCode, Show = true};
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, fixedErrorInfo);
            }
            else if (string.IsNullOrWhiteSpace(errorMessageItem.ErrorInfoType))
            {
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, typeof (Exceptions), errorMessageItem.ErrorParameters.ToArray());
            }
            else
            {
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, errorMessageItem.ErrorInfoType, errorMessageItem.ErrorParameters.ToArray());
            }

            var solution = MapFromLannotoError(errorInfo, errorMessageItem.SystemError, productName);

            return solution;
        }
    }
}
