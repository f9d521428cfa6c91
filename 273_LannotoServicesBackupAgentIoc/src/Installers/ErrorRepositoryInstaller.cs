/*
 * Sets up the error history store: a singleton SQLite database provider and an error repository
 * provider built on it. Both use dynamic parameters, which Windsor evaluates while creating the
 * component, to supply constructor arguments the container cannot find by itself: a trace source
 * for the database, and connection details pointing at the profile folder's error history database
 * path.
 */
using System.Data.SQLite;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Contracts.Interfaces.Database;
using Lannoto.Contracts.Interfaces.HistoryCache;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Providers.History.Cache.Errors;
using Lannoto.Providers.SqliteManagement;
using Lannoto.Providers.TracingLogProvider;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;

namespace Lannoto.Services.BackupAgent.Ioc.Installers
{
    public class ErrorRepositoryInstaller : IWindsorInstaller
    {
        #region Public Methods

        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // The lambda runs when the singleton is created. It resolves the trace manager and
            // passes its C# trace source as the ITraceSource argument, and the returned delegate
            // releases the trace manager once the SQLite provider itself is released.
            container.Register(Component.For<IDatabase>().ImplementedBy<SqliteProvider>().DynamicParameters(
                    (kernel, arguments) =>
                    {
                        var traceManager = kernel.Resolve<BackupAgentTraceManager>();
                        arguments[typeof(ITraceSource)] = traceManager.GetTraceSource(BackupAgentTraceManager.Variety.Csharp);

                        return k => k.ReleaseComponent(traceManager);
                    })
                .Named("SqliteProvider")
                .LifeStyle.Singleton);

            container.Register(Component.For<IErrorRepositoryProvider>().ImplementedBy<ErrorRepositoryProvider>()
                .Named("ErrorRepositoryProvider")
                .DependsOn(Dependency.OnComponent(typeof(IDatabase), "SqliteProvider"))
                .DependsOn(Dependency.OnComponent(typeof(IProfileFolderProvider), "ProfileFolderProvider"))
                .DynamicParameters((k, d) =>
                {
                    // The key must match the constructor parameter name connectionStringDetails.
                    // The path comes from resolving IProfileFolderProvider by type, not through
                    // the ProfileFolderProvider name used in the override above, and foreign key
                    // support is off for this connection.
                    d["connectionStringDetails"] = new ConnectionStringDetails
                    {
                        DataSource = k.Resolve<IProfileFolderProvider>().ErrorHistoryCacheDatabasePath,
                        ForeignKeySupport = false,
                        Password = string.Empty
                    };
                })

                .LifeStyle.Singleton);
        }

        #endregion Public Methods
    }
}
