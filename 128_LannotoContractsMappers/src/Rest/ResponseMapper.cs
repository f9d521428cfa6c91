/*
 * Fills the success flag and error fields of a response object in place, looking up error text in
 * resource tables by code.
 */
namespace Lannoto.Contracts.Mappers.Rest
{
    using System;
    using Lannoto.Contracts.Data.Services;
    using Lannoto.Contracts.Mappers.Helpers;
    using Lannoto.Resources.Strings;
    using Data = Lannoto.Contracts.Data;
    using Dto = Lannoto.Contracts.Dto;
    using Exceptions = Resources.Strings.Exceptions;

    public static class ResponseMapper
    {
        /// <summary>
        /// Only sets Success; error fields already on the response are not cleared.
        /// </summary>
        public static void MapSuccess(Dto.BaseResponse response)
        {
            response.Success = true;
        }

        public static void MapFail(Dto.BaseResponse response, string errorCode, ServiceReturnResult returnResult)
        {
            string message = Utilities.GetResource(RestExceptions.ResourceManager, errorCode);

            response.Success = false;
            response.ErrorCode = errorCode;
            response.ErrorMessage = message;
            // A Success return result gives empty details; any other result gives the enum
            // member's name.
            response.ErrorAdditionalDetails = returnResult != ServiceReturnResult.Success ? returnResult.ToString() : "";
        }

        public static void MapFail(Dto.BaseResponse response, string errorCode, Exception ex = null)
        {
            string message = Utilities.GetResource(RestExceptions.ResourceManager, errorCode);
            string exceptionMessage = string.Empty;

            if (ex != null)
            {
                // The exception's message is itself used as a resource key, and a null exception
                // leaves the details empty.
                exceptionMessage = Utilities.GetResource(Exceptions.ResourceManager, ex.Message);
            }

            response.Success = false;
            response.ErrorCode = errorCode;
            response.ErrorMessage = message;
            response.ErrorAdditionalDetails = exceptionMessage;
        }
    }
}
