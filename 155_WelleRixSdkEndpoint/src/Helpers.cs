/*
 * Reads the client and entity identifiers from the cache and checks registration from them. Any
 * exception becomes a trace log entry and a null or false result, so callers never see the failure
 * itself.
 */
using System;
using System.Reflection;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Mappers;

namespace WelleRix.Sdk.Endpoint
{
    internal class Helpers : IEndpointSdkHelpers
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// Both dependencies are required. A null argument throws ArgumentNullException at
        /// construction instead of failing later inside a lookup.
        /// </summary>
        internal Helpers(ILogProvider logProvider, ICacheProvider cacheProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
        }

        /// <summary>
        /// A null result may mean the cache lookup threw, because the exception is only traced and
        /// not rethrown.
        /// </summary>
        public String RetrieveClientId()
        {
            try
            {
                return cacheProvider.GetClientId();
            }
            catch (Exception exception)
            {
                logProvider.Trace(exception, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve the Client Id");
            }
            return null;
        }

        public String RetrieveEntityId()
        {
            try
            {
                return cacheProvider.GetEntityId();
            }
            catch (Exception exception)
            {
                logProvider.Trace(exception, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Retrieve the Entity Id");
            }
            return null;
        }

        public Boolean IsRegistered()
        {
            try
            {
                // Both ids are read from the cache on every call. An exception from either read or
                // from RequestGuard returns false, the same as an unregistered client.
                return RequestGuard.IsClientRegistered(cacheProvider.GetClientId(), cacheProvider.GetEntityId());
            }
            catch (Exception exception)
            {
                logProvider.Trace(exception, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name), "Failed to Determine whether the Client is Registered");
            }
            return false;
        }
    }
}
