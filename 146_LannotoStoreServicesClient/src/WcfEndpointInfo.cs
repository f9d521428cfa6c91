/*
 * Reads a contract's ServiceEndpoint description for a configuration name by building a temporary
 * WcfClient, which is never opened, and keeping its Endpoint. A configuration that cannot be
 * loaded is traced as a warning and rethrown.
 */
using Lannoto.Common.Tracing;
using System;
using System.Linq.Expressions;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Lannoto.Store.Services.Client
{
    /// <summary>
    /// Holds the service endpoint
    /// </summary>
    public sealed class WcfEndpointInfo<T> where T : class
    {
        public readonly string EndpointConfigurationName;

        public readonly ServiceEndpoint Endpoint;

        public WcfEndpointInfo(string endpointConfigurationName)
        {
            EndpointConfigurationName = endpointConfigurationName;
            WcfClient<T> tmpClient = null;
            try
            {
                Tracer.Trace("Getting information for configuration '" + endpointConfigurationName + "' of " + typeof(T).Name);
                tmpClient = new WcfClient<T>(endpointConfigurationName);
                Endpoint = tmpClient.Endpoint;
            }
            catch (Exception ex)
            {
                Tracer.Warn("Failed to get Endpoint for configuration '" + endpointConfigurationName + "' of " + typeof(T).Name, ex);
                throw;
            }
            finally
            {
                try
                {
                    // Close errors are swallowed so they neither hide a construction failure nor
                    // fail a lookup that succeeded.
                    tmpClient?.Close();
                }
                catch { }
            }
        }
    }
}
