/*
 * Holds one ground Inception per process and a cached profile path provider built from the profile
 * folder parent. Initialization turns on the chosen optional features, S3 and Azure by default,
 * and loads their provider loaders before calling Setup. GetInception returns null until
 * initialization succeeds and again after ReleaseInception. SblServerHelper builds its own path
 * provider from this class's cached one.
 */
using System;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Store.Operation.Genesis;

namespace Lannoto.Providers.SblStore
{
    public static class SblStoreHelper
    {
        private static Inception _inception;
        private static Store.Contracts.IProfilePathProvider _profilePathProvider;

        /// <summary>
        /// Cached after the first call, so later arguments are ignored. A null provider is not
        /// rejected here: the null-conditional passes null to the constructor.
        /// </summary>
        public static Store.Contracts.IProfilePathProvider GetProfilePathProvider(IProfileFolderProvider profileFolderProvider)
        {
            if (_profilePathProvider == null)
            {
                var profileFolderParent = profileFolderProvider?.ProfileFolderParent;
                _profilePathProvider = new Store.Kernel.ProfilePathProvider(profileFolderParent);
            }
            return _profilePathProvider;
        }

        public static Inception GetInception()
        {
            return _inception;
        }

        /// <summary>
        /// With initS3 true and initAzure false, features becomes S3Location only and only the S3
        /// loader runs. With both false, features stays None and neither loader runs.
        /// </summary>
        public static void InitializeInception(IProfileFolderProvider profileFolderProvider, bool initS3 = true, bool initAzure = true)
        {
            if (_inception == null)
            {
                try
                {
                    var profilePathProvider = GetProfilePathProvider(profileFolderProvider);
                    // The second constructor argument is the name of the assembly that contains
                    // the option-support IOC loader.
                    _inception = new Inception(profilePathProvider, typeof(Lannoto.Providers.OptionSupport.IOC.Loader).Assembly.GetName().Name);

                    var features = InceptionOptionalFeatures.None;
                    if (initS3)
                    {
                        features |= InceptionOptionalFeatures.S3Location;
                        Store.Foundation.Providers.S3.IOC.Loader.Load();
                    }
                    if (initAzure)
                    {
                        features |= InceptionOptionalFeatures.AzureLocation;
                        Store.Foundation.Providers.Azure.IOC.Loader.Load();
                    }
                    // The feature flags are assigned before Setup is called.
                    _inception.OptionalFeatures = features;
                    _inception.Setup();

                    Tracer.Info($"Initialized ground inception", profilePathProvider, typeof(SblStoreHelper), nameof(InitializeInception));
                }
                catch (System.Exception e)
                {
                    // Failures are logged as fatal and rethrown to the caller.
                    Tracer.Fatal("Failed to create ground inception", e, typeof(SblStoreHelper), nameof(InitializeInception));
                    throw;
                }
            }
            else
            {
                Tracer.Warn("Ground inception already initialized", typeof(SblStoreHelper), nameof(InitializeInception));
            }
        }

        /// <summary>
        /// Releases and clears the inception only when one exists. The cached profile path provider
        /// is kept.
        /// </summary>
        public static void ReleaseInception()
        {
            if (_inception != null)
            {
                _inception.Release();
                _inception = null;

                Tracer.Info("Released inception");
            }
        }
    }
}
