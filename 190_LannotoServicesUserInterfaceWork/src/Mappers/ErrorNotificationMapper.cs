/*
 * Turns error messages into display objects for the notification grid: a per-job summary, a brief
 * for each message and a brief for each message item. The list overload sets its header from the
 * first message, then maps each message, highest severity first; each message maps its items and
 * keeps only those flagged to be shown. Each item's flags and texts come from resource lookups
 * keyed on its error code, alone or with a suffix. Severity picks the CSS classes and summary
 * labels. Item text is HTML built from encoded parameters plus an error code span, and the only
 * state shared across calls is that span template constant.
 */
using Lannoto.Contracts.Data.Jobs;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ErrorNotificationMapper
    {
        /// <summary>
        /// Format string with one placeholder, filled at the end of GetErrorNotificationTextByCode
        /// with the HTML-encoded error code after "ALTERR_" is removed, so "ALTERR_DISK" shows as
        /// "(Error code 'DISK')".
        /// </summary>
        private const string ErrorCodeSpan = "<span class='text-light-gray text-slim'>(Error code '{0}')</span>";

        /// <summary>
        /// Copies identifiers and flags one to one, and derives the icon, text class and summary
        /// label from the single message's severity; the items are mapped afterwards.
        /// </summary>
        public static ErrorNotificationBrief Map(ErrorMessage errorMessage, ILogProvider logProvider)
        {
            var errorNotification = new ErrorNotificationBrief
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
                OperationLabel = Utilities.GetResource(typeof(ErrorJobTypeOperations), Enum.GetName(typeof(ErrorMessageOperationType), errorMessage.OperationType)),
                VirtualMachineName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorTime = Utilities.FormatDateTime(errorMessage.ErrorTime, String.Empty, false, false, false),
                IconClass = MapGridIcon(errorMessage.Severity),
                TextClass = MapTextClass(errorMessage.Severity),
                SummaryLabel = MapSummaryLabel(errorMessage.Severity),
                BackupLocationId = errorMessage.BackupLocationId,
                ShareUnavailable = errorMessage.ShareUnavailable
            };

            // Each item goes through the private item overload; items whose _SHOW resource
            // resolves to false are dropped here.
            foreach (var errorMessageItem in errorMessage.Items)
            {
                var errorNotificationItem = Map(errorMessageItem, logProvider);
                if (errorNotificationItem.Show)
                {
                    errorNotification.ErrorNotificationItems.Add(errorNotificationItem);
                }
            }

            // Now perform a check for the error messages that we have here.
            // If we haven't got any errors to show that means we just had some error messages that we should not have shown in the grid

            if (errorMessage.Items.Any() && !errorNotification.ErrorNotificationItems.Any())
            {
                // Falls back only when there were items and all were hidden, so a message with
                // items never ends up with an empty list; a message with no items keeps an empty
                // list. Example: two items whose _SHOW resources are "0", neither top-level, gives
                // the first item remapped and forced visible.
                if (errorMessage.Items.Any(x => x.TopLevelItem))
                {
                    // We have some errors but were supposed to be hidden. Hence we're forcing the full error message to be shown
                    var errorDuplicate = Map(errorMessage.Items.First(x => x.TopLevelItem), logProvider);
                    errorDuplicate.Show = true;
                    errorNotification.ErrorNotificationItems.Add(errorDuplicate);
                }
                else
                {
                    var errorDuplicate = Map(errorMessage.Items.First(), logProvider);
                    errorDuplicate.Show = true;
                    errorNotification.ErrorNotificationItems.Add(errorDuplicate);
                }
            }

            // Only items that made it into the list count, so a hidden item needing technical
            // support does not set this unless it was the forced fallback.
            errorNotification.TechnicalSupport = errorNotification.ErrorNotificationItems.Any(x => x.TechnicalSupport);

            return errorNotification;
        }

        /// <summary>
        /// A null message yields null rather than an empty brief; any other message is wrapped in a
        /// one-element list so the job-level mapping applies.
        /// </summary>
        public static JobErrorNotificationBrief ToJobErrorNotificationBrief(this ErrorMessage errorMessage, ILogProvider logProvider)
        {
            if (errorMessage == null)
            {
                return null;
            }

            return Map(new List<ErrorMessage> { errorMessage }, logProvider);
        }

        /// <summary>
        /// Header fields all come from the first message, so the list must be non-empty: First()
        /// throws on an empty list. The summary label and text class are the only header values
        /// computed over every message.
        /// </summary>
        public static JobErrorNotificationBrief Map(List<ErrorMessage> errorMessages, ILogProvider logProvider)
        {
            var jobErrorNotificationBrief = new JobErrorNotificationBrief
            {
                ClusterId = errorMessages.First().ClusterGuid,
                HostId = errorMessages.First().HostGuid,
                VirtualMachineSystemId = errorMessages.First().VmGuid,
                JobId = errorMessages.First().JobId,
                OperationType = (int)errorMessages.First().OperationType,
                OperationLabel = Utilities.GetResource(typeof(ErrorJobTypeOperations), Enum.GetName(typeof(ErrorMessageOperationType), errorMessages.First().OperationType)),
                VirtualMachineName = errorMessages.First().VmName,
                HostName = errorMessages.First().HostName,
                SummaryLabel = MapSummaryLabel(errorMessages),
                TextClass = MapTextClass(errorMessages)
            };

            // OrderByDescending is stable, so messages with equal severity keep their input order;
            // higher underlying enum values come first.
            foreach (var error in errorMessages.OrderByDescending(x => x.Severity))
            {
                jobErrorNotificationBrief.ErrorNotifications.Add(Map(error, logProvider));
            }

            // Each job-level flag is true when any mapped message has it set.
            jobErrorNotificationBrief.TechnicalSupport = jobErrorNotificationBrief.ErrorNotifications.Any(x => x.TechnicalSupport);
            jobErrorNotificationBrief.VssError = jobErrorNotificationBrief.ErrorNotifications.Any(x => x.VssError);
            jobErrorNotificationBrief.VssAgentError = jobErrorNotificationBrief.ErrorNotifications.Any(x => x.VssAgentError);

            try
            {
                // Takes the first message, in severity order, that reports an unavailable share
                // and also has a non-blank backup location; if none matches, both job-level fields
                // keep their defaults.
                var errorShareUnavailable = jobErrorNotificationBrief.ErrorNotifications.FirstOrDefault(x => x.ShareUnavailable && !string.IsNullOrWhiteSpace(x.BackupLocationId));
                if (errorShareUnavailable != null)
                {
                    jobErrorNotificationBrief.ShareUnavailable = errorShareUnavailable.ShareUnavailable;
                    jobErrorNotificationBrief.BackupLocationId = errorShareUnavailable.BackupLocationId;
                }
            }
            catch (Exception ex)
            {
                // The failure is only traced and the partly filled brief is still returned.
                logProvider.Trace(MethodBase.GetCurrentMethod().Name, ex); //Ignore errors to not prevent events grid from loading
            }

            return jobErrorNotificationBrief;
        }

        /// <summary>
        /// Each flag and content value is a separate resource lookup of the code plus a suffix.
        /// System errors show the raw code, HTML-encoded, as their text and skip the parameter formatting.
        /// </summary>
        private static ErrorNotificationItemBrief Map(ErrorMessageItem errorMessageItem, ILogProvider logProvider)
        {
            // Flags are read before the content fields below, because the URL and solution lookups
            // are only done when their Has flags are true.
            var errorNotificationItem = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SOL"),
                ErrorText = errorMessageItem.SystemError ? WebUtility.HtmlEncode(errorMessageItem.ErrorCode) : GetErrorNotificationTextByCode(errorMessageItem.ErrorCode, errorMessageItem.ErrorParameters, logProvider),
                SystemError = errorMessageItem.SystemError
            };

            // A false flag stores an empty string rather than null, so consumers can read these
            // fields without null checks.
            errorNotificationItem.KnowledgebaseUrl = errorNotificationItem.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_URL") : String.Empty;
            errorNotificationItem.SolutionText = errorNotificationItem.HasSolution ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_SOL") : String.Empty;

            return errorNotificationItem;
        }

        /// <summary>
        /// Same lookups as the item overload but for a bare code: no parameters are passed, so any
        /// placeholders in the resource text stay unformatted, and the item is never a system
        /// error.
        /// </summary>
        public static ErrorNotificationItemBrief Map(string errorCode, ILogProvider logProvider)
        {
            var errorNotificationItem = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorCode, "_SOL"),
                ErrorText = GetErrorNotificationTextByCode(errorCode, new List<String>(), logProvider),
                SystemError = false
            };

            errorNotificationItem.KnowledgebaseUrl = errorNotificationItem.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorCode, "_URL") : String.Empty;
            errorNotificationItem.SolutionText = errorNotificationItem.HasSolution ? ReadErrorNotificationItemTagContent(errorCode, "_SOL") : String.Empty;

            return errorNotificationItem;
        }

        /// <summary>
        /// Fixed English labels; any severity value outside the three listed ones gets the error
        /// wording.
        /// </summary>
        private static string MapSummaryLabel(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Information:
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
        /// Builds a phrase such as "2 Errors and 1 Warning and " before trimming, from counts of
        /// each severity. Information messages add a fixed phrase with no count, and messages of
        /// other severities are not counted. With no counted messages all parts are empty.
        /// </summary>
        private static string MapSummaryLabel(List<ErrorMessage> errorMessages)
        {
            var errorLabel = String.Empty;
            var warningLabel = String.Empty;
            var infoLabel = String.Empty;

            var numberOfErrors = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var numberOfWarnings = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var numberOfInfos = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Information);

            if (numberOfErrors > 0)
            {
                errorLabel = numberOfErrors == 1 ? "1 Error and " : $"{numberOfErrors} Errors and ";
            }

            if (numberOfWarnings > 0)
            {
                warningLabel = numberOfWarnings == 1 ? "1 Warning and " : $"{numberOfWarnings} Warnings and ";
            }

            if (numberOfInfos > 0)
            {
                infoLabel = $"{"Additional Information"}";
            }

            // Trim removes the trailing space first, and TrimEnd(" and") is then applied to what
            // remains.
            return $"{errorLabel}{warningLabel}{infoLabel}".Trim().TrimEnd(" and");
        }

        /// <summary>
        /// Every severity uses the same icon, and only the background class differs; unlisted
        /// values fall back to the danger background.
        /// </summary>
        private static string MapGridIcon(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Information:
                    return "fa-warning bg-primary";

                case ErrorMessageSeverity.Warning:
                    return "fa-warning bg-warning";

                case ErrorMessageSeverity.Error:
                    return "fa-warning bg-danger";

                default:
                    return "fa-warning bg-danger";
            }
        }

        /// <summary>
        /// Same severity-to-colour choice as the icon, applied to text.
        /// </summary>
        private static string MapTextClass(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Information:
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
        /// Picks the colour of the most severe kind present: any error wins over warnings, and
        /// warnings win over information. An empty list, or one with only other severities, gets
        /// the neutral gray.
        /// </summary>
        private static string MapTextClass(List<ErrorMessage> errorMessages)
        {
            var errors = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warnings = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var infos = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Information);

            if (errors > 0)
            {
                return "text-danger";
            }

            if (warnings > 0)
            {
                return "text-warning";
            }

            if (infos > 0)
            {
                return "text-primary";
            }

            return "text-dark-gray";
        }

        /// <summary>
        /// The key is the code plus the suffix, e.g. "E100" and "_SHOW" give "E100_SHOW". A lookup
        /// that returns the key itself is treated as missing. A missing _SHOW means visible, while
        /// any other missing suffix becomes empty and so false.
        /// </summary>
        private static bool ReadErrorNotificationItemTag(string errorCode, string tag)
        {
            var value = $"{errorCode}{tag}";

            var returnValue = Utilities.GetResource(typeof(Exceptions), value);
            if (returnValue == value)
            {
                // No error item code has been found - always display the error in this case
                if (tag == "_SHOW")
                {
                    return true;
                }

                returnValue = String.Empty;
            }

            switch (tag)
            {
                // _SHOW and _TS are true only when the trimmed text is exactly "1", so " 1 " is
                // true and "0", "yes" or an empty value are false.
                case "_SHOW":
                    if (!string.IsNullOrEmpty(returnValue))
                        return returnValue.Trim() == "1";
                    // Empty values leave the switch and reach the final false.
                    break;

                case "_TS":
                    if (!string.IsNullOrEmpty(returnValue))
                        return returnValue.Trim() == "1";
                    break;

                // _URL and _SOL flags only test that some content exists; the content itself is
                // read by ReadErrorNotificationItemTagContent.
                case "_URL":
                    return !String.IsNullOrEmpty(returnValue);

                case "_SOL":
                    return !String.IsNullOrEmpty(returnValue);

                default:
                    return false;
            }

            return false;
        }

        /// <summary>
        /// Uses the same key and missing-resource rule as the flag reader, returning an empty
        /// string instead of the key.
        /// </summary>
        private static string ReadErrorNotificationItemTagContent(string errorCode, string tag)
        {
            var value = $"{errorCode}{tag}";

            var returnValue = Utilities.GetResource(typeof(Exceptions), value);
            if (returnValue == value)
            {
                returnValue = String.Empty;
            }

            return returnValue;
        }

        /// <summary>
        /// Uses the resource text for the code as a format template. If none exists, the code
        /// itself, HTML-encoded, becomes the template. Found resource text is not encoded, so it
        /// can carry markup.
        /// </summary>
        public static string GetErrorNotificationTextByCode(string errorCode, List<string> errorParameters, ILogProvider logProvider)
        {
            var value = Utilities.GetResource(typeof(Exceptions), errorCode);
            if (value == errorCode)
            {
                // Only the fallback is encoded here; parameters are encoded separately below.
                value = WebUtility.HtmlEncode(value);
            }

            var returnValue = value;

            if (errorParameters.Any())
            {
                try
                {
                    var errorParameterList = new List<string>();

                    // Parameters starting with "ALTERR_" (any case) are nested codes, and the
                    // parameters after each one up to the next such code are its own arguments.
                    // Example: ["a","ALTERR_X","b","c","ALTERR_Y","d"] gives ["a", text of
                    // ALTERR_X with ["b","c"], text of ALTERR_Y with ["d"]].
                    if (errorParameters.Any(x => x.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)))
                    {
                        var parameterIndex = 0;

                        // Positions of the nested codes, e.g. [1,4] for the example above, are
                        // used to size each code's argument range.
                        var errorParameterIndexes = errorParameters.Select((v, i) => new
                                                                        {
                                                                            v,
                                                                            i
                                                                        }).Where(x => x.v.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)).Select(x => x.i)
                                                                    .ToArray();

                        foreach (var errorParameter in errorParameters)
                        {
                            // Plain parameters are kept only while no nested code has been
                            // processed yet; later ones are consumed as arguments of the preceding
                            // nested code.
                            if (!errorParameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) && parameterIndex == 0)
                            {
                                errorParameterList.Add(WebUtility.HtmlEncode(errorParameter));
                            }
                            else if (errorParameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                            {
                                var errorParameterIndex = errorParameterIndexes[parameterIndex];
                                // The range runs to the next nested code, or to the end of the
                                // list for the last one: index 1 followed by 4 gives 4-(1+1)=2
                                // arguments, and index 4 in a list of 6 gives 6-1-4=1.
                                var errorParameterAmount = parameterIndex + 1 < errorParameterIndexes.Length
                                                               ? errorParameterIndexes[parameterIndex + 1] - (errorParameterIndex + 1)
                                                               : errorParameters.Count - 1 - errorParameterIndex;
                                var error = errorParameters.GetRange(errorParameterIndex + 1, errorParameterAmount);

                                // The recursion looks up the full parameter, prefix included, and
                                // its result already carries its own error code span and
                                // line-break conversion.
                                errorParameterList.Add(GetErrorNotificationTextByCode(errorParameter, error, logProvider));

                                parameterIndex++;
                            }
                        }
                    }
                    else
                    {
                        // In this branch each parameter is HTML-encoded before substitution.
                        errorParameterList = errorParameters.Select(x => x.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) ? Utilities.GetResource(typeof(Exceptions), x) : WebUtility.HtmlEncode(x)).ToList();
                    }

                    // Extra parameters are ignored. A placeholder index beyond the list or
                    // malformed braces throws FormatException, which is caught below so the
                    // unformatted template is kept.
                    returnValue = String.Format(value, errorParameterList.Cast<Object>().ToArray());
                }
                catch (Exception ex)
                {
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to process error notification parameters with error: {ex}");
                }
            }

            // The space, the code span and the newline-to-<br /> conversion are applied to the
            // whole string, resource text included. Replace("ALTERR_") is case-sensitive, so a
            // lowercase prefix still shows in the span.
            return $"{returnValue} {String.Format(ErrorCodeSpan, WebUtility.HtmlEncode(errorCode.Replace("ALTERR_", "")))}".Replace(Environment.NewLine, "<br />");
        }
    }
}
