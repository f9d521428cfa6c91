/*
 * Converts stored error messages into brief DTOs for display, turning each item's error code into
 * resolved message text and a suggested solution. The whole-message Map calls the item Map for
 * each item; the item Map builds an ErrorInfo through the private Map and resolves it, and falls
 * back to the raw error code when that fails. TranslateErrorCode builds an ErrorInfo the same way
 * for a single brief and returns only its message text. MapGridIcon turns a severity into icon CSS
 * classes.
 */
using System;
using System.Linq;
using System.Resources;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Dto;
using Lannoto.Contracts.Mappers.Helpers;
using Lannoto.Resources.Strings;

namespace Lannoto.Contracts.Mappers.Errors
{
    public static class ErrorMessageMapper
    {
        /// <summary>
        /// Exposes the resources of the Exceptions class, which is also the default lookup source
        /// when an item or brief has no ErrorInfoType.
        /// </summary>
        public static ResourceManager ResourceManager => Exceptions.ResourceManager;

        /// <summary>
        /// Info, Warning and Error all use the fa-warning glyph and differ only in the background
        /// class; any other value throws ArgumentOutOfRangeException.
        /// </summary>
        public static string MapGridIcon (ErrorMessageSeverity severity)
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
                    throw new ArgumentOutOfRangeException(nameof(severity));
            }
        }

        public static Lannoto.Contracts.Dto.ErrorMessageBrief Map(ErrorMessage errorMessage)
        {
            // A null message maps to null rather than throwing.
            if (errorMessage == null)
                return null;

            var errorMessageBrief = new Lannoto.Contracts.Dto.ErrorMessageBrief
            {
                Guid = errorMessage.Guid,
                VmGuid = errorMessage.VmGuid,
                VmName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorGroupGuid = errorMessage.ErrorGroupGuid,
                ErrorTime = Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty, false, false, false, false),
                JobId = errorMessage.JobId,
                OperationType = (int) errorMessage.OperationType,
                VssError = errorMessage.VssError,
                VssAgentError = errorMessage.VssAgentError,
                Severity = (int) errorMessage.Severity,
                HidePopup = errorMessage.HidePopup
            };

            foreach (var errorMessageItem in errorMessage.Items)
            {
                string itemErrorMessage = "";
                // Items are mapped with a null product name.
                var errorMessageItemBrief = Map(errorMessageItem, null);
                if (errorMessageItemBrief.Show)
                {
                    // A system-error item only sets the local itemErrorMessage to its code and is
                    // not added to ErrorMessageItems here.
                    if (errorMessageItem.SystemError)
                    {
                        itemErrorMessage = errorMessageItem.ErrorCode;
                    }
                    else if (errorMessageItemBrief != null)
                    {
                        // Non-system items whose brief has Show set are added to the list.
                        errorMessageBrief.ErrorMessageItems.Add(errorMessageItemBrief);
                    }
                    else if (string.IsNullOrEmpty(itemErrorMessage))
                    {
                        itemErrorMessage = errorMessageItem.ErrorCode;
                        errorMessageBrief.ErrorMessageItems.Add(new ErrorMessageItemBrief
                        {
                            Show = true,
                            ErrorText = itemErrorMessage
                        });
                    }
                }
            }

            // For example, items [system A, system B marked TopLevelItem] leave the list empty
            // after the loop, so B is mapped and added as the single entry.
            if (errorMessage.Items.Any() && !errorMessageBrief.ErrorMessageItems.Any())
            {
                //This scenario happens when all errors are hidden from the user, prevents an empty popup.
                var errorMessageItem = errorMessage.Items.Any(x => x.TopLevelItem) ? errorMessage.Items.First(x => x.TopLevelItem) : errorMessage.Items.First();
                // If this fallback mapping throws, the warning is traced and the brief is returned
                // with an empty item list.
                try
                {
                    errorMessageBrief.ErrorMessageItems.Add(Map(errorMessageItem, null));
                }
                catch (Exception e)
                {
                    Tracer.Warn("Failed to map error message item", e);
                }
            }

            return errorMessageBrief;
        }

        /// <summary>
        /// Resolves the item's ErrorInfo and copies its URL, support flag, message and solution,
        /// with product names in the text sanitized for productName. Any exception is traced, and a
        /// brief showing the raw ErrorCode is returned instead.
        /// </summary>
        public static ErrorMessageItemBrief Map(ErrorMessageItem errorMessageItem, string productName)
        {
            try
            {
                var itemErrorMessage = Map(errorMessageItem);
                var solution = itemErrorMessage?.Resolve();
                return new ErrorMessageItemBrief
                {
                    SystemError = errorMessageItem.SystemError,
                    Show = true,
                    SupportLink = solution.Url,
                    Support = solution.TechSupportEnabled,
                    ErrorText = solution.Message.SanitizeProductName(productName),
                    ErrorSolution = solution.Solution.SanitizeProductName(productName)
                };
            }
            catch (Exception exception)
            {
                Tracer.Warn("Failed to map error message item", errorMessageItem, exception, typeof(ErrorMessageMapper), nameof(Map));
            }

            return new ErrorMessageItemBrief
            {
                Show = true,
                ErrorText = errorMessageItem.ErrorCode
            };
        }

        /// <summary>
        /// Maps error messages to an error info
        /// </summary>
        /// <param name="errorMessageItem"></param>
        /// <returns></returns>
        private static ErrorInfo Map(ErrorMessageItem errorMessageItem)
        {
            ErrorInfo errorInfo;
            // System errors use a fixed info whose message is the error code itself, so no
            // resource lookup happens.
            if (errorMessageItem.SystemError)
            {
                var fixedErrorInfo = new FixedErrorInfo { Message = errorMessageItem.ErrorCode, Show = true };
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, fixedErrorInfo);
            }
            else if (string.IsNullOrWhiteSpace(errorMessageItem.ErrorInfoType))
            {
                // Without an ErrorInfoType, the code is looked up in the Exceptions resources,
                // formatted with the item's parameters.
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, typeof(Exceptions), errorMessageItem.ErrorParameters.ToArray());
            }
            else
            {
                // Otherwise the type named by ErrorInfoType is used as the lookup source.
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, errorMessageItem.ErrorInfoType, errorMessageItem.ErrorParameters.ToArray());
            }
            return errorInfo;
        }

        /// <summary>
        /// Returns the resolved message for a brief, choosing the lookup source like the private
        /// Map but without the system-error case.
        /// </summary>
        public static string TranslateErrorCode(Lannoto.Contracts.Data.Messages.ErrorMessageBrief errorMessageBrief, string productName, bool appendCode = true)
        {
            try
            {
                ErrorInfo errorInfo;
                if (!string.IsNullOrWhiteSpace(errorMessageBrief.ErrorInfoType))
                {
                    errorInfo = new ErrorInfo(errorMessageBrief.ErrorCode, errorMessageBrief.ErrorInfoType, errorMessageBrief.ErrorParameters.ToArray());
                }
                else
                {
                    errorInfo = new ErrorInfo(errorMessageBrief.ErrorCode, typeof(Exceptions), errorMessageBrief.ErrorParameters.ToArray());
                }

                var solution = errorInfo.Resolve().Message.SanitizeProductName(productName);

                if (appendCode)
                {
                    // For example, a resolved message "Disk full" with code "E42" becomes "Disk
                    // full (E42)".
                    solution = solution + " (" + errorMessageBrief.ErrorCode + ")";
                }

                return solution;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to translate error code", errorMessageBrief, ex, typeof(ErrorMessageMapper), nameof(TranslateErrorCode));
            }

            // On any failure the bare code is returned, without the parenthesised suffix.
            return errorMessageBrief.ErrorCode;
        }
    }
}
