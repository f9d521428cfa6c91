/*
 * Provides a registration check on client and entity ids and ready-made call results. There is a
 * success result, plus error results for callers that are not registered or already registered,
 * each in a plain and a generic-data form.
 */
using System;
using System.Net;
using WelleRix.Sdk.Contracts.Data.Results;
using WelleRix.Sdk.Contracts.Enums.Results;

namespace WelleRix.Sdk.Mappers
{
    public static class RequestGuard
    {
        /// <summary>
        /// Both ids must be non-blank. As an extension on clientId, it also accepts a null clientId
        /// and returns false.
        /// </summary>
        public static bool IsClientRegistered(this string clientId, string entityId) => !string.IsNullOrWhiteSpace(clientId) && !string.IsNullOrWhiteSpace(entityId);

        public static CloudReturnResult Ok() => new CloudReturnResult(HttpStatusCode.OK, Outcome.Successful);

        public static CloudReturnResult NotRegistered() => new Exception("INTERR_SDK_API_ACCESS_003").ToCloudReturnResult();

        public static CloudReturnResult<T> NotRegistered<T>(T data = default) => new Exception("INTERR_SDK_API_ACCESS_003").ToCloudReturnResult<T>(data);

        public static CloudReturnResult AlreadyRegistered() => new Exception("INTERR_SDK_API_ACCESS_001").ToCloudReturnResult();

        public static CloudReturnResult<T> AlreadyRegistered<T>(T data = default) => new Exception("INTERR_SDK_API_ACCESS_001").ToCloudReturnResult<T>(data);
    }
}
