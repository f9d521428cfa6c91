/*
 * Loads the proxy client configuration once and caches it in a static field. It uses the override
 * JSON file at the path given by the profile folder provider when that file exists and reads
 * cleanly; otherwise it creates a default config.
 */
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using System;

namespace Lannoto.Providers.OffsiteServer.Client.ProxyHelpers
{
    public static class ProxyClientHelper
    {
        private static readonly object _lock = new object();
        private static volatile ProxyClientConfig clientConfig;

        public static ProxyClientConfig GetProxyClientConfig(IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            // Double-checked locking: the volatile field lets later callers skip the lock, and the
            // second check stops two threads that both saw null from loading twice. Once the
            // config is cached, later calls ignore their arguments, so the first caller's profile
            // folder decides it.
            if (clientConfig == null)
            {
                lock (_lock)
                {
                    if (clientConfig == null)
                    {
                        clientConfig = LoadProxyClientConfig(profileFolderProvider, logProvider);
                    }
                }
            }

            // This trace runs on every call, not only on the first load.
            logProvider.Trace(null, System.Reflection.MethodBase.GetCurrentMethod(), clientConfig, "Proxy client configuration loaded.");
            return clientConfig;
        }

        private static ProxyClientConfig LoadProxyClientConfig(IProfileFolderProvider profileFolderProvider, ILogProvider logProvider)
        {
            var method = System.Reflection.MethodBase.GetCurrentMethod();
            var configFile = profileFolderProvider.ProxyClientConfigOverridePath;
            if (FileOp.Exists(configFile))
            {
                try
                {
                    logProvider.Trace(method.Name, $"Proxy client configuration override file found: {configFile}");

                    var jsonSerializer = new Base.Utilities.DataSerializers.JsonSerializer();
                    var tmpClientConfig = jsonSerializer.DeserializeFromDisk<ProxyClientConfig>(configFile);

                    logProvider.Trace(method.Name, $"Proxy client configuration override loaded.");
                    return tmpClientConfig;
                }
                catch (Exception ex)
                {
                    // Any failure while reading or parsing the override file is only traced and
                    // then falls through to the default config.
                    logProvider.Trace(method.Name, "Failed to load override proxy client configuration. Loading default instead.", ex);
                }
            }

            return new ProxyClientConfig();
        }
    }
}
