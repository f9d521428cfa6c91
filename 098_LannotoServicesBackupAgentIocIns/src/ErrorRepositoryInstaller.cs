/*
 * Registers the SQLite database component and the error history repository built on it, both as
 * singletons. Every registration bound to "SqliteProvider", the archived job provider included,
 * therefore shares one database object. The repository's connection details point at the profile
 * folder's error history cache path and are built when it is first resolved.
 */
using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ErrorRepositoryInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
        {
            // Has no dependency overrides, so Windsor fills any constructor parameters of
            // SqliteProvider by type.
            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.Database.IDatabase>().ImplementedBy<Lannoto.Providers.SqliteManagement.SqliteProvider>()
                .Named("SqliteProvider")
                .LifeStyle.Singleton);


            container.Register(
                Component.For<Lannoto.Contracts.Interfaces.HistoryCache.IErrorRepositoryProvider>().ImplementedBy<Lannoto.Providers.History.Cache.Errors.ErrorRepositoryProvider>()
                .Named("ErrorRepositoryProvider")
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
                    // Has the same shape as the archived job registration but reads
                    // ErrorHistoryCacheDatabasePath. The two repositories share one database
                    // object but get separate data sources. The "connectionStringDetails" key must
                    // match the repository's constructor parameter name.
                    d["connectionStringDetails"] = new Contracts.Data.Database.ConnectionStringDetails
                    {
                        DataSource = k.Resolve<Lannoto.Contracts.Interfaces.PathBuilders.IProfileFolderProvider>().ErrorHistoryCacheDatabasePath,
                        ForeignKeySupport = false,
                        Password = ""
                    };
                })
                .LifeStyle.Singleton);
        }
    }
}
