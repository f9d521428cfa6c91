using WelleRix.Sdk.Contracts.Data.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Cache;
using WelleRix.Sdk.Contracts.Interfaces.Logging;
using WelleRix.Sdk.Contracts.Interfaces.Management;
using WelleRix.Sdk.Contracts.Interfaces.Security;
using WelleRix.Contracts.Dto.RulesOfEngagement;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;

namespace WelleRix.Sdk.Provider.Data
{
    /// <summary>
    ///     Provider for the caches
    /// </summary>
    internal class CacheProvider : ICacheProvider
    {
        /// <summary>
        ///     Reference to the logger provider
        /// </summary>
        private readonly ILogProvider logProvider;

        /// <summary>
        ///     Reference to folders manager
        /// </summary>
        private readonly IFileFolderManagerProvider fileFolderManagerProvider;

        /// <summary>
        ///     Reference to security provider
        /// </summary>
        private readonly ISecurityProvider securityProvider;

        /// <summary>
        ///     Authentication cache, contains information about the current authentication state of the agent
        /// </summary>
        private readonly AuthenticationCache authenticationCache;

        /// <summary>
        ///     Event that notifies API when region id has been updated
        /// </summary>
        public event Action<string> OnRegionIdUpdate;

        /// <summary>
        ///     Lock object for auth cache (and auth requests, to avoid race conditions when updating JWT/EID in the middle of an
        ///     auth request)
        /// </summary>
        private static readonly object authCacheSyncRoot = new object();


        /// <summary>
        ///     Constructor, takes in dependencies
        /// </summary>
        /// <param name="fileFolderManagerProvider"></param>
        /// <param name="securityProvider"></param>
        /// <param name="logProvider"></param>
        internal CacheProvider(IFileFolderManagerProvider fileFolderManagerProvider, ISecurityProvider securityProvider,
            ILogProvider logProvider)
        {
            this.logProvider = logProvider ?? throw new ArgumentNullException(nameof(logProvider));
            this.fileFolderManagerProvider = fileFolderManagerProvider ?? throw new ArgumentNullException(nameof(fileFolderManagerProvider));
            this.securityProvider = securityProvider ?? throw new ArgumentNullException(nameof(securityProvider));

            // The auth cache is loaded before the folder is prepared, so a missing or unreadable
            // file yields an empty cache rather than an exception from the constructor.
            authenticationCache = LoadAuthenticationCache();
            PrepareCacheDirectory(fileFolderManagerProvider.CacheFolder);
        }

        /// <summary>
        ///     Prepares the cache directory for the agent
        /// </summary>
        public void PrepareCacheDirectory(string directoryName)
        {
            // If the main folder doesn't exist, create it
            if (!Directory.Exists(directoryName))
            {
                // CreateDirectory also creates any missing parent folders, so a nested cache path
                // needs no extra steps.
                Directory.CreateDirectory(directoryName);
            }
        }

        /// <summary>
        ///     Loads authentication cache from file
        /// </summary>
        /// <returns></returns>
        private AuthenticationCache LoadAuthenticationCache()
        {
            try
            {
                // The static lock is shared by every instance, so two providers reading the same
                // auth file cannot interleave a load with a save.
                lock (authCacheSyncRoot)
                {
                    if (File.Exists(fileFolderManagerProvider.AuthenticationCacheFile))
                    {
                        // If the file exists but cannot be decrypted or parsed, the catch below
                        // replaces it with an empty cache instead of failing startup.
                        return securityProvider.UnprotectAndDeserialize<AuthenticationCache>(
                            fileFolderManagerProvider.AuthenticationCacheFile);
                    }

                    return new AuthenticationCache();
                }
            }
            catch (Exception ex)
            {
                // Any load failure is logged and then treated as "not signed in"; callers see null
                // ids rather than an error.
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
                return new AuthenticationCache();
            }
        }

