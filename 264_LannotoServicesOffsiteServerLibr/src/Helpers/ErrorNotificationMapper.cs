/*
 * Turns stored error messages and bare error codes into display DTOs whose flags, texts, links and
 * CSS classes come from the Exceptions resources. Each error code is looked up with suffixes
 * (_SHOW, _TS, _URL, _SOL), and a lookup that returns the key unchanged is treated as a missing
 * resource. The job-level Map builds one header from the first message and maps every message
 * through the single-message Map. The single-message Map maps each item through the item overload,
 * which calls the tag readers and GetErrorNotificationTextByCode. That method may call itself for
 * error codes nested in parameters and returns an HTML fragment ending in an error-code span.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
using Lannoto.Providers.MspClient.Helpers;
using Lannoto.Resources.Strings;

namespace Lannoto.Services.OffsiteServer.Library.Helpers
{
    public static class ErrorNotificationMapper
    {
        /// <summary>
        /// Template appended to every notification text; {0} gets the HTML-encoded code with
        /// "ALTERR_" removed, so "ALTERR_12" renders as (Error code '12').
        /// </summary>
        private const string ErrorCodeSpan = "<span class='text-light-gray text-slim'>(Error code '{0}')</span>";

        /// <summary>
        /// Copies identifiers and names from the message and derives icon, text class and summary
        /// label from its severity. It then keeps only the items whose _SHOW tag resolves to true.
        /// </summary>
        public static ErrorNotificationBrief Map(ErrorMessage errorMessage, ILogProvider logProvider)        
        {
            var result = new ErrorNotificationBrief()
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
                OperationLabel = Utilities.GetResource(typeof(ErrorJobTypeOperations), System.Enum.GetName(typeof(ErrorMessageOperationType), errorMessage.OperationType)),
                VirtualMachineName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorTime = Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty),
                IconClass = MapGridIcon(errorMessage.Severity),
                TextClass = MapTextClass(errorMessage.Severity),
                SummaryLabel = MapSummaryLabel(errorMessage.Severity)
            };

            // Each item is mapped in full before the Show check, so hidden items still cost their
            // resource lookups.
            foreach (var item in errorMessage.Items)
            {
                var temp = Map(item, logProvider);

                if (temp.Show)
                {
                    result.ErrorNotificationItems.Add(temp);
                }
            }

            // If the message has items but every one was hidden, one is shown anyway so the
            // notification never renders without detail; a message with no items yields an empty
            // list.
            if (errorMessage.Items.Any() && !result.ErrorNotificationItems.Any())
            {
                // prefer the top level item, if any
                if (errorMessage.Items.Any(x => x.TopLevelItem == true))
                {
                    // The chosen item is mapped again rather than reused from the loop, and Show
                    // is forced on over its resource value.
                    var displayItem = Map(errorMessage.Items.First(x => x.TopLevelItem == true), logProvider);
                    displayItem.Show = true;
                    result.ErrorNotificationItems.Add(displayItem);
                }
                else
                {
                    var displayItem = Map(errorMessage.Items.First(), logProvider);
                    displayItem.Show = true;
                    result.ErrorNotificationItems.Add(displayItem);
                }
            }

            // Computed after the fallback, so a forced item's _TS flag also counts.
            result.TechnicalSupport = result.ErrorNotificationItems.Any(x => x.TechnicalSupport);

            return result;
        }

        /// <summary>
        /// Returns null for a null or empty list; otherwise header fields come from the first
        /// message only, while the summary label and text class reflect all messages.
        /// </summary>
        public static JobErrorNotificationBrief Map(List<ErrorMessage> errorMessages, ILogProvider logProvider)
        {
            if (errorMessages == null || !errorMessages.Any()) 
            {
                return null;
            }

            var result = new JobErrorNotificationBrief
            {
                ClusterId = errorMessages.First().ClusterGuid,
                HostId = errorMessages.First().HostGuid,
                VirtualMachineSystemId = errorMessages.First().VmGuid,
                JobId = errorMessages.First().JobId,
                OperationType = (int)errorMessages.First().OperationType,
                OperationLabel = Utilities.GetResource(typeof(ErrorJobTypeOperations), System.Enum.GetName(typeof(ErrorMessageOperationType), errorMessages.First().OperationType)),
                VirtualMachineName = errorMessages.First().VmName,
                HostName = errorMessages.First().HostName,
                SummaryLabel = MapSummaryLabel(errorMessages),
                TextClass = MapTextClass(errorMessages)
            };

            // Higher severity enum values come first; OrderByDescending is stable, so messages of
            // equal severity keep their input order.
            foreach (var item in errorMessages.OrderByDescending(x => x.Severity))
            {
                result.ErrorNotifications.Add(Map(item, logProvider));
            }

            // Job-level flags are true when any mapped message has them, and each message's flags
            // were already rolled up from its own items.
            result.TechnicalSupport = result.ErrorNotifications.Any(x => x.TechnicalSupport);
            result.VssError = result.ErrorNotifications.Any(x => x.VssError);
            result.VssAgentError = result.ErrorNotifications.Any(x => x.VssAgentError);

            return result;
        }

        /// <summary>
        /// For a system error the raw code itself, HTML-encoded, becomes the text, and
        /// ErrorParameters are not used. The tag flags are still looked up with the code as the
        /// key.
        /// </summary>
        private static ErrorNotificationItemBrief Map(ErrorMessageItem errorMessageItem, ILogProvider logProvider)
        {
            var result = new ErrorNotificationItemBrief
            {
                Show = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SHOW"),
                TechnicalSupport = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_TS"),
                HasKnowledgebaseUrl = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_URL"),
                HasSolution = ReadErrorNotificationItemTag(errorMessageItem.ErrorCode, "_SOL"),
            };

            result.ErrorText = errorMessageItem.SystemError ? WebUtility.HtmlEncode(errorMessageItem.ErrorCode) : GetErrorNotificationTextByCode(errorMessageItem.ErrorCode, errorMessageItem.ErrorParameters, logProvider);
            result.SystemError = errorMessageItem.SystemError;
            // Content is fetched only when the flag is set, so a missing tag gives an empty string
            // rather than the key.
            result.KnowledgebaseUrl = result.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_URL") : string.Empty;
            result.SolutionText = result.HasSolution ? ReadErrorNotificationItemTagContent(errorMessageItem.ErrorCode, "_SOL") : string.Empty;            

            return result;
        }

        /// <summary>
        /// Maps a bare code with no parameters, so the resource text is returned without
        /// string.Format and only gets the error-code span.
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
                SystemError = false,
            };
            result.KnowledgebaseUrl = result.HasKnowledgebaseUrl ? ReadErrorNotificationItemTagContent(errorCode, "_URL") : string.Empty;
            result.SolutionText = result.HasSolution ? ReadErrorNotificationItemTagContent(errorCode, "_SOL") : string.Empty;

            return result;
        }

        /// <summary>
        /// Values outside the three known severities fall back to the error label.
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
        /// Builds a count-based label. For example, 2 errors, 1 warning and no information give "2
        /// Errors and 1 Warning and " before Trim and TrimEnd. A list with none of the three
        /// severities gives an empty string.
        /// </summary>
        private static string MapSummaryLabel(List<ErrorMessage> errorMessages)
        {
            string errorSummary = string.Empty;
            string warningSummary = string.Empty;
            string informationSummary = string.Empty;

            var errorCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warningCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var informationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Information);

            if (errorCount > 0)
            {
                errorSummary = errorCount == 1 ? "1 Error and " : $"{errorCount} Errors and ";
            }

            if (warningCount > 0)
            {
                warningSummary = warningCount == 1 ? "1 Warning and " : $"{warningCount} Warnings and ";
            }

            if (informationCount > 0)
            {
                // Information is never counted in the label, only noted as present.
                informationSummary = "Additional Information";
            }

            return $"{errorSummary}{warningSummary}{informationSummary}".Trim().TrimEnd(" and");
        }

        /// <summary>
        /// Every severity uses the same icon; only the background class changes, and unknown values
        /// get the error colour.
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
        /// The most severe level present decides the class. A list with no Error, Warning or
        /// Information messages gets text-dark-gray.
        /// </summary>
        private static string MapTextClass(List<ErrorMessage> errorMessages)
        {
            var errorCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Error);
            var warningCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Warning);
            var informationCount = errorMessages.Count(x => x.Severity == ErrorMessageSeverity.Information);

            if (errorCount > 0)
            {
                return "text-danger";
            }
            else if (warningCount > 0)
            {
                return "text-warning";
            }
            else if (informationCount > 0)
            {
                return "text-primary";
            }
            else
            {
                return "text-dark-gray";
            }
        }
        /// <summary>
        /// Names of all possible error messages in the Exceptions.resx file need to be in the format
        /// ALTERR_[number] - E.g.ALTERR_12
        /// Codes that end in nothing just 
        ///     have information about an error that appeared - S010012345ALTERR_12
        /// Codes ending with: 
        ///     _SHOW - will help you determine whether the information should be shown - S010023847ALTERR_12_SHOW
        ///     _URL - will offer back parameterized URL linked to this particular error - S010023847ALTERR_12_URL
        ///     _TS - will let you know whether information is mainly to be sent to technical support - ALTERR_12_TS
        /// </summary>
        private static bool ReadErrorNotificationItemTag(string errorCode, string tag)
        {
            // For example, code "ALTERR_12" with tag "_SHOW" looks up "ALTERR_12_SHOW".
            var errorKey = errorCode + tag;
            var resourceItem = Utilities.GetResource(typeof(Exceptions), errorKey);

            //If the resource is not found the item is shown by default and any other tag is treated as absent
            if (resourceItem == errorKey)
            {
                if (tag == "_SHOW")
                {
                    return true;
                }

                resourceItem = String.Empty;
            }

            //Otherwise return whether tag available or not
            switch (tag)
            {
                // _SHOW and _TS are true only when the trimmed value is exactly "1"; any other
                // text such as "0" or "true" gives false.
                case "_SHOW":
                    if(!String.IsNullOrEmpty(resourceItem))
                    {
                        switch (resourceItem.Trim())
                        {
                            case "1":
                                return true;
                        }
                    }
                    break;
                case "_TS":
                    if (!String.IsNullOrEmpty(resourceItem))
                    {
                        switch (resourceItem.Trim())
                        {
                            case "1":
                                return true;
                        }
                    }
                    break;
                // For _URL and _SOL any non-empty value counts as present, because the value
                // itself is the content read later.
                case "_URL":
                    return !String.IsNullOrEmpty(resourceItem);
                case "_SOL":
                    return !String.IsNullOrEmpty(resourceItem);
                // Tags other than the four known ones are never set.
                default:
                    return false;
            }
            return false;
        }

        /// <summary>
        /// Returns the resource text for code plus tag, or an empty string when the key comes back
        /// unchanged.
        /// </summary>
        private static string ReadErrorNotificationItemTagContent(string errorCode, string tag)
        {
            string key = $"{errorCode}{tag}";
            var resourceItem = Utilities.GetResource(typeof(Exceptions), key);

            //If the resource is not found return the default value - that nothing is to be shown
            if (resourceItem == key)
            {
                resourceItem = String.Empty;
            }

            return resourceItem;
        }

        /// <summary>
        /// Looks up the code's text and, if it has parameters, formats them into it before
        /// appending the error-code span. errorParameters must be non-null, because Any() runs
        /// outside the try block.
        /// </summary>
        public static string GetErrorNotificationTextByCode(string errorCode, List<string> errorParameters, ILogProvider logProvider)
        {
            var result = Utilities.GetResource(typeof(Exceptions), errorCode);
            // Only an unresolved code is HTML-encoded here. Resolved resource text is used as-is
            // as the format string.
            if (result == errorCode)
            {
                result = WebUtility.HtmlEncode(result);
            }
            var errorText = result;

            if (errorParameters.Any())
            {
                try
                {
                    var tmpErrorParameters = new List<string>();

                    //part of the error parameters might be error notification error codes, so we need to check this on post processing and to translate them into resources
                    if (errorParameters.Any(x => x.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)))
                    {
                        //we need to get the index of the all error parameters that are error codes
                        //we'll use its index to get the range of error parameters that are part of the first error code
                        //remaining ones are still part of this error notification
                        //we need to take into consideration the fact that an error code can have multipile error notification parameters

                        var gets = 0;
                        // Positions of the nested codes. For ["vm1","ALTERR_5","a","ALTERR_7","b"]
                        // this gives [1,3].
                        var indexes = errorParameters.Select((v, i) => new { v, i }).Where(x => x.v.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)).Select(x => x.i).ToArray();
                        foreach (var errorParameter in errorParameters)
                        {
                            // Plain parameters are kept only before the first nested code. Once
                            // gets is non-zero, later plain parameters belong to a nested code's
                            // range and are skipped here.
                            if (!errorParameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) && gets == 0)
                            {
                                tmpErrorParameters.Add(WebUtility.HtmlEncode(errorParameter));
                            }
                            else if (errorParameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                            {
                                // gets counts the nested codes already handled, so it indexes the
                                // current code's position.
                                var index = indexes[gets];

                                // In the example, ALTERR_5 at index 1 gets length 3-(1+1)=1,
                                // covering ["a"]. ALTERR_7 at index 3 is the last code and gets
                                // 5-1-3=1, covering ["b"].
                                var length = gets + 1 < indexes.Length ?
                                //if the current error code is followed by another error code we should get all notification parameters till the next error code
                                    indexes[gets + 1] - (index + 1) :
                                    //otherwise we should get all notification params till the end of the list
                                    errorParameters.Count - 1 - index;

                                var range = errorParameters.GetRange(index + 1, length);

                                // The nested text comes from a recursive call, so it carries its
                                // own error-code span. The example ends with ["vm1", text of
                                // ALTERR_5, text of ALTERR_7].
                                tmpErrorParameters.Add(GetErrorNotificationTextByCode(errorParameter, range, logProvider));
                                gets++;
                            }
                        }
                    }
                    else
                    {
                        // With no nested codes, each parameter is HTML-encoded before formatting.
                        tmpErrorParameters = errorParameters.Select(parameter => parameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) ? Utilities.GetResource(typeof(Exceptions), parameter) : WebUtility.HtmlEncode(parameter)).ToList();
                    }

                    // string.Format ignores surplus arguments. If the text has a placeholder
                    // beyond the argument count, it throws a FormatException; that exception is
                    // caught below, so errorText stays the unformatted text.
                    errorText = string.Format(result, tmpErrorParameters.Cast<object>().ToArray());
                }
                catch (Exception ex)
                {
                    // In case some unpredicted parameters are out of order
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name, $"Failed to process error notification parameters with error: {ex}");
                }
            }

            // The CRLF-to-<br /> replacement runs over the whole string, span included, after
            // formatting. As a result, line breaks from both the resource text and the nested
            // parameter texts become HTML breaks.
            return $"{errorText} {string.Format(ErrorCodeSpan, WebUtility.HtmlEncode(errorCode.Replace("ALTERR_", "")))}".Replace("\r\n", "<br />");
        }
    }
}
