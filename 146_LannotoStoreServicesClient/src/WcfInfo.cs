/*
 * Caches one endpoint description per configuration name for each contract type, so the temporary
 * client is built once per name.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using System.Collections.Concurrent;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Lannoto.Store.Services.Client
{
    public static class WcfInfo<T> where T : class
    {
        private static ConcurrentDictionary<string, WcfEndpointInfo<T>> allInfos = new ConcurrentDictionary<string, WcfEndpointInfo<T>>();

        public static WcfEndpointInfo<T> ForEndpointConfiguration(string endpointConfigurationName)
        {
            // Concurrent first calls may build the info more than once, but one instance is stored
            // for all; a failing constructor stores nothing.
            return allInfos.GetOrAdd(endpointConfigurationName, (epName) => new WcfEndpointInfo<T>(epName));
        }
    }
}
