/*
 * Turns backup error messages into display-ready notification briefs: plain text and HTML
 * fragments, CSS classes and flags read from the Exceptions resource strings. A job-level list is
 * mapped to one brief whose child notifications are sorted by severity. Each message's items
 * become item briefs whose Show, technical-support, knowledge-base and solution flags come from
 * resource entries keyed by the error code plus a suffix. Item text is built by
 * GetErrorNotificationTextByCode, which fills the resource's format placeholders and recursively
 * expands nested "ALTERR_" codes found among the parameters. All members are static and share no
 * state beyond the resource lookups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using WelleRix.Contracts.Dto.PublicApi.Errors;

namespace Lannoto.Providers.OffsiteServer.CmcLink.Mappers
{
    /// <summary>
    /// Stateless mapper; every entry point is static, and the log provider is only passed down to
    /// the text builder for tracing parameter formatting failures.
    /// </summary>
    public class ErrorNotificationMapper
    {
        /// <summary>
        /// Format string for the trailing error-code marker appended to every generated error text,
        /// including each nested ALTERR expansion; {0} receives the HTML-encoded code without its
        /// "ALTERR_" prefix.
        /// </summary>
        private const string ErrorCodeSpan = "<span class='text-light-gray text-slim'>(Error code '{0}')</span>";

        /// <summary>
        /// Maps an ErrorMessage object to an ErrorNotificationBrief object
        /// </summary>
        public static ErrorNotificationBrief Map(ErrorMessage errorMessage, ILogProvider logProvider)
        {
            // Icon, text class and summary label depend only on this message's own severity;
            // unknown severities fall back to the Error styling.
            var result = new ErrorNotificationBrief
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
                OperationLabel = Helpers.Utilities.GetResource(typeof(ErrorJobTypeOperations), Enum.GetName(typeof(ErrorMessageOperationType), errorMessage.OperationType)),
                VirtualMachineName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorTime = Helpers.Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty, false, false, false),
                IconClass = MapGridIcon(errorMessage.Severity),
                TextClass = MapTextClass(errorMessage.Severity),
                SummaryLabel = MapSummaryLabel(errorMessage.Severity)
            };

            // Each item is mapped in full before its Show flag is checked, so hidden items still
            // cost their resource lookups.
            foreach (var item in errorMessage.Items)
            {
                var mappedErrorItem = Map(item, logProvider);
                // Show is true when the code has no "_SHOW" resource entry, so items are hidden
                // only by an explicit non-"1" value.
                if (!mappedErrorItem.Show) continue;
                result.ErrorNotificationItems.Add(mappedErrorItem);
            }

            //if there are error notification items but no one of them is with Show=true
            //take the TopLevelItem (root-level error reason) or the first without depending on the show flag
            if (errorMessage.Items.Any() && !result.ErrorNotificationItems.Any())
            {
                // Fallback order: the first item marked TopLevelItem wins; only if none is marked
                // is the first item in the list used.
                if (errorMessage.Items.Any(x => x.TopLevelItem))
                {
                    var mappedInvisibleErrorItem = Map(errorMessage.Items.First(x => x.TopLevelItem), logProvider);
                    // Forcing Show here overrides the resource flag so the notification is never
                    // rendered without any reason text.
                    mappedInvisibleErrorItem.Show = true;
                    result.ErrorNotificationItems.Add(mappedInvisibleErrorItem);
                }
                else
                {
                    var mappedInvisibleErrorItem = Map(errorMessage.Items.First(), logProvider);
                    mappedInvisibleErrorItem.Show = true;
                    result.ErrorNotificationItems.Add(mappedInvisibleErrorItem);
                }
            }

            // Computed after the fallback so a force-shown item's technical-support flag is also
            // counted; hidden items never contribute.
            result.TechnicalSupport = result.ErrorNotificationItems.Any(x => x.TechnicalSupport);

            return result;
        }

        /// <summary>
        /// Maps an ErrorMessage list object to a JobErrorNotificationBrief object
        /// </summary>
        public static JobErrorNotificationBrief Map(List<ErrorMessage> errorMessages, ILogProvider logProvider)
        {
            // Header fields are copied from the first message, so callers are expected to pass
            // messages of one job; an empty list makes First() throw InvalidOperationException.
            var result = new JobErrorNotificationBrief
            {
                ClusterId = errorMessages.First().ClusterGuid,
                HostId = errorMessages.First().HostGuid,
                VirtualMachineSystemId = errorMessages.First().VmGuid,
                JobId = errorMessages.First().JobId,
                OperationType = (int)errorMessages.First().OperationType,
                OperationLabel = Helpers.Utilities.GetResource(typeof(ErrorJobTypeOperations), Enum.GetName(typeof(ErrorMessageOperationType), errorMessages.First().OperationType)),
                VirtualMachineName = errorMessages.First().VmName,
                HostName = errorMessages.First().HostName,
                SummaryLabel = MapSummaryLabel(errorMessages),
                TextClass = MapTextClass(errorMessages)
            };

            // Sorts by the enum's underlying value, highest first; OrderByDescending is stable, so
            // messages of equal severity keep their input order.
            var orderedMessages = errorMessages.OrderByDescending(x => x.Severity);

            foreach (var item in orderedMessages)
            {
                result.ErrorNotifications.Add(Map(item, logProvider));
            }

            // Job-level flags are the OR of the child notifications, so one flagged message marks
            // the whole job.
            result.TechnicalSupport = result.ErrorNotifications.Any(x => x.TechnicalSupport);
            result.VssError = result.ErrorNotifications.Any(x => x.VssError);
            result.VssAgentError = result.ErrorNotifications.Any(x => x.VssAgentError);

            return result;
        }

        /// <summary>
        /// Maps an ErrorMessageItem object to an ErrorNotificationItemBrief object
        /// </summary>
        private static ErrorNotificationItemBrief Map(ErrorMessageItem errorMessageItem, ILogProvider logProvider)
        {
            // For system errors the raw code is shown HTML-encoded as the text, with no resource
            // lookup and no error-code span; otherwise the text comes from the resource and
            // parameters.
            var result = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SOL"),
                ErrorText = errorMessageItem.SystemError ? WebUtility.HtmlEncode(errorMessageItem.ErrorCode) : GetErrorNotificationTextByCode(errorMessageItem.ErrorCode, errorMessageItem.ErrorParameters, logProvider),
                ErrorCode = errorMessageItem.ErrorCode,
                SystemError = errorMessageItem.SystemError
            };

            // Content is read only when the matching Has flag is set, which also guarantees the
            // content is non-empty.
            result.KnowledgebaseUrl = result.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_URL") : string.Empty;
            result.SolutionText = result.HasSolution ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_SOL") : string.Empty;
            return result;
        }

        /// <summary>
        /// Public variant for a bare error code with no parameters; the empty list skips all
        /// placeholder formatting, so the text is the resource string plus the code span.
        /// </summary>
        public static ErrorNotificationItemBrief Map(string errorCode, ILogProvider logProvider)
        {
            var result = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorCode, "_SOL"),
                ErrorText = GetErrorNotificationTextByCode(errorCode, new List<string>(), logProvider),
                ErrorCode = errorCode,
                SystemError = false
            };

            result.KnowledgebaseUrl = result.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorCode, "_URL") : string.Empty;
            result.SolutionText = result.HasSolution ? ReadErrorNotificationItemTagContent(errorCode, "_SOL") : string.Empty;

            return result;
        }

        /// <summary>
        /// Single-message label; any severity other than Info or Warning, including unlisted
        /// values, reads as an error.
        /// </summary>
        private static string MapSummaryLabel(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Info:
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
        /// Builds a combined label from per-severity counts. Example: 2 errors, 1 warning, no info
        /// gives "2 Errors and 1 Warning and ", which Trim reduces to end in " and", the suffix
        /// passed to TrimEnd. With info present the text ends in "Additional Information" and is
        /// left as is.
        /// </summary>
        private static string MapSummaryLabel(List<ErrorMessage> errorMessages)
        {
            var errorCount = string.Empty;
            var warningCount = string.Empty;
            var infoMessage = string.Empty;

            var errorNotificationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warningNotificationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var infoNotificationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Info);

            // Singular and plural wording are chosen separately so a count of 1 reads "1 Error"
            // rather than "1 Errors".
            if (errorNotificationCount > 0)
            {
                errorCount = errorNotificationCount == 1 ? "1 Error and " : $"{errorNotificationCount} Errors and ";
            }

            if (warningNotificationCount > 0)
            {
                warningCount = warningNotificationCount == 1 ? "1 Warning and " : $"{warningNotificationCount} Warnings and ";
            }

            // Info messages add a fixed phrase instead of a count.
            if (infoNotificationCount > 0)
            {
                infoMessage = "Additional Information";
            }

            return Helpers.Utilities.TrimEnd($"{errorCount}{warningCount}{infoMessage}".Trim(), " and");
        }

        /// <summary>
        /// Every severity uses the same warning glyph; only the background class changes, and
        /// unknown values get the danger background.
        /// </summary>
        private static string MapGridIcon(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Info:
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
                case ErrorMessageSeverity.Info:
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
        /// Picks the class of the most severe level present: any error gives danger, else any
        /// warning gives warning, else any info gives primary.
        /// </summary>
        private static string MapTextClass(List<ErrorMessage> errorMessages)
        {
            var errorNotificationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warningNotificationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var infoNotificationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Info);

            if (errorNotificationCount > 0)
            {
                return "text-danger";
            }

            if (warningNotificationCount > 0)
            {
                return "text-warning";
            }

            if (infoNotificationCount > 0)
            {
                return "text-primary";
            }

            // Reached only when no message has one of the three known severities.
            return "text-dark-gray";
        }

        /// <summary>
        /// Interprets a "&lt;code&gt;&lt;suffix&gt;" resource entry as a boolean. A result equal to
        /// the search key is treated as a missing entry.
        /// </summary>
        private static bool ReadErrorNotificationItemTag(string errorCode, string tag)
        {
            var tagSearchKey = $"{errorCode}{tag}";
            var result = Helpers.Utilities.GetResource(typeof(Exceptions), tagSearchKey);
            if (result == tagSearchKey)
            {
                // A missing "_SHOW" entry defaults to visible, while a missing entry for every
                // other tag becomes empty and therefore false below.
                if (tag == "_SHOW") return true;
                result = string.Empty;
            }

            switch (tag)
            {
                case "_SHOW":
                    // "_SHOW" and "_TS" are true only when the value trims to exactly "1"; "0",
                    // other text, or an empty entry yields false through the break.
                    if (!string.IsNullOrEmpty(result))
                        return result.Trim() == "1";
                    break;
                case "_TS":
                    if (!string.IsNullOrEmpty(result))
                        return result.Trim() == "1";
                    break;
                // "_URL" and "_SOL" need only a non-empty entry; the entry's text itself is read
                // separately by ReadErrorNotificationItemTagContent.
                case "_URL":
                    return !string.IsNullOrEmpty(result);
                case "_SOL":
                    return !string.IsNullOrEmpty(result);
                default:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Returns the resource text for "&lt;code&gt;&lt;suffix&gt;", or an empty string when the
        /// lookup returns the key itself.
        /// </summary>
        private static string ReadErrorNotificationItemTagContent(string errorCode, string tag)
        {
            var tagSearchKey = $"{errorCode}{tag}";
            var result = Helpers.Utilities.GetResource(typeof(Exceptions), tagSearchKey);
            if (result == tagSearchKey)
            {
                result = string.Empty;
            }

            return result;
        }

        /// <summary>
        /// Reads and translates the provided backup error code and assembles the human readable error text,
        /// expanding nested error codes found among the parameters
        /// </summary>
        public static string GetErrorNotificationTextByCode(string errorCode, List<string> errorParameters, ILogProvider logProvider)
        {
            // A known code yields the resource text unencoded, since it may contain markup and
            // placeholders; an unknown code falls back to the code itself, HTML-encoded.
            var errorCodeResult = Helpers.Utilities.GetResource(typeof(Exceptions), errorCode);
            if (errorCodeResult == errorCode)
            {
                errorCodeResult = WebUtility.HtmlEncode(errorCodeResult);
            }
            var result = errorCodeResult;
            if (errorParameters.Any())
            {
                try
                {
                    var parsedErrorParameters = new List<string>();
                    // With ALTERR parameters, each marker consumes every following parameter up to
                    // the next marker as its own sub-parameters. Example:
                    // ["a","ALTERR_X","p1","p2","ALTERR_Y","q1"] gives indexes [1,4]; X gets
                    // ["p1","p2"] (count 4-2), Y gets ["q1"] (count 6-1-4), and the parsed list is
                    // ["a", text of X, text of Y].
                    if (errorParameters.Any(x => x.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)))
                    {
                        var altErrorIndexes = errorParameters.Select((v, i) => new { v, i }).Where(x => x.v.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)).Select(x => x.i).ToArray();
                        var altErrorInd = 0;
                        foreach (var errorParam in errorParameters)
                        {
                            // Plain parameters are kept only before the first marker; once
                            // altErrorInd is non-zero they belong to a marker's sub-range and are
                            // skipped here.
                            if (!errorParam.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) && altErrorInd == 0)
                            {
                                parsedErrorParameters.Add(WebUtility.HtmlEncode(errorParam));
                            }
                            else if (errorParam.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                            {
                                var startIndex = altErrorIndexes[altErrorInd];
                                int count;
                                if (altErrorInd + 1 < altErrorIndexes.Length)
                                    count = altErrorIndexes[altErrorInd + 1] - (startIndex + 1);
                                else
                                    count = errorParameters.Count() - 1 - startIndex;
                                var subErrorParam = errorParameters.GetRange(startIndex + 1, count);
                                // The recursive call formats the nested code with its own
                                // sub-parameters and appends its own error-code span inside the
                                // outer text.
                                parsedErrorParameters.Add(GetErrorNotificationTextByCode(errorParam, subErrorParam, logProvider));
                                altErrorInd++;
                            }
                        }
                    }
                    else
                    {
                        // No markers present, so this branch only HTML-encodes each parameter.
                        parsedErrorParameters = errorParameters.Select(parameter => parameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) ? Helpers.Utilities.GetResource(typeof(Exceptions), parameter) : WebUtility.HtmlEncode(parameter)).ToList();
                    }
                    // Placeholders beyond the parsed count throw FormatException; extra parameters
                    // are ignored by string.Format.
                    result = string.Format(errorCodeResult, parsedErrorParameters.Cast<object>().ToArray());
                }
                catch (Exception ex)
                {
                    // On any failure the exception is only traced, and the text stays the
                    // unformatted resource string with its placeholders still in place.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to process error notification parameters with error: {ex}");
                }
            }
            // The error-code span is always appended, and Windows line breaks are converted to
            // HTML breaks for display.
            return $"{result} {string.Format(ErrorCodeSpan, WebUtility.HtmlEncode(errorCode.Replace("ALTERR_", "")))}".Replace("\r\n", "<br />");
        }
    }
}
