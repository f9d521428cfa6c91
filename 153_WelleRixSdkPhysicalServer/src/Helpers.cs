/*
 * Exposes the cached client id, the cached entity id and a registration check to SDK callers,
 * reading each value from the injected cache provider. Every method catches any exception, traces
 * it with a type-and-method label and a fixed message, and returns null or false instead of
 * throwing. A null or false result therefore means either the value is absent or the read failed.
 */
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using WelleRix.Sdk.Mappers;
using System;
using System.Reflection;

namespace WelleRix.Sdk.PhysicalServer
{
    internal class Helpers : IPhysicalServerSdkHelpers
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;

        /// <summary>
        /// Both dependencies are required, so a null argument throws here and the methods need no
        /// null checks of their own.
        /// </summary>
        internal Helpers(ILogProvider logProvider, ICacheProvider cacheProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
        }

        public string RetrieveClientId()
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

        public string RetrieveEntityId()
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

        public bool IsRegistered()
        {
            try
            {
                // Reads both ids fresh from the cache on each call and leaves the decision to
                // RequestGuard.IsClientRegistered; a failure in either read or in the check yields
                // false.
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
