/*
 * Turns backend error messages into display objects for the notification UI, with HTML-ready text,
 * CSS classes and summary labels. A job's list of messages is mapped message by message, and each
 * message is mapped item by item. Each item's error code is the key into the Exceptions resources:
 * the code itself gives the message text, and suffixed keys (_SHOW, _TS, _URL, _SOL) give its
 * flags and extra content. Message text can nest: parameters prefixed "ALTERR_" are error codes
 * whose own text is built recursively and inserted into the parent's format string. Job-level
 * flags and labels are rolled up from the messages below them.
 */
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.UI.Service.Helpers;
using Lannoto.UI.Service.Interface.Dto;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;

namespace Lannoto.UI.Service.Mappers
{
    public static class ErrorNotificationMapper
    {
        /// <summary>
        /// Appended to every message text by GetErrorNotificationTextByCode, with {0} set to the
        /// code after "ALTERR_" is removed.
        /// </summary>
        private const string ErrorCodeSpan = @"<span class='text-light-gray text-slim'>(Error code '{0}')</span>";

        /// <summary>
        /// Maps one message and its visible items; errorMessage.Items must not be null, since it is
        /// enumerated directly.
        /// </summary>
        public static ErrorNotificationBrief Map(ErrorMessage errorMessage, ILogProvider logProvider)
        {
            var errorViewResponse = new ErrorNotificationBrief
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
                OperationLabel =
                    Utilities.GetResource(typeof(ErrorJobTypeOperations),
                        Enum.GetName(typeof(ErrorMessageOperationType), errorMessage.OperationType)),
                VirtualMachineName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorTime = Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty),
                IconClass = MapGridIcon(errorMessage.Severity),
                TextClass = MapTextClass(errorMessage.Severity),
                SummaryLabel = MapSummaryLabel(errorMessage.Severity)
            };

            // Items whose _SHOW flag is false are dropped here, in their original order.
            foreach (var errorMessageItem in errorMessage.Items)
            {
                var errorViewNotificationItem = Map(errorMessageItem, logProvider);
                if (errorViewNotificationItem.Show)
                {
                    errorViewResponse.ErrorNotificationItems.Add(errorViewNotificationItem);
                }
            }

            // If items exist but none survived the filter, one is forced visible so the
            // notification never ends up with an empty body. The first top-level item is
            // preferred, otherwise the first item; that item is mapped a second time here.
            if (errorMessage.Items.Any() && !errorViewResponse.ErrorNotificationItems.Any())
            {
                if (errorMessage.Items.Any(x => x.TopLevelItem))
                {
                    var errorMessageItem = Map(errorMessage.Items.First(x => x.TopLevelItem), logProvider);
                    errorMessageItem.Show = true;
                    errorViewResponse.ErrorNotificationItems.Add(errorMessageItem);
                }
                else
                {
                    var errorViewNotificationItem = Map(errorMessage.Items.First(), logProvider);
                    errorViewNotificationItem.Show = true;
                    errorViewResponse.ErrorNotificationItems.Add(errorViewNotificationItem);
                }
            }

            // Only the kept items count, so a hidden item's _TS flag does not request technical
            // support.
            errorViewResponse.TechnicalSupport = errorViewResponse.ErrorNotificationItems.Any(x => x.TechnicalSupport);

