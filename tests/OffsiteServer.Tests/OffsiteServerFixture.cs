using System;
using System.IO;
using Castle.DynamicProxy;
using Lannoto.Contracts.Interfaces.Branding;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Contracts.Data.Database;
using Lannoto.Providers.OffsiteServer.Config;
using Lannoto.Providers.OffsiteServer.Config.Helpers;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.OffsiteServer.Library;

namespace OffsiteServer.Tests
{
    /// <summary>
    /// The offsite server's provider factory as the service program (159) creates it, with its
    /// profile under a company name of the tests' own, so a server running on this machine keeps
    /// its profile.
    /// </summary>
    public sealed class OffsiteServerFixture : IDisposable
    {
        private readonly AosTraceManager traceManager;

        public OffsiteServerFixture()
        {
            var brand = (IProductBrandManager)new ProxyGenerator().CreateInterfaceProxyWithTarget(
                typeof(IProductBrandManager), new OffsiteServerProductBrandManager(), new CompanyInterceptor());
            var logFolder = Path.Combine(Path.GetTempPath(), "OffsiteServer.Tests", Guid.NewGuid().ToString("N"));
            traceManager = new AosTraceManager(logFolder);
            Factory = new ProviderFactory(traceManager, "9.1.0.0", null, brand);
            // The configuration schema, the store's installation id and inceptions, as the service
            // (159's Service.Start) sets them up before it serves anything.
            var connection = new ConnectionStringDetails { DataSource = Factory.ProfileFolderProvider.ConfigDatabasePath, ForeignKeySupport = false, Password = "" };
            var database = Factory.GetIDatabaseInstance(DefaultSources.Main);
            new ConfigProvider(database, new DataDefinitionBuilder(database, connection), connection, null).CreateConfigSchema();
            Lannoto.Providers.Deduplication.Providers.StoreServiceProvider.Instance.InstallationId = Guid.Parse(SblCommonHelper.SetInstallationIdIfNotExists(Factory.ConfigProvider));
            SblServerHelper.InitializeInception(Factory.ProfileFolderProvider);
            SblStoreHelper.InitializeInception(Factory.ProfileFolderProvider, true, true);
        }

        public ProviderFactory Factory { get; }

        public void Dispose()
        {
            traceManager.Dispose();
            try
            {
                Directory.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), CompanyInterceptor.Company), true);
            }
            catch (IOException)
            {
                // A worker may still hold a database open; the profile of this run stays behind.
            }
        }

        private sealed class CompanyInterceptor : IInterceptor
        {
            internal static readonly string Company = "OffsiteServerTests-" + Guid.NewGuid().ToString("N").Substring(0, 8);

            public void Intercept(IInvocation invocation)
            {
                if (invocation.Method.Name == "get_CompanyName")
                {
                    invocation.ReturnValue = Company;
                    return;
                }
                invocation.Proceed();
            }
        }
    }
}
