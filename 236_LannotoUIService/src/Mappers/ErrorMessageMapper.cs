/*
 * Turns an error message into the brief form the UI displays, and maps a severity to icon classes.
 * Each item's text, solution, support link and support flag come from entries in the exceptions
 * resource set: the error code itself, or the code plus "_SOL", "_URL" or "_TS". The "_SHOW" entry
 * decides whether the item is listed. When every item is hidden, one item is still shown, so a
 * message with items never produces an empty list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Resources;
using Lannoto.UI.Service.Interface.Dto;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.UI.Service.Mappers
{
    public static class ErrorMessageMapper
    {
        /// <summary>
        /// Every lookup in this class reads from this one resource manager, so all of a code's
        /// entries must live in the same resource set.
        /// </summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                return Lannoto.Resources.Strings.Exceptions.ResourceManager;
            }
        }

        /// <summary>
        /// All three severities share the same icon class and differ only in the background class;
        /// any other enum value throws rather than falling back to a default icon.
        /// </summary>
        public static string MapGridIcon(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Info: return "fa-warning bg-primary";
                case ErrorMessageSeverity.Warning: return "fa-warning bg-warning";
                case ErrorMessageSeverity.Error: return "fa-warning bg-danger";
                default: throw new ArgumentOutOfRangeException("severity");
            }
        }

        public static ErrorMessageBrief Map(ErrorMessage errorMessage, ILogProvider logProvider)
        {
            // Enum values are stored as their integer values and the time is passed on as a
            // formatted string; the items are filled in below.
            var brief = new ErrorMessageBrief
            {
                Guid = errorMessage.Guid,
                VmGuid = errorMessage.VmGuid,
                VmName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorGroupGuid = errorMessage.ErrorGroupGuid,
                ErrorTime = Helpers.Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty),
                JobId = errorMessage.JobId,
                OperationType = (int)errorMessage.OperationType,
                VssError = errorMessage.VssError,
                VssAgentError = errorMessage.VssAgentError,
                Severity = (int)errorMessage.Severity,
                HidePopup = errorMessage.HidePopup
            };

            foreach (var errorItem in errorMessage.Items)
            {
                var errorText = string.Empty;
                var solution = string.Empty;
                var supportLink = string.Empty;
                var show = ShowErrorMessageItem(errorItem);
                var hasSupport = false;
                if (show)
                {
                    // A system error skips every resource lookup, so its solution and link stay
                    // empty and its support flag stays false.
                    if (errorItem.SystemError)
                    {
                        // The code is used as-is, so braces in it are kept literally.
                        errorText = errorItem.ErrorCode;
                    }
                    else
                    {
                        supportLink = GetErrorMessageItemSupportLink(errorItem);
                        hasSupport = HasErrorMessageItemTechnicalSupport(errorItem);
                        errorText = GetErrorMessageItemErrorText(errorItem, logProvider);
                        solution = GetErrorMessageItemErrorSolution(errorItem);
                    }

                    // If no text was produced, the raw code is used, so the entry is never blank
                    // while the code has a value.
                    if (errorText == "")
                    {
                        errorText = errorItem.ErrorCode;
                    }

                    // Only items that passed the visibility check reach this point, which is why
                    // Show is always true here.
                    brief.ErrorMessageItems.Add(new ErrorMessageItemBrief
                    {
                        SystemError = errorItem.SystemError,
                        Show = true,
                        SupportLink = supportLink,
                        Support = hasSupport,
                        ErrorSolution = solution,
                        ErrorText = errorText
                    });
                }
            }

            // If every item was hidden, one is shown anyway. For example, if three items all have
            // "_SHOW" set to "0" and the second is marked top level, the second is shown. This
            // path runs the resource lookups even for a system error.
            if (errorMessage.Items.Any() && !brief.ErrorMessageItems.Any())
            {
                var item = errorMessage.Items.Any(x => x.TopLevelItem)
                    ? errorMessage.Items.First(x => x.TopLevelItem)
                    : errorMessage.Items.First();

                var supportLink = GetErrorMessageItemSupportLink(item);
                var hasSupport = HasErrorMessageItemTechnicalSupport(item);
                var errorText = GetErrorMessageItemErrorText(item, logProvider);
                var solution = GetErrorMessageItemErrorSolution(item);

                brief.ErrorMessageItems.Add(new ErrorMessageItemBrief
                {
                    SystemError = item.SystemError,
                    Show = true,
                    SupportLink = supportLink,
                    Support = hasSupport,
                    ErrorSolution = solution,
                    ErrorText = errorText
                });
            }

            return brief;
        }

        private static bool ShowErrorMessageItem(ErrorMessageItem errorMessageItem)
        {
            // Determines is the error message item should be displayed
            try
            {
                // Only an entry of exactly "1" shows the item; any other value, such as "0", hides
                // it.
                var show = ResourceManager.GetString(errorMessageItem.ErrorCode + "_SHOW");
                if (show == null)
                {
                    // If _SHOW is set to null, this value is not specified and thus the error message should be displayed
                    return true;
                }

                return show == "1";
            }
            catch (Exception)
            {
                //If no _SHOW value is not specified, then the error message will be displayed
                return true;
            }
        }

        private static bool HasErrorMessageItemTechnicalSupport(ErrorMessageItem errorMessageItem)
        {
            // Finds the technical support availability
            var support = ResourceManager.GetString(errorMessageItem.ErrorCode + "_TS");
            // The flag is set only by an entry of exactly "1"; a missing, empty or other value
            // means no support.
            if (string.IsNullOrEmpty(support))
            {
                return false;
            }

            if (support == "1")
            {
                return true;
            }

            return false;
        }

        private static string GetErrorMessageItemSupportLink(ErrorMessageItem errorMessageItem)
        {
            // Finds the support link for inbuilt error messages
            var link = ResourceManager.GetString(errorMessageItem.ErrorCode + "_URL");
            // A missing or empty entry becomes an empty string, so callers never get null.
            if (string.IsNullOrEmpty(link))
            {
                return string.Empty;
            }

            return link;
        }

        /// <summary>
        /// Passes the item's code and parameters on to the code-based lookup and keeps the same
        /// appendCode default.
        /// </summary>
        public static string GetErrorMessageItemErrorText(ErrorMessageItem errorMessageItem, ILogProvider logProvider, bool appendCode=true)
        {
            return GetErrorMessageTextByCode(errorMessageItem.ErrorCode, errorMessageItem.ErrorParameters, logProvider, appendCode);
        }

        private static string GetErrorMessageItemErrorSolution(ErrorMessageItem errorMessageItem)
        {
            // Finds the solution to the error
            var solution = ResourceManager.GetString(errorMessageItem.ErrorCode + "_SOL");
            // A missing or empty entry becomes an empty string, so callers never get null.
            if (string.IsNullOrEmpty(solution))
            {
                return String.Empty;
            }

            return solution;
        }

        public static string GetErrorMessageTextByCode(string errorCode, List<string> errorParameters, ILogProvider logProvider, bool appendCode = true)
        {
            // The text is looked up under the error code itself, with no suffix.
            var errorText = Helpers.Utilities.GetResource(typeof(Lannoto.Resources.Strings.Exceptions), errorCode);

            if (string.IsNullOrEmpty(errorText))
            {
                // For an unknown code the bare code is returned, without the "(code)" suffix even
                // when appendCode is true.
                return errorCode;
            }

            // Format the error text if it contains parameters
            if (errorParameters != null && errorParameters.Count > 0)
            {
                try
                {
                    // Parameters fill the numbered placeholders: the text "Disk {0} full" with
                    // parameters ["C:"] gives "Disk C: full".
                    errorText = string.Format(errorText, errorParameters.Cast<object>().ToArray());
                }
                catch (Exception ex)
                {
                    // If formatting fails, for example because the text uses {1} but only one
                    // parameter was passed, the unformatted text is kept and the failure is only
                    // traced. The log provider is used only on this path.
                    logProvider.Trace(MethodBase.GetCurrentMethod().Name,
                        string.Format("Failed to process error notification parameters with error: {0}",
                            ex));
                }
            }

            // For the example above with code E123, the result is "Disk C: full (E123)".
            if (appendCode)
            {
                // The code is appended as plain text, so any brace left in the text is kept as it
                // is.
                errorText = $"{errorText} ({errorCode})";
            }

            return errorText;
        }
    }
}