            return errorViewResponse;
        }

        /// <summary>
        /// Header fields all come from the first message, so an empty list throws from First(); the
        /// list is assumed to belong to one job on one VM.
        /// </summary>
        public static JobErrorNotificationBrief Map(List<ErrorMessage> errorMessages, ILogProvider logProvider)
        {
            var jobErrorNotification = new JobErrorNotificationBrief
            {
                ClusterId = errorMessages.First().ClusterGuid,
                HostId = errorMessages.First().HostGuid,
                VirtualMachineSystemId = errorMessages.First().VmGuid,
                JobId = errorMessages.First().JobId,
                OperationType = (int)errorMessages.First().OperationType,
                OperationLabel =
                    Utilities.GetResource(typeof(ErrorJobTypeOperations),
                        Enum.GetName(typeof(ErrorMessageOperationType), errorMessages.First().OperationType)),
                VirtualMachineName = errorMessages.First().VmName,
                HostName = errorMessages.First().HostName,
                SummaryLabel = MapSummaryLabel(errorMessages),
                TextClass = MapTextClass(errorMessages)
            };

            // OrderByDescending is stable, so messages with equal Severity keep their incoming
            // order.
            var orderedErrorMessages = errorMessages.OrderByDescending(x => x.Severity);

            foreach (var errorMessage in orderedErrorMessages)
            {
                jobErrorNotification.ErrorNotifications.Add(Map(errorMessage, logProvider));
            }

            // The job-level flags are true when any mapped message has them set, and each message
            // flag already reflects only its own kept items.
            jobErrorNotification.TechnicalSupport =
                jobErrorNotification.ErrorNotifications.Any(x => x.TechnicalSupport);
            jobErrorNotification.VssError = jobErrorNotification.ErrorNotifications.Any(x => x.VssError);
            jobErrorNotification.VssAgentError = jobErrorNotification.ErrorNotifications.Any(x => x.VssAgentError);

            return jobErrorNotification;
        }

        /// <summary>
        /// System errors carry raw text in ErrorCode, so it is shown HTML-encoded rather than looked up;
        /// the tag lookups still use that text as a key.
        /// </summary>
        private static ErrorNotificationItemBrief Map(ErrorMessageItem errorMessageItem, ILogProvider logProvider)
        {
            // Each flag is a separate resource lookup on the code plus a suffix; for system errors
            // the raw text in ErrorCode becomes part of those keys.
            var errorViewNotificationItem = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SOL"),
                ErrorText =
                    errorMessageItem.SystemError
                        ? WebUtility.HtmlEncode(errorMessageItem.ErrorCode)
                        : GetErrorNotificationTextByCode(errorMessageItem.ErrorCode, errorMessageItem.ErrorParameters, logProvider),
                SystemError = errorMessageItem.SystemError
            };

            // Content is read only when the matching flag is set, which repeats the lookup;
            // missing content becomes an empty string rather than the key.
            errorViewNotificationItem.KnowledgebaseUrl = errorViewNotificationItem.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_URL") : string.Empty;
            errorViewNotificationItem.SolutionText = errorViewNotificationItem.HasSolution ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_SOL") : string.Empty;

            return errorViewNotificationItem;
        }

        /// <summary>
        /// Maps a bare error code with no parameters and no system-error handling, so the text
        /// comes from the resources unformatted.
        /// </summary>
        public static ErrorNotificationItemBrief Map(string errorCode, ILogProvider logProvider)
        {
            var errorViewNotificationItem = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorCode, "_SOL"),
                ErrorText = GetErrorNotificationTextByCode(errorCode, new List<string>(), logProvider),
                SystemError = false
            };

            errorViewNotificationItem.KnowledgebaseUrl = errorViewNotificationItem.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorCode, "_URL") : string.Empty;
            errorViewNotificationItem.SolutionText = errorViewNotificationItem.HasSolution ? ReadErrorNotificationItemTagContent(errorCode, "_SOL") : string.Empty;

            return errorViewNotificationItem;
        }

        /// <summary>
        /// Any severity other than the three named ones falls back to the Error wording.
        /// </summary>
        private static string MapSummaryLabel(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.None:
                    return "Additional Information Reported";
                case ErrorMessageSeverity.Warning:
                    return "A Warning occurred";
                case ErrorMessageSeverity.Error:
                    return "An Error occurred";
                default:
                    return "An Error occurred";
            }
        }

        /// <summary>
        /// Builds a count summary; each part ends in " and " so the parts can simply be
        /// concatenated. Only the three named severities are counted, and an empty list gives an
        /// empty label.
        /// </summary>
        private static string MapSummaryLabel(List<ErrorMessage> errorMessages)
        {
            var errorDescription = string.Empty;
            var warningDescription = string.Empty;
            var infoDescription = string.Empty;

            var errorCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warningCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var infoCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.None);

            if (errorCount > 0)
            {
                // Singular and plural wording differ; for example, a count of 3 gives "3 Errors
                // and ".
                errorDescription = errorCount == 1 ? "1 Error and " : $"{errorCount} Errors and ";
            }

            if (warningCount > 0)
            {
                warningDescription = warningCount == 1 ? "1 Warning and " : $"{warningCount} Warnings and ";
            }

            if (infoCount > 0)
            {
                infoDescription = "Additional Information";
            }

            var summaryLabel = $"{errorDescription}{warningDescription}{infoDescription}";
            // Example: 2 errors, 1 warning and no info give "2 Errors and 1 Warning and "; Trim
            // drops the final space so the string ends in " and", which is what is passed to
            // Utilities.TrimEnd to strip. With info present the string already ends in "Additional
            // Information".
            return Utilities.TrimEnd(summaryLabel.Trim(), " and");

        }

        /// <summary>
        /// Every severity uses the same icon; only the background class changes, and unknown values
        /// are shown as errors.
        /// </summary>
        private static string MapGridIcon(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.None:
                    return "fa-warning bg-primary";
                case ErrorMessageSeverity.Warning:
                    return "fa-warning bg-warning";
                case ErrorMessageSeverity.Error:
                    return "fa-warning bg-danger";
                default:
                    return "fa-warning bg-danger";
            }
        }

        private static string MapTextClass(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.None:
                    return "text-primary";
                case ErrorMessageSeverity.Warning:
                    return "text-warning";
                case ErrorMessageSeverity.Error:
                    return "text-danger";
                default:
                    return "text-danger";
            }
        }

        /// <summary>
        /// Picks the most severe class present, checked in the order Error, Warning, None; a list
        /// with none of these severities gets the neutral gray class.
        /// </summary>
        private static string MapTextClass(List<ErrorMessage> errorMessages)
        {
            var errorCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warningCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var infoCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.None);

            if (errorCount > 0)
            {
                return "text-danger";
            }
            if (warningCount > 0)
            {
                return "text-warning";
            }

            if (infoCount > 0)
            {
                return "text-primary";
            }

            return "text-dark-gray";
        }

        /// <summary>
        /// The resource key is the code plus the tag, for example "E1_SHOW".
        /// </summary>
        private static bool ReadErrorNotificationItemTag(string errorCode, string tag)
        {
            var tagCode = $"{errorCode}{tag}";
            var tagContent = Utilities.GetResource(typeof (Exceptions), tagCode);
            // A lookup that returns its own key is treated as no entry; a missing _SHOW entry
            // means the item is shown, while the other tags default to false.
            if (tagContent == tagCode)
            {
                if (tag == "_SHOW")
                {
                    return true;
                }
                tagContent = string.Empty;
            }
            switch (tag)
            {
                case "_SHOW":
                    // _SHOW and _TS are true only when the trimmed content is exactly "1", so an
                    // explicit "0" hides an item.
                    return !string.IsNullOrEmpty(tagContent) && tagContent.Trim() == "1";
                case "_TS":
                    return !string.IsNullOrEmpty(tagContent) && tagContent.Trim() == "1";
                case "_URL":
                    // _URL and _SOL count as set when any content exists, since their content is
                    // what gets displayed.
                    return !string.IsNullOrEmpty(tagContent);
                case "_SOL":
                    return !string.IsNullOrEmpty(tagContent);
                default:
                    return false;
            }
        }

        /// <summary>
        /// Returns the resource content without encoding; a missing entry gives an empty string
        /// instead of the key.
        /// </summary>
        private static string ReadErrorNotificationItemTagContent(string errorCode, string tag)
        {
            var tagCode = $"{errorCode}{tag}";
            var tagContent = Utilities.GetResource(typeof (Exceptions), tagCode);
            if (tagContent == tagCode)
            {
                tagContent = string.Empty;
            }
            return tagContent;
        }

        public static string GetErrorNotificationTextByCode(string errorCode, List<string> errorParameters, ILogProvider logProvider)
        {
            // When the code has no resource entry, the lookup returns the code itself, which is
            // then HTML-encoded and used as the text; found texts are used as stored.
            var errorMessageText = Utilities.GetResource(typeof(Exceptions), errorCode);
            if (errorMessageText == errorCode)
            {
                errorMessageText = WebUtility.HtmlEncode(errorMessageText);
            }

            var errorMessageFormatted = errorMessageText;

            // errorParameters must not be null, since this check sits outside the try block.
            if (errorParameters.Any())
            {
                try
                {
                    var bindings = new List<string>();

                    var haveChildLabelErrorCodes =
                        errorParameters.Any(x => x.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase));
                    // Nested mode: plain parameters before the first ALTERR_ code are bound
                    // directly, and each ALTERR_ code takes the plain parameters after it, up to
                    // the next code, as its own arguments.
                    if (haveChildLabelErrorCodes)
                    {
                        // Counts the ALTERR_ codes handled so far; once it is above zero, plain
                        // parameters are skipped here because they belong to a child code.
                        var processedErrorParameterIndex = 0;
                        /* Additional error codes positions in the parameter strings */
                        
                        var errorCodeIndexPositions = errorParameters
                                    .Select((v, i) => new
                                    {
                                        v,
                                        i
                                    })
                                    .Where(x => x.v.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                                    .Select(x => x.i)
                                    .ToArray(); 
                        

                        foreach (var errorParameter in errorParameters)
                        {
                            if (!errorParameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) &&
                                processedErrorParameterIndex == 0)
                            {
                                bindings.Add(WebUtility.HtmlEncode(errorParameter));
                            }
                            else if (
                                errorParameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                            {
                                // Example: ["a","ALTERR_X","b","c","ALTERR_Y","d"] gives code
                                // positions [1,4]. "a" is bound as is; ALTERR_X gets the range (2,
                                // 4-2=2) = ["b","c"]; ALTERR_Y, the last code, gets (5, 6-1-4=1) =
                                // ["d"]. The bindings are then ["a", text of X, text of Y].
                                var corresponsingLabelStartIndex = errorCodeIndexPositions[processedErrorParameterIndex];
                                int corresponsingLabelLength;
                                if (processedErrorParameterIndex + 1 < errorCodeIndexPositions.Length)
                                {
                                    var nextErrorCodeIndexpositon =
                                        errorCodeIndexPositions[processedErrorParameterIndex + 1];
                                    corresponsingLabelLength = nextErrorCodeIndexpositon -
                                                               (corresponsingLabelStartIndex + 1);
                                }
                                else
                                {
                                    corresponsingLabelLength = errorParameters.Count - 1 - corresponsingLabelStartIndex;
                                }
                                var newErrotParameters = errorParameters.GetRange((corresponsingLabelStartIndex + 1), corresponsingLabelLength);
                              // The child text goes through this same method, so it is already
                              // encoded, formatted and followed by its own error-code span.
                              var childErrorMessageText =  GetErrorNotificationTextByCode (errorParameter, newErrotParameters, logProvider); //Get the text of the child error message.
                                bindings.Add(childErrorMessageText);
                                processedErrorParameterIndex++;
                            }
                        }
                    }
                    else
                    {
                        // No parameter here starts with ALTERR_, so each one is HTML-encoded.
                        bindings = errorParameters
                            .Select(parameter => parameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)
                                    ? Utilities.GetResource(typeof (Exceptions), parameter)
                                    : WebUtility.HtmlEncode(parameter)).ToList();
                    }
                    // Bindings fill {0}, {1} and so on in order; extra bindings are ignored, while
                    // too few raise a FormatException.
                    errorMessageFormatted = string.Format(errorMessageText, bindings.Select(x => x as object).ToArray());
                }
                catch (Exception e)
                {
                    // On any failure the error is only traced, and the text keeps its unformatted
                    // form, so a bad parameter never stops the notification from being built.
                    logProvider.Trace(MethodInfo.GetCurrentMethod().Name, $"Failed to process error notification parameters with error: {e}");
                }
            }

            // Strips "ALTERR_" for display and turns CRLF into <br /> across the whole result,
            // including any nested child texts.
            return $"{errorMessageFormatted} {string.Format(ErrorCodeSpan, errorCode.Replace("ALTERR_", ""))}".Replace("\r\n", "<br />");
        }
    }
}
