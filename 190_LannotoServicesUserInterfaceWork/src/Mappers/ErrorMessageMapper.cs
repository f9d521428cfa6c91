/*
 * Turns stored error messages and their items into the brief DTOs the user interface shows, and
 * turns an error code into display text. Map(ErrorMessage) copies the header fields and sends each
 * item through Map(ErrorMessageItem, string), which builds an ErrorInfo with the private Map,
 * resolves it and fills text, solution and support link. Any failure there falls back to the raw
 * error code. TranslateErrorCode does the same resolution for a contract-level brief and returns
 * one string, while MapGridIcon picks icon classes by severity.
 */
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Resources.Strings;
using Lannoto.Services.UserInterface.Interface.Dto;
using Lannoto.Services.UserInterface.Worker.Helpers;
using System;
using System.Linq;
using System.Resources;
using UtilitiesContracts = Lannoto.Contracts.Mappers.Helpers.Utilities;
using ErrorMessageBrief = Lannoto.Services.UserInterface.Interface.Dto.ErrorMessageBrief;
using ErrorMessageSeverity = Lannoto.Services.UserInterface.Worker.Helpers.ErrorMessageSeverity;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ErrorMessageMapper
    {
        public static ResourceManager ResourceManager => Exceptions.ResourceManager;

        /// <summary>
        /// All three severities share the fa-warning icon and differ only in background class; any
        /// other value falls out of the switch and throws ArgumentOutOfRangeException.
        /// </summary>
        public static string MapGridIcon(ErrorMessageSeverity severity)
        {
            switch (severity)
            {
                case ErrorMessageSeverity.Info:
                    return "fa-warning bg-primary";
                case ErrorMessageSeverity.Warning:
                    return "fa-warning bg-warning";
                case ErrorMessageSeverity.Critical:
                    return "fa-warning bg-danger";
            }

            throw new ArgumentOutOfRangeException(nameof(severity));
        }

        public static ErrorMessageBrief Map(ErrorMessage errorMessage)
        {
            // A null message maps to null, not to an empty brief.
            if (errorMessage == null)
            {
                return null;
            }

            // OperationType and Severity are stored as their int values, and ErrorTime is
            // formatted through Helpers.Utilities.FormatDateTime.
            ErrorMessageBrief errorMessageBrief = new ErrorMessageBrief()
            {
                Guid = errorMessage.Guid,
                VmGuid = errorMessage.VmGuid,
                VmName = errorMessage.VmName,
                HostName = errorMessage.HostName,
                ErrorGroupGuid = errorMessage.ErrorGroupGuid,
                ErrorTime = Helpers.Utilities.FormatDateTime(errorMessage.ErrorTime, string.Empty, false, false, false),
                JobId = errorMessage.JobId,
                OperationType = (int)errorMessage.OperationType,
                VssError = errorMessage.VssError,
                VssAgentError = errorMessage.VssAgentError,
                Severity = (int)errorMessage.Severity,
                HidePopup = errorMessage.HidePopup
            };


            foreach (ErrorMessageItem errorMessageItem in errorMessage.Items)
            {
                ErrorMessageItemBrief errorMessageItemBrief;
                string fallbackMessage = "";

                // No product name is passed here; the returned brief has Show set true on both its
                // success and fallback paths, so the branches below run for every item.
                errorMessageItemBrief = Map(errorMessageItem, null);
                if (errorMessageItemBrief.Show)
                {
                    // System-error items are never added in this loop; if every item is a system
                    // error, the list stays empty and the block after the loop adds one item.
                    if (errorMessageItem.SystemError)
                    {
                        fallbackMessage = errorMessageItem.ErrorCode;
                    }
                    else if (errorMessageItemBrief != null)
                    {
                        errorMessageBrief.ErrorMessageItems.Add(errorMessageItemBrief);
                    }
                    else if (string.IsNullOrEmpty(fallbackMessage))
                    {
                        fallbackMessage = errorMessageItem.ErrorCode;
                        errorMessageBrief.ErrorMessageItems.Add(new ErrorMessageItemBrief
                        {
                            Show = true,
                            ErrorText = fallbackMessage
                        });
                    }
                }
            }

            // because the source dedup error code wasn't being translated properly, now the only item added is the top level item
            // so since there were no errors, it should be added into error items here
            if (errorMessage.Items.Any() && !errorMessageBrief.ErrorMessageItems.Any())
            {
                // A top-level item is preferred, otherwise the first item is taken; for items [A,
                // B marked top-level] with nothing added in the loop, the list ends up holding
                // only the brief for B.
                ErrorMessageItem errorMessageItem = errorMessage.Items.Any(x => x.TopLevelItem) ? errorMessage.Items.First(x => x.TopLevelItem) : errorMessage.Items.First();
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

        public static ErrorMessageItemBrief Map(ErrorMessageItem errorMessageItem, string productName)
        {
            try
            {
                // Errors while building or resolving the ErrorInfo, or while sanitizing its text,
                // are caught below and lead to the fallback brief.
                ErrorInfo errorInfo = Map(errorMessageItem);
                IResolvedErrorInfo resolvedErrorInfo = errorInfo?.Resolve();
                return new ErrorMessageItemBrief
                {
                    SystemError = errorMessageItem.SystemError,
                    Show = true,
                    SupportLink = resolvedErrorInfo.Url,
                    Support = resolvedErrorInfo.TechSupportEnabled,
                    ErrorText = UtilitiesContracts.SanitizeProductName(resolvedErrorInfo.Message, productName),
                    ErrorSolution = UtilitiesContracts.SanitizeProductName(resolvedErrorInfo.Solution, productName)
                };
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to map error message item",errorMessageItem, e, typeof(ErrorMessageMapper), nameof(Map));
            }

            // Fallback brief: the raw error code as text, no solution or support link, with Show
            // still true.
            return new ErrorMessageItemBrief { Show = true, ErrorText = errorMessageItem.ErrorCode };
        }

        /// <summary>
        /// A system error gets fixed info whose message is the error code itself; an item without
        /// ErrorInfoType is built against typeof(Exceptions); otherwise the named ErrorInfoType is
        /// used. In the last two cases the error parameters are passed as an array.
        /// </summary>
        private static ErrorInfo Map(ErrorMessageItem errorMessageItem)
        {
            ErrorInfo errorInfo;
            if (errorMessageItem.SystemError)
            {
                FixedErrorInfo fixedErrorInfo = new FixedErrorInfo()
                {
                    Message = errorMessageItem.ErrorCode,
                    Show = true
                };

                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, fixedErrorInfo);
            }
            else if (string.IsNullOrWhiteSpace(errorMessageItem.ErrorInfoType))
            {
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, typeof(Exceptions),
                    errorMessageItem.ErrorParameters.ToArray());
            }
            else
            {
                errorInfo = new ErrorInfo(errorMessageItem.ErrorCode, errorMessageItem.ErrorInfoType,
                    errorMessageItem.ErrorParameters.ToArray());
            }

            return errorInfo;
        }

        public static string TranslateErrorCode(Lannoto.Contracts.Data.Messages.ErrorMessageBrief errorMessageBrief, string productName, bool appendCode = true)
        {
            try
            {
                ErrorInfo errorInfo;
                // Same type choice as the private Map, but there is no system-error case here.
                if (!string.IsNullOrWhiteSpace(errorMessageBrief.ErrorInfoType))
                {
                    errorInfo = new ErrorInfo(errorMessageBrief.ErrorCode, errorMessageBrief.ErrorInfoType,
                        errorMessageBrief.ErrorParameters.ToArray());
                }
                else
                {
                    errorInfo = new ErrorInfo(errorMessageBrief.ErrorCode, typeof(Exceptions),
                        errorMessageBrief.ErrorParameters.ToArray());
                }

                var translatedErrorCode = UtilitiesContracts.SanitizeProductName(errorInfo.Resolve().Message, productName);
                // With appendCode true, a resolved message "Disk full" and code "E42" give "Disk
                // full (E42)"; with false, only "Disk full".
                return (appendCode) ? translatedErrorCode + " (" + errorMessageBrief.ErrorCode + ")": translatedErrorCode;
            }
            catch (Exception e)
            {
                Tracer.Warn("Failed to translate error code", errorMessageBrief, e, typeof(ErrorMessageMapper), nameof(TranslateErrorCode));
            }

            // After any failure the bare error code is returned, without the appended suffix.
            return errorMessageBrief.ErrorCode;
        }
    }
}
