/*
 * Builds service result envelopes, either untyped or carrying data of type T, from a result code
 * plus optional error input. When an exception is given, BuildFromException fills an ErrorMessage;
 * when a sequence of error items is given, the items are added to an ErrorMessage instead. In both
 * cases the error time defaults to the current UTC time and the job id to an empty string. A final
 * extension reduces an error message to a brief notification holding its first error code.
 */
using System;
using System.Collections.Generic;
using Lannoto.Contracts.Data.Messages;
using Lannoto.Contracts.Data.Services;
using Lannoto.Vmb.SharedContracts.Data.Config;
using WelleRix.Contracts.Dto.PublicApi.Errors;

namespace Lannoto.Contracts.Mappers.Service
{
    public static class Response
    {
        /// <summary>
        /// The result code is stored as given even if ex is null, and with no exception no
        /// ReturnMessage is set.
        /// </summary>
        public static ServiceReturn Map(ServiceReturnResult returnResult, Exception ex = null, DateTime? errorTime = null,
            string jobId = "")
        {
            var serviceReturn = new ServiceReturn
            {
                ReturnResult = returnResult
            };
            if (ex != null)
            {
                // An explicit errorTime is used as passed and is not converted to UTC.
                var errorTimeUtc = errorTime ?? DateTime.UtcNow;
                var errorMessage = new ErrorMessage();
                errorMessage.BuildFromException(errorTimeUtc, ex, jobId);
                serviceReturn.ReturnMessage = errorMessage;
            }
            return serviceReturn;
        }

        /// <summary>
        /// Sets Success and the data only, with no message attached.
        /// </summary>
        public static ServiceReturn<T> MapSuccess<T>(T data)
        {
            return new ServiceReturn<T>
            {
                ReturnResult = ServiceReturnResult.Success,
                ReturnData = data
            };
        }

        /// <summary>
        /// Data is kept alongside any error, so a failed result may still carry partial data.
        /// </summary>
        public static ServiceReturn<T> Map<T>(T data, ServiceReturnResult returnResult, Exception ex = null,
            DateTime? errorTime = null, string jobId = "")
        {
            var serviceReturn = new ServiceReturn<T>
            {
                ReturnResult = returnResult,
                ReturnData = data
            };
            if (ex != null)
            {
                var errorTimeUtc = errorTime ?? DateTime.UtcNow;
                var errorMessage = new ErrorMessage();
                errorMessage.BuildFromException(errorTimeUtc, ex, jobId);
                serviceReturn.ReturnMessage = errorMessage;
            }
            return serviceReturn;
        }


        /// <summary>
        ///     Maps a new ServiceReturn which may contain an error message
        ///     <para>
        ///         Use only if no Data is required to be return
        ///     </para>
        /// </summary>
        public static ServiceReturn<T> Map<T>(ServiceReturnResult returnResult, Exception ex = null,
            DateTime? errorTime = null, string jobId = "")
        {
            // T cannot be inferred from the arguments, so callers name it explicitly, and
            // ReturnData keeps the default of its type. Passing a bare null as the second argument
            // matches both this overload and the error-items one, which the compiler rejects as
            // ambiguous.
            var serviceReturn = new ServiceReturn<T>
            {
                ReturnResult = returnResult
            };
            if (ex != null)
            {
                var errorTimeUtc = errorTime ?? DateTime.UtcNow;
                var errorMessage = new ErrorMessage();
                errorMessage.BuildFromException(errorTimeUtc, ex, jobId);
                serviceReturn.ReturnMessage = errorMessage;
            }
            return serviceReturn;
        }

        /// <summary>
        ///     Maps a new ServiceReturn which may contain an error message
        ///     <para>
        ///         Use only if no Data is required to be return
        ///     </para>
        /// </summary>
        public static ServiceReturn Map(ServiceReturnResult returnResult, IEnumerable<ErrorMessageItem> errorItems,
            DateTime? errorTime = null, string jobId = "")
        {
            var serviceReturn = new ServiceReturn
            {
                ReturnResult = returnResult
            };
            // Only a null sequence skips the message. An empty but non-null sequence still
            // attaches an ErrorMessage with no items.
            if (errorItems != null)
            {
                var errorTimeUtc = errorTime ?? DateTime.UtcNow;
                // Time and job id are set directly here because BuildFromException is not used for
                // item lists.
                var errorMessage = new ErrorMessage {ErrorTime = errorTimeUtc, JobId = jobId};
                errorMessage.AddItemRange(errorItems);
                serviceReturn.ReturnMessage = errorMessage;
            }
            return serviceReturn;
        }

        /// <summary>
        ///     Maps a new typed ServiceReturn which may contain an error message
        /// </summary>
        public static ServiceReturn<T> Map<T>(ServiceReturnResult returnResult,
            IEnumerable<ErrorMessageItem> errorItems,
            DateTime? errorTime = null, string jobId = "")
        {
            var serviceReturn = new ServiceReturn<T>
            {
                ReturnResult = returnResult
            };
            // Follows the same null rule as the untyped item overload: an empty sequence still
            // yields a message with no items.
            if (errorItems != null)
            {
                var errorTimeUtc = errorTime ?? DateTime.UtcNow;
                var errorMessage = new ErrorMessage {ErrorTime = errorTimeUtc, JobId = jobId};
                errorMessage.AddItemRange(errorItems);
                serviceReturn.ReturnMessage = errorMessage;
            }
            return serviceReturn;
        }

        /// <summary>
        /// Returns null for a null message, null Items or zero items. Otherwise only the first item
        /// is used: for items with codes A and B, the brief holds one entry whose ErrorText is A's
        /// code, and B is dropped.
        /// </summary>
        public static ErrorNotificationBrief ToErrorNotificationBrief(this ErrorMessage returnMessage)
        {
            if (returnMessage != null && returnMessage.Items != null && returnMessage.Items.Count > 0)
            {
                var brief = new ErrorNotificationBrief();

                brief.ErrorNotificationItems = new List<ErrorNotificationItemBrief>()
                {
                    new ErrorNotificationItemBrief {ErrorText = returnMessage.Items[0].ErrorCode}
                };

                return brief;
            }

            return null;
        }
    }
}
