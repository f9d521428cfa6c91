/*
 * Reads the client id and the entity id from the shared cache provider. Each lookup catches any
 * exception, logs it under a type and method label, and returns null instead of throwing.
 */
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Sdk;
using System;
using System.Reflection;

namespace WelleRix.Sdk.Baas
{
    public class Helpers : IHelpers
    {
        private readonly ILogProvider logProvider;
        private readonly ICacheProvider cacheProvider;

        public Helpers(ILogProvider logProvider, ICacheProvider cacheProvider)
        {
            // Both dependencies are required, so a null argument fails at construction rather than
            // at the first lookup.
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.cacheProvider = cacheProvider ?? throw new ArgumentNullException(nameof(cacheProvider));
        }

        public string RetrieveClientId()
        {
            try
            {
                return cacheProvider.GetClientId();
            }
            catch (System.Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Failed to Retrieve the Client Id");
            }

            // Null is returned only when the cache read threw, so callers must check for it.
            return null;
        }

        public string RetrieveEntityId()
        {
            try
            {
                return cacheProvider.GetEntityId();
            }
            catch (System.Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodInfo.GetCurrentMethod().Name), "Failed to Retrieve the Entity Id");
            }

            return null;
        }
    }
}
