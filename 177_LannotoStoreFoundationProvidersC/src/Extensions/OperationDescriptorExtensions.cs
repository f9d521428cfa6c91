/*
 * Builds a new ServiceAuthDetails on every call from an operation descriptor's job id and service
 * auth token, copying no other fields.
 */
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Extensions
{
    public static class OperationDescriptorExtensions
    {
        public static ServiceAuthDetails GetServiceAuthDetails(this OperationDescriptor operationDescriptor)
        {
            return new ServiceAuthDetails(operationDescriptor.JobId, operationDescriptor.ServiceAuthToken);
        }
    }
}
