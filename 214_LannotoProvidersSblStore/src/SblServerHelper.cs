/*
 * Holds one ServerInception per process, together with a cached profile path provider for the
 * store service. The path provider is the store helper's profile folder with the StoreService
 * subfolder appended, and it keeps that helper's options folder. InitializeInception must run
 * before CreateAuthTokenManager, and ReleaseInception clears the inception so it can be
 * initialized again.
 */
using Lannoto.Common.Castle;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Genesis;

namespace Lannoto.Providers.SblStore
{
    public static class SblServerHelper
    {
        public const string SBLServiceSubfolderName = "StoreService";

        private static ServerInception _inception;
        private static Store.Contracts.IProfilePathProvider _profilePathProvider;

        /// <summary>
        /// Built once from SblStoreHelper's cached provider, so arguments passed on later calls are
        /// ignored. The profile folder becomes Path.Combine(profileFolder, "StoreService").
        /// </summary>
        public static Store.Contracts.IProfilePathProvider GetProfilePathProvider(IProfileFolderProvider profileFolderProvider)
        {
            if (_profilePathProvider == null)
            {
                var profilePathProvider = SblStoreHelper.GetProfilePathProvider(profileFolderProvider);
                _profilePathProvider = new Store.Kernel.ProfilePathProvider(System.IO.Path.Combine(profilePathProvider.ProfileFolder, SBLServiceSubfolderName), profilePathProvider.OptionsFolder);
            }

            return _profilePathProvider;
        }

        public static void InitializeInception(IProfileFolderProvider profileFolderProvider)
        {
            // A second call while an inception exists only logs a warning and keeps the existing
            // one.
            if (_inception == null)
            {
                try
                {
                    var profilePathProvider = GetProfilePathProvider(profileFolderProvider);
                    _inception = new ServerInception(profilePathProvider);
                    _inception.Setup();

                    Tracer.Debug($"Initialized server inception", profilePathProvider, typeof(SblServerHelper), nameof(InitializeInception));
                }
                catch (System.Exception e)
                {
                    // Failures are logged as fatal and rethrown to the caller.
                    Tracer.Fatal("Failed to create Server inception", e, typeof(SblServerHelper), nameof(InitializeInception));
                    throw;
                }
            }
            else
            {
                Tracer.Warn("Server inception already initialized", typeof(SblServerHelper), nameof(InitializeInception));
            }
        }

        public static IComponentWrapper<IAuthTokenManager> CreateAuthTokenManager()
        {
            // Uses _inception directly, so it needs a completed InitializeInception call. Each
            // returned wrapper belongs to the caller, who disposes it.
            return _inception.CreateAuthTokenManager();
        }

        public static void ReleaseInception()
        {
            // Calling this before initialization does nothing. Setting the field to null lets
            // InitializeInception build a new inception later.
            _inception?.Release();
            _inception = null;
        }
    }
}
