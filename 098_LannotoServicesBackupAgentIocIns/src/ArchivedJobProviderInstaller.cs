/*
 * Registers the archived job history provider as a single shared instance that stores its data
 * through the "SqliteProvider" database component. Its connection details are built when it is
 * first resolved, using the job history cache path from the profile folder provider.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ArchivedJobProviderInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // The IDatabase and IProfileFolderProvider constructor parameters are bound by
            // component name, not by type. Components named "SqliteProvider" and
            // "ProfileFolderProvider" must be in this container by the time the provider is first
            // resolved.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HistoryCache.IArchivedJobProvider>().ImplementedBy<Lannoto.Providers.History.Cache.Jobs.ArchivedJobProvider>()
                .Named("ArchivedJobProvider")
                .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.Database.IDatabase),
                                componentKeyOrType: "SqliteProvider")
                        )
                .DependsOn(
                            Dependency.OnComponent(
                                dependencyType: typeof(Lannoto.Contracts.Interfaces.PathBuilders.IProfileFolderProvider),
                                componentKeyOrType: "ProfileFolderProvider")
                        )
                .DynamicParameters((k, d) =>
                {
                    // Windsor runs this while it builds the instance, so with a singleton
                    // lifestyle it runs once per container. The key must match the constructor
                    // parameter name. k.Resolve asks by service type, so it gets the container's
                    // default IProfileFolderProvider, which may not be the component named above.
                    d["connectionStringDetails"] = new Contracts.Data.Database.ConnectionStringDetails
                    {
                        DataSource = k.Resolve<Lannoto.Contracts.Interfaces.PathBuilders.IProfileFolderProvider>().JobHistoryCacheDatabasePath,
                        ForeignKeySupport = false,
                        Password = ""
                    };
                })
                .LifeStyle.Singleton);

        }
    }
}
