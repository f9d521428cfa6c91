/*
 * Fills the status fields of a BaseResponse in place. MapSuccess only sets Success. Both MapFail
 * overloads set Success to false, store the error code and look up the error message by that code
 * in the RestExceptions resources. They differ only in what goes into ErrorAdditionalDetails.
 */
using System;
using Lannoto.Contracts.Data.Services;
using Lannoto.Resources.Strings;
using Lannoto.Services.Rest.Library.Helpers;
using Lannoto.Services.Rest.Library.Interface.Responses;

namespace Lannoto.Services.Rest.Library.Mappers
{
    public static class ResponseMapper
    {
        /// <summary>
        /// ErrorCode, ErrorMessage and ErrorAdditionalDetails are not cleared, so values left by an
        /// earlier MapFail on the same response remain.
        /// </summary>
        public static void MapSuccess(BaseResponse response)
        {
            response.Success = true;
        }

        public static void MapFail(BaseResponse response, string errorCode, ServiceReturnResult returnResult)
        {
            string errorMessage = Utilities.GetResource(typeof(RestExceptions), errorCode);

            response.Success = false;
            response.ErrorCode = errorCode;
            response.ErrorMessage = errorMessage;
            // A Success returnResult adds no detail and leaves an empty string; any other value is
            // recorded as its enum name.
            response.ErrorAdditionalDetails = returnResult != ServiceReturnResult.Success ? returnResult.ToString() : "";
        }

        /// <summary>
        /// With an exception, its Message is used as a resource key into the Exceptions strings,
        /// and the lookup result becomes the details; without one, the details stay empty.
        /// </summary>
        public static void MapFail(BaseResponse response, string errorCode, Exception ex = null)
        {
            string errorMessage = Utilities.GetResource(typeof(RestExceptions), errorCode);

            string errorDetails = string.Empty;
            if (ex != null)
            {
                errorDetails = Utilities.GetResource(typeof(Lannoto.Resources.Strings.Exceptions), ex.Message);
            }

            response.Success = false;
            response.ErrorCode = errorCode;
            response.ErrorMessage = errorMessage;
            response.ErrorAdditionalDetails = errorDetails;
        }
    }
}
