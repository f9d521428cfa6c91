/*
 * Shared helpers that turn error severities into summary labels and CSS classes for the client,
 * and error codes into display text read from the Exceptions resources. The single-severity
 * overloads map one ErrorMessageSeverity, while the list overloads summarize a job's messages by
 * counting each severity. GetErrorNotificationTextByCode formats a resource text with its
 * parameters and resolves parameters that start with ALTERR_ as nested error codes, recursively.
 * It then appends an HTML span that shows the code.
 */
#region
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Resources.Strings;

#endregion

namespace Lannoto.Contracts.Mappers.Errors
{
    public static class CommonMappers
    {
        /// <summary>
        /// HTML fragment appended to every notification text, where {0} receives the error code
        /// with the ALTERR_ prefix removed.
        /// </summary>
        private const string ErrorCodeSpan = "<span class='text-light-gray text-slim'>(Error code '{0}')</span>";

        /// <summary>
        /// Removes the suffix once, and only when the input ends with it; a null input or suffix
        /// returns the input unchanged. It drops the dangling " and" from the list summary label.
        /// </summary>
        private static string TrimEnd(this string input, string suffixToRemove)
        {
            if (input != null && suffixToRemove != null && input.EndsWith(suffixToRemove))
            {
                return input.Substring(0, input.Length - suffixToRemove.Length);
            }

            return input;
        }

        /// <summary>
        /// Unknown severities fall back to the Error wording.
        /// </summary>
        public static string MapSummaryLabel(this ErrorMessageSeverity severity)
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
        /// Builds one label from per-severity counts. Errors and warnings show their count with
        /// singular or plural wording, while Info adds a fixed phrase whatever its count.
        /// </summary>
        public static string MapSummaryLabel(this List<ErrorMessage> errorMessages)
        {
            var errorPart = string.Empty;
            var warningPart = string.Empty;
            var infoPart = string.Empty;

            var errorCount = errorMessages.Count((x) => x.Severity == ErrorMessageSeverity.Error);
            if (errorCount > 0)
            {
                errorPart = errorCount == 1 ? "1 Error and " : string.Format("{0} Errors and ", errorCount);
            }

            var warningCount = errorMessages.Count((x) => x.Severity == ErrorMessageSeverity.Warning);
            if (warningCount > 0)
            {
                warningPart = warningCount == 1 ? "1 Warning and " : string.Format("{0} Warnings and ", warningCount);
            }

            var infoCount = errorMessages.Count((x) => x.Severity == ErrorMessageSeverity.Info);
            if (infoCount > 0)
            {
                infoPart = "Additional Information";
            }

            // Two errors, one warning and no info give "2 Errors and 1 Warning and ", which Trim
            // and the suffix removal turn into "2 Errors and 1 Warning". One error plus info gives
            // "1 Error and Additional Information", and an empty list gives an empty string.
            return string.Format("{0}{1}{2}", errorPart,warningPart,infoPart).Trim().TrimEnd(" and");
        }

        /// <summary>
        /// Every severity uses the same icon and only the background class changes; unknown values
        /// get the danger background.
        /// </summary>
        public static string MapGridIcon(this ErrorMessageSeverity severity)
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

        public static string MapTextClass(this ErrorMessageSeverity severity)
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
        /// Picks the class of the most severe level present, so any Error wins over Warning and
        /// Warning over Info. A list with none of these three gets the gray class.
        /// </summary>
        public static string MapTextClass(this List<ErrorMessage> errorMessages)
        {
            var errorCount = errorMessages.Count((x) => x.Severity == ErrorMessageSeverity.Error);
            if (errorCount > 0)
            {
                return "text-danger";
            }

            var warningCount = errorMessages.Count((x) => x.Severity == ErrorMessageSeverity.Warning);
            if (warningCount > 0)
            {
                return "text-warning";
            }

            var infoCount = errorMessages.Count((x) => x.Severity == ErrorMessageSeverity.Info);
            if (infoCount > 0)
            {
                return "text-primary";
            }

            return "text-dark-gray"; //just a safeguard
        }

