/*
 * Builds SimpleResponse results for service calls: a success or failure flag with optional data.
 * For failures tied to a ServiceReturnResult, the response also carries that enum's integer value.
 */
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.OffsiteServer.Service.Data.Dto;
namespace Lannoto.Services.OffsiteServer.Library.Mappers
{
    public static class ResponseMapper
    {
        public static SimpleResponse MapSuccess(string data = null)
        {
            return new SimpleResponse
            {
                Success = true,
                Data = data
            };
        }
        public static SimpleResponse MapFail(string data = null)
        {
            return new SimpleResponse
            {
                Success = false,
                Data = data
            };
        }
        /// <summary>
        /// The enum is cast to int, so ReturnResultCode holds the member's numeric value. The other
        /// two factories leave it unset.
        /// </summary>
        public static SimpleResponse MapFail(ServiceReturnResult serviceReturnResult, string data = null)
        {
            return new SimpleResponse
            {
                Success = false,
                Data = data,
                ReturnResultCode = (int)serviceReturnResult,
            };
        }
    }
}
