/*
 * Registers every option type with Castle Windsor, most of them twice: a scoped default and a
 * transient copy named after the interface's full type name with "-transient" appended. Since
 * Windsor resolves the first registration of a service by default, only callers that pass the
 * transient name get a fresh instance outside a scope. Both OperativeOptions registrations run an
 * OnCreate hook that gives each new instance a profile path provider from the kernel.
 * SuperParanoidOptions builds its transient copy directly with OptionsComponent.FactoryMethod, and
 * SuperParanoidProvider is wired by name to that transient copy.
 */
using Lannoto.Store.Contracts;
using Castle.MicroKernel;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Ground.Providers.OptionSupport;

using Lannoto.Common.Tracing;
using Lannoto.Store.Foundation.Providers.Common.OptionSupport;
using Lannoto.Store.Kernel.IOC;
using OptionsComponent = Lannoto.Store.Kernel.IOC.OptionsComponent;

namespace Lannoto.Store.Ground.Providers.IOC {
    /// <summary>
    /// Keeps no state; every registration it adds is declared inside Install.
    /// </summary>
    public class OptionSupportInstaller : Castle.MicroKernel.Registration.IWindsorInstaller {
        /// <summary>
        /// Runs as the OnCreate hook for both OperativeOptions registrations, once for each
        /// instance Windsor creates.
        /// </summary>
        private void InjectProfilePathProviderInOperativeOptions(IKernel kernel, IOperativeOptions instance) {
            // The cast holds because both registrations using this hook are implemented by
            // OperativeOptions.
            var operativeOptionsInstance = (OperativeOptions)instance;
            // The provider is resolved from the same kernel that is creating the options instance.
            var profilePathProvider = kernel.Resolve<IProfilePathProvider>();

            // Assigning through the property means each new options instance gets a provider
            // before any consumer receives it.
            operativeOptionsInstance.ProfilePathProvider = profilePathProvider;
            // Traces the options instance that has just been completed, naming this method as the
            // source.
            Tracer.Info("Resolved options OperativeOptions", operativeOptionsInstance, this, "InjectProfilePathProviderInOperativeOptions");

            // The provider goes back to the kernel right after assignment, while the options
            // instance keeps its reference to it.
            kernel.ReleaseComponent(profilePathProvider);
        }

        /// <summary>
        /// Both variants of a pair share one implementation type and differ only in lifestyle and
        /// name.
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store) {
            // Each unnamed scoped registration comes before its transient twin, so it is the
            // default that consumers resolving only by interface receive.
            container.Register(
                OptionsComponent.For<IOperativeOptions, OperativeOptions>().OnCreate(InjectProfilePathProviderInOperativeOptions)
                                .LifestyleScoped(),
                OptionsComponent.For<IOperativeOptions, OperativeOptions>()
                                .OnCreate(InjectProfilePathProviderInOperativeOptions)
                                .Named($"{typeof(IOperativeOptions)}-transient")
                                .LifestyleTransient(),

                OptionsComponent.For<ISuperParanoidOptions, SuperParanoidOptions>().LifestyleScoped(),
                Castle.MicroKernel.Registration.Component.For<ISuperParanoidOptions>()
                      .UsingFactoryMethod(OptionsComponent.FactoryMethod<SuperParanoidOptions>)
                      .LifestyleTransient()
                      .Named("SuperParanoidOptions-transient"),
                Castle.MicroKernel.Registration.Component.For<SuperParanoidProvider>()
                      .DependsOn(Castle.MicroKernel.Registration.Dependency.OnComponent(typeof(ISuperParanoidOptions), "SuperParanoidOptions-transient"))
                      .LifestyleTransient(),

                OptionsComponent.For<IBackupOptions, BackupOptions>().LifestyleScoped(),
                OptionsComponent.For<IBackupOptions, BackupOptions>().LifestyleTransient().Named($"{typeof(IBackupOptions)}-transient"),

                OptionsComponent.For<IPPFOptions, PPFOptions>().LifestyleScoped(),
                OptionsComponent.For<IPPFOptions, PPFOptions>().LifestyleTransient().Named($"{typeof(IPPFOptions)}-transient"),

                OptionsComponent.For<IS3Options, S3Options>().LifestyleScoped(),
                OptionsComponent.For<IS3Options, S3Options>().LifestyleTransient().Named($"{typeof(IS3Options)}-transient"),

                OptionsComponent.For<IDataVerificationOptions, DataVerificationOptions>().LifestyleScoped(),
                OptionsComponent.For<IDataVerificationOptions, DataVerificationOptions>()
                                .LifestyleTransient()
                                .Named($"{typeof(IDataVerificationOptions)}-transient"),

                OptionsComponent.For<IRetentionCleanupOptions, RetentionCleanupOptions>().LifestyleScoped(),
                OptionsComponent.For<IRetentionCleanupOptions, RetentionCleanupOptions>()
                                .LifestyleTransient()
                                .Named($"{typeof(IRetentionCleanupOptions)}-transient"),

                OptionsComponent.For<IRestoreOptions, RestoreOptions>().LifestyleScoped(),
                OptionsComponent.For<IRestoreOptions, RestoreOptions>().LifestyleTransient().Named($"{typeof(IRestoreOptions)}-transient"),

                OptionsComponent.For<ITubeOptions, TubeOptions>().LifestyleScoped(),
                OptionsComponent.For<ITubeOptions, TubeOptions>().LifestyleTransient().Named($"{typeof(ITubeOptions)}-transient"),
                OptionsComponent.For<IOBSClientOptions, OBSClientOptions>().LifestyleScoped(),
                OptionsComponent.For<IOBSClientOptions, OBSClientOptions>().LifestyleTransient().Named($"{typeof(IOBSClientOptions)}-transient"),
                OptionsComponent.For<IOBSCommonOptions, OBSCommonOptions>().LifestyleScoped(),
                OptionsComponent.For<IOBSCommonOptions, OBSCommonOptions>().LifestyleTransient().Named($"{typeof(IOBSCommonOptions)}-transient"),
                OptionsComponent.For<IStreamOptions, StreamOptions>().LifestyleScoped(),
                OptionsComponent.For<IStreamOptions, StreamOptions>().LifestyleTransient().Named($"{typeof(IStreamOptions)}-transient"),
                OptionsComponent.For<IAzureOptions, AzureOptions>().LifestyleScoped(),
                OptionsComponent.For<IAzureOptions, AzureOptions>().LifestyleTransient().Named($"{typeof(IAzureOptions)}-transient"),

                // ResourceProviders
                OptionsComponent.For<IConcurrencyOptionsResolver, ConcurrencyConfigResolverOptions>().LifestyleScoped(),
                OptionsComponent.For<IConcurrencyOptionsResolver, ConcurrencyConfigResolverOptions>()
                                .LifestyleTransient()
                                .Named($"{typeof(IConcurrencyOptionsResolver)}-transient")
                );
        }
    }
}