        /// <summary>
        ///     Serializes and encrypts the EID and JWT to file
        /// </summary>
        private void SerializeAuthenticationCache()
        {
            try
            {
                // A failed write is only logged, so the in-memory values stay updated even when
                // the file still holds the old state.
                securityProvider.SerializeAndProtect(authenticationCache,
                    fileFolderManagerProvider.AuthenticationCacheFile);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }

        /// <summary>
        ///     Clears the EID and JWT cache (when authentication becomes invalid)
        /// </summary>
        public void ClearAuthenticationCache()
        {
            // Client id, entity id and token are cleared under one lock, so no reader can see a
            // half-cleared sign-in state.
            lock (authCacheSyncRoot)
            {
                authenticationCache.ClientId = null;
                authenticationCache.EntityId = null;
                authenticationCache.JsonWebToken = null;

                // Region id is kept, so after sign-in state is cleared the agent still targets the
                // same region.
                SerializeAuthenticationCache();

                // The free-space delta file is removed with the sign-in state, so the next session
                // starts its free-space comparison from scratch.
                DeleteFile(fileFolderManagerProvider.FreeSpaceDelta);
            }
        }

        /// <summary>
        ///     Gets entity id from the cache (if possible) or null
        /// </summary>
        /// <returns></returns>
        public string GetEntityId()
        {
            lock (authCacheSyncRoot)
            {
                // The field is assigned once in the constructor and the loader never returns null,
                // so this check only guards against that assumption changing.
                if (authenticationCache == null)
                {
                    return null;
                }

                return authenticationCache.EntityId;
            }
        }

        /// <summary>
        ///     Gets jwt from the cache (if possible) or null
        /// </summary>
        /// <returns></returns>
        public string GetJsonWebToken()
        {
            lock (authCacheSyncRoot)
            {
                if (authenticationCache == null)
                {
                    return null;
                }

                return authenticationCache.JsonWebToken;
            }
        }

        /// <summary>
        ///     Saves entity id to cache
        /// </summary>
        /// <param name="entityId"></param>
        public void SaveEntityId(string entityId)
        {
            lock (authCacheSyncRoot)
            {
                // Saving writes the whole cache, so each setter persists every field, not just the
                // one it changed.
                authenticationCache.EntityId = entityId;

                SerializeAuthenticationCache();
            }
        }

        /// <summary>
        ///     Saves jws token to cache
        /// </summary>
        /// <param name="jsonWebToken"></param>
        public void SaveJsonWebToken(string jsonWebToken)
        {
            lock (authCacheSyncRoot)
            {
                authenticationCache.JsonWebToken = jsonWebToken;

                SerializeAuthenticationCache();
            }
        }

        /// <summary>
        ///     Gets client id from the cache (if possible) or null
        /// </summary>
        /// <returns></returns>
        public string GetClientId()
        {
            lock (authCacheSyncRoot)
            {
                if (authenticationCache == null)
                {
                    return null;
                }

                return authenticationCache.ClientId;
            }
        }

        /// <summary>
        ///     Saves client id to cache
        /// </summary>
        /// <param name="clientId"></param>
        public void SaveClientId(string clientId)
        {
            lock (authCacheSyncRoot)
            {
                authenticationCache.ClientId = clientId;

                SerializeAuthenticationCache();
            }
        }

        /// <summary>
        ///     Gets current configuration parameters from file, if able
        /// </summary>
        /// <returns></returns>
        public Dictionary<string, ConfigurationParameters> GetConfigurationParameters()
        {
            try
            {
                // Returns null both when the file is missing and when it cannot be parsed; callers
                // cannot tell these cases apart.
                if (File.Exists(fileFolderManagerProvider.ConfigurationParameters))
                {
                    return JsonConvert.DeserializeObject<Dictionary<string, ConfigurationParameters>>(
                        File.ReadAllText(fileFolderManagerProvider.ConfigurationParameters));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }

            return null;
        }

        /// <summary>
        ///     Gets pre-configured region instance
        /// </summary>
        /// <returns></returns>
        public string GetPreConfiguredRegionInstance()
        {
            try
            {
                if (File.Exists(fileFolderManagerProvider.PreConfiguredRegionInstance))
                {
                    // The file holds a JSON string value, so it must be quoted text rather than a
                    // bare region name.
                    return JsonConvert.DeserializeObject<string>(
                        File.ReadAllText(fileFolderManagerProvider.PreConfiguredRegionInstance));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }

            return null;
        }

        ///<inheritdoc />
        public Dictionary<string, SdkRulesOfEngagement<T>> GetRoe<T>()
        {
            try
            {
                if (File.Exists(fileFolderManagerProvider.Roe))
                {
                    // Rules are stored encrypted, unlike the plain JSON configuration files, and
                    // must be written through SaveRoe to stay readable here.
                    return securityProvider.UnprotectAndDeserialize<Dictionary<string, SdkRulesOfEngagement<T>>>(fileFolderManagerProvider.Roe);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }

            return null;
        }

        ///<inheritdoc />
        public void SaveRoe<T>(Dictionary<string, SdkRulesOfEngagement<T>> roe)
        {
            try
            {
                securityProvider.SerializeAndProtect(roe, fileFolderManagerProvider.Roe);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }

        /// <summary>
        ///     Saves a file to disk
        /// </summary>
        /// <param name="item"></param>
        /// <param name="filename"></param>
        public void SaveFile<T>(T item, string filename)
        {
            try
            {
                // Delete the existing file, if it exists
                if (File.Exists(filename))
                {
                    // Deleting first means a failure during serialisation or writing leaves no
                    // file at all, not the old contents.
                    File.Delete(filename);
                }

                // Serialize this to JSON, then write to file
                string json = JsonConvert.SerializeObject(item);

                File.WriteAllText(filename, json, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }

        /// <summary>
        ///     Deletes a file (if it exists)
        /// </summary>
        /// <param name="filename"></param>
        public void DeleteFile(string filename)
        {
            try
            {
                // Delete the existing file, if it exists
                if (File.Exists(filename))
                {
                    File.Delete(filename);
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }
        }

        /// <summary>
        ///     Gets a file from disk
        /// </summary>
        /// <param name="filename"></param>
        /// <returns></returns>
        public T GetFile<T>(string filename)
        {
            try
            {
                // Read the file, if it exists
                if (File.Exists(filename))
                {
                    return JsonConvert.DeserializeObject<T>(File.ReadAllText(filename));
                }
            }
            catch (Exception ex)
            {
                logProvider.Trace(ex, logProvider.GetTypeMethodLabel(GetType().ToString(), MethodBase.GetCurrentMethod().Name));
            }

            // A missing or unreadable file gives default(T), so for value types it cannot be told
            // apart from a stored default value.
            return default;
        }

        /// <summary>
        ///    Saves the region id in the cache
        /// </summary>
        /// <param name="regionId"></param>
        public void SaveRegionId(string regionId)
        {
            lock (authCacheSyncRoot)
            {
                // The region is written inside the auth lock so it stays consistent with the ids
                // saved alongside it.
                authenticationCache.RegionId = regionId;

                SerializeAuthenticationCache();
                // Subscribers run on the calling thread while the lock is held; a handler that
                // calls back into this cache on another thread would block.
                OnRegionIdUpdate?.Invoke(regionId);
            }
        }

        /// <summary>
        ///    Get the region id from the cache
        /// </summary>
        /// <returns></returns>
        public string GetRegionId()
        {
            lock (authCacheSyncRoot)
            {
                if (authenticationCache != null && !string.IsNullOrWhiteSpace(authenticationCache.RegionId))
                {
                    return authenticationCache.RegionId;
                }
                // Used whenever no region has been saved or the saved value is blank or
                // whitespace.
                return "eu-central-1";
            }
        }
    }
}
