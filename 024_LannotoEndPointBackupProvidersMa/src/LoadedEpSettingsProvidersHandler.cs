/*
 * Routes settings changes to one queue-owning provider per endpoint, kept in a static dictionary
 * keyed by endpoint id. A new change creates the provider on first use. A requeued change is
 * dropped when no provider is loaded. Dispose empties the shared dictionary and disposes each
 * provider.
 */
using System;
using System.Collections.Concurrent;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;

namespace Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService
{
    /// <summary>
    /// Keeps one EndpointSettingsChangeProvider per endpoint and hands each settings change to the
    /// provider of its endpoint. A requeue goes to the existing provider only.
    /// </summary>
    public class LoadedEpSettingsProvidersHandler : IDisposable
    {
        private static readonly ITraceSource Logger = ServiceTracing.InitTraceSource("LoadedEpSettingsProvidersHandler");
        private static readonly ConcurrentDictionary<string, EndpointSettingsChangeProvider> providers =
            new ConcurrentDictionary<string, EndpointSettingsChangeProvider>();

        public static void AddSettingsChangeForEndpoint(EndpointInfo endpointInfo, SettingsChange settingsChange, bool requeue = false)
        {
            EndpointSettingsChangeProvider provider;
            if (requeue)
            {
                // A requeue never creates a provider, so a change requeued after its endpoint's
                // provider was removed is logged and lost.
                if (!providers.TryGetValue(endpointInfo.Id, out provider))
                {
                    Logger.Info("Dropped requeued settings change of an unloaded endpoint", settingsChange);
                    return;
                }
            }
            else
            {
                // The provider takes the entity id from the endpointInfo of the call that first
                // adds it.
                provider = providers.GetOrAdd(endpointInfo.Id, id => new EndpointSettingsChangeProvider(endpointInfo.EntityId, id));
            }

            provider.EnqueueSettingsChange(settingsChange);
        }

        public void Dispose()
        {
            // This is an instance method but clears the static dictionary shared by all callers. A
            // later AddSettingsChangeForEndpoint creates fresh providers.
            foreach (var endpointId in providers.Keys)
            {
                if (providers.TryRemove(endpointId, out var provider))
                {
                    provider.Dispose();
                }
            }
        }
    }
}
