/*
 * Registers the job history cache as a singleton built on the SqliteProvider database component
 * and pointed at the job history cache database path.
 */
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.History.Cache.Jobs;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ArchivedJobProviderInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // DynamicParameters runs when Windsor creates the component, which for this singleton
            // is its first resolution. The connection details are therefore read from the profile
            // folder provider at that moment, not at install time.
            container.Register(Component.For<IJobCache>()
                .ImplementedBy<JobCacheProvider>()
                .Named("JobCacheProvider")
                .DependsOn(Dependency.OnComponent(typeof(IDatabase), "SqliteProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DynamicParameters((kernel, @params) =>
                {
                    // The key must match the constructor parameter name connectionStringDetails
                    // for Windsor to pass the value in; foreign key support is turned off.
                    @params["connectionStringDetails"] = new ConnectionStringDetails
                    {
                        DataSource = kernel.Resolve<IProfileFolderProvider>().JobHistoryCacheDatabasePath,
                        ForeignKeySupport = false,
                        Password = ""
                    };
                })
                .LifeStyle.Singleton);
        }
    }
}