        /// <summary>
        /// Reads the resource manager for a specific error text/title/solution by error code and a predefined tag.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="tag"></param>
        /// <param name="productName">Product name from managed service, only for WelleRix</param>
        /// <returns></returns>
        public static string ReadErrorNotificationItemTagContent(string errorCode,string tag, string productName)
        {
            // The resource key is the code with the tag appended directly, so code "E1" and tag
            // "Title" give "E1Title".
            var resourceName = string.Format("{0}{1}",errorCode,tag);
            var errorText = Utilities.GetResource(Exceptions.ResourceManager, resourceName, productName);

            // A result equal to the key is treated as a missing resource and returned as an empty
            // string.
            if (errorText == resourceName)
            {
                errorText = string.Empty; //erroneous string output from resource manager
            }

            return errorText;
        }

        /// <summary>
        /// Maps a notification text from error code and parameters.
        /// </summary>
        /// <param name="errorCode"></param>
        /// <param name="errorParameters"></param>
        /// <param name="productName">Product name from managed service, only for WelleRix</param>
        /// <returns></returns>
        public static string GetErrorNotificationTextByCode(string errorCode, List<string> errorParameters, string productName)
        {
            // errorText stays unformatted so it can be returned as-is if formatting with the
            // parameters fails.
            var errorText = Utilities.GetResource(Exceptions.ResourceManager, errorCode, productName);
            var outputString = errorText;

            if (errorParameters.Any())
            {
                try
                {
                    List<string> stringParameters = new List<string>();

                    // A parameter starting with ALTERR_ (any case) opens a nested error. The
                    // parameters after it, up to the next ALTERR_ entry or the end of the list,
                    // belong to that nested code and not to the outer text.
                    if (errorParameters.Any((x) => x.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)))
                    {
                        int nestedErrorCount = 0;

                        // Positions of all ALTERR_ markers, used to find where each nested group
                        // ends.
                        int[] nestedErrorIndexes = errorParameters
                            .Select((v, i) => new { v, i })
                            .Where(x => x.v.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                            .Select(x => x.i)
                            .ToArray();

                        foreach (var param in errorParameters)
                        {
                            // Plain parameters count for the outer text only before the first
                            // marker. After one, non-marker entries are consumed as nested
                            // parameters and skipped here.
                            if (!param.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase) && nestedErrorCount == 0)
                            {
                                stringParameters.Add(param);
                                continue;
                            }
                            else if (param.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase))
                            {
                                // Take ["a","ALTERR_X","p1","p2","ALTERR_Y","q1"], which gives
                                // indexes [1,4]. X takes 4-(1+1)=2 parameters (p1, p2), and Y, the
                                // last marker, takes (6-1)-4=1 (q1). The outer parameters are then
                                // "a", the text of X and the text of Y.
                                var currentIndex = nestedErrorIndexes[nestedErrorCount];
                                int itemCount;

                                if (nestedErrorCount + 1 <nestedErrorIndexes.Length)
                                {
                                    itemCount = nestedErrorIndexes[nestedErrorCount + 1] - (currentIndex + 1);
                                }
                                else
                                {
                                    itemCount = (errorParameters.Count - 1) - currentIndex;
                                }
    
                                var nestedParameters = errorParameters.GetRange(currentIndex + 1, itemCount);
                                // Recursive call, so the nested text carries its own error code
                                // span.
                                stringParameters.Add(GetErrorNotificationTextByCode(param, nestedParameters, productName));
                                nestedErrorCount++;
                                continue;
                            }
                        }
                    }
                    else
                    {
                        // No marker is present in this branch, so every parameter passes through
                        // unchanged.
                        stringParameters = errorParameters
                                                        .Select(parameter => parameter.StartsWith("ALTERR_", StringComparison.OrdinalIgnoreCase)
                                                                                    ? Utilities.GetResource(Exceptions.ResourceManager, parameter, productName)
                                                                                    : parameter).ToList();
                    }
                    

                    // Parameters fill positional placeholders {0}, {1} and so on in the resource
                    // text. A format failure or any other exception here is logged, and the
                    // unformatted text is kept.
                    outputString = string.Format(errorText, stringParameters.Cast<object>().ToArray());
                }
                catch (Exception ex)
                {
                    Tracer.Warn($"Failed to process error notification parameters with error: {ex}", typeof(CmcErrorNotificationMapper), nameof(GetErrorNotificationTextByCode));
                }
            }

            // Appends the code span and converts CRLF line breaks to HTML breaks for display.
            return
                string.Format("{0} {1}", outputString, string.Format(ErrorCodeSpan, errorCode.Replace("ALTERR_", "")))
                    .Replace("\r\n", "<br />");
        }
    }


}
