using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.ServiceModel;
using Castle.Windsor;
using Castle.Windsor.Installer;
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Data.Api;
using Lannoto.EndPointBackup.Contracts.Data.Cloud;
using Lannoto.EndPointBackup.Contracts.Data.Licensing;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Manager.Ioc;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer.Controllers;
using Lannoto.EndPointBackup.Providers.Manager.Config;
using Lannoto.EndPointBackup.Providers.Manager.CoreService;
using Lannoto.EndPointBackup.Providers.Manager.EndPointManagerService;
using Lannoto.EndPointBackup.Providers.Manager.UIFunctions;
using Xunit;
using ManagerPlugin = Lannoto.EndPointBackup.Plugins.Manager.Main.MainPlugin;
using System.Web.Http.Results;
using Castle.DynamicProxy;
using Lannoto.EndPointBackup.Contracts.Data.Api.BackupLocation;
using Lannoto.EndPointBackup.Contracts.Data.Results;
using WelleRix.Contracts.Dto.Enums.Common;

// The manager's tests share its static config (ConfigProvider, Paths' profile): one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EndPointBackup.Tests
{
    /// <summary>
    /// The manager's console jobs behind its Web API: the licence page and the lists of customers
    /// and their backup locations, through the manager's own classes on a config database of the test,
    /// and the status callbacks its core service sends the console over the local channel.
    /// </summary>
    public class ManagerConsoleTests : IDisposable
    {
        private readonly UiFunctionsProviderManager ui;

        public ManagerConsoleTests()
        {
            ConfigProvider.GetInstance().Dispose();
            ConfigProvider.GetInstance().DatabasePath = Path.Combine(Path.GetTempPath(), "ep-config-" + Guid.NewGuid() + ".db");
            ui = new UiFunctionsProviderManager(null, null, new TraceSource(string.Empty, false), null);
        }

        public void Dispose() => ConfigProvider.GetInstance().Dispose();

        [Fact]
        public void TheLicencePageIsBuiltAndAKeyAppliedIsRefused()
        {
            // The manager's core service, which the console's container connects to (MainPlugin.Start).
            var manager = new ManagerPlugin();
            typeof(ManagerPlugin).GetMethod("StartUiWcfServer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            try
            {
                // As WebServerConfiguration builds the console's container and Web API builds a controller.
                using (var container = new WindsorContainer().Install(FromAssembly.Containing<WebServerConfiguration>()))
                using (var scope = new CastleDependencyResolver(container.Kernel).BeginScope())
                {
                    Assert.IsType<LicenseController>(scope.GetService(typeof(LicenseController)));
                }
            }
            finally
            {
                ((ServiceHost)typeof(ManagerPlugin).GetField("uiServiceHost", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager)).Abort();
            }

            // A key as the CMC's set-licence-key instruction applies it.
            ui.ActivateAndCheckKey("AAAA-BBBB-CCCC-DDDD");

            Assert.Null(ui.RetrieveLicenseInformation()?.LicenseKey);
            Assert.False(EndpointManagerEngine.LicenseCheck(false, false));
        }

        [Fact]
        public void AStatusCallbackReachesTheConsoleAndTheChannelAnswersAfterIt()
        {
            var manager = new ManagerPlugin();
            typeof(ManagerPlugin).GetMethod("StartUiWcfServer", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(manager, null);
            CoreServiceProviderManager.UiFunctionsProvider = ui;
            try
            {
                // The console's side of the channel, as its container connects it with its signaler.
                var signaler = new CountsSignaler();
                ICoreServiceManager console = new CoreServiceClient(signaler).CoreServiceConnectionInstance;

                CoreServiceProviderManager.SendEndpointCountsToAllClients(new EndpointCounts { Total = 1 });
                Assert.Empty(console.ListCustomers().Data);
                CoreServiceProviderManager.SendEndpointCountsToAllClients(new EndpointCounts { Total = 2 });

                Assert.Equal(new[] { 1, 2 }, signaler.Totals);
            }
            finally
            {
                ((ServiceHost)typeof(ManagerPlugin).GetField("uiServiceHost", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(manager)).Abort();
            }
        }

        private class CountsSignaler : ISignalerManager
        {
            public List<int> Totals { get; } = new List<int>();
            public void OnEndpointCounts(EndpointCounts endpointCounts) => Totals.Add(endpointCounts.Total);
            public void OnLicenseUpdate(LicenseInformation license) { }
            public void OnSessionUpdate(UserSessionBrief userSession) { }
            public void OnStartFromScratch(SfsEventArgs sfsEventArgs) { }
            public void OnActivity(string endpointId, JobProgress jobProgress) { }
            public void OnNotification(NotificationDetailsBrief notificationDetails) { }
            public void OnCmcConnectionStateUpdate(CmcConnectionState cmcConnectionState) { }
        }

        [Fact]
        public void CustomersAndTheirLocationsAreListedFromTheManagersOwnConfig()
        {
            CoreServiceProviderManager.UiFunctionsProvider = ui;
            var service = new CoreServiceProviderManager();
            service.UpdateCustomerEncryptionKey("customer-1", "Customer 1", "customer-password-1");
            string locationId = service.AddBackupLocation(new AzureBackupLocation
            {
                EntityId = "customer-1",
                Name = "Location 1",
                ConnectionString = "DefaultEndpointsProtocol=http;AccountName=account1;AccountKey=a2V5;BlobEndpoint=http://127.0.0.1:10000/account1;"
            }).Data;

            Assert.Equal("Customer 1", Assert.Single(service.ListCustomers().Data).Name);
            AzureBackupLocation location = Assert.Single(service.ListBackupLocations("customer-1").Data);
            Assert.Equal(locationId, location.Id);
            Assert.Equal("Location 1", location.Name);
        }

        [Fact]
        public void AllowedIpsSavedAreReadBackAndRestartTheAgentsChannel()
        {
            bool? certificateRecreated = null;
            ui.restartServiceEvent = (sender, recreateCertificate) => certificateRecreated = recreateCertificate;
            CoreServiceProviderManager.UiFunctionsProvider = ui;
            var service = new CoreServiceProviderManager();
            // The program's config file, into which the list is saved.
            string configFile = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None).FilePath;
            string config = File.ReadAllText(configFile);
            try
            {
                Assert.Empty(service.GetAllowedIpsToSSL().Data);

                Assert.True(service.AddAllowedIpsToSSL(new List<string> { "127.0.0.1", " 10.0.0.5 ", "127.0.0.1" }).Data);

                Assert.Equal(new[] { "127.0.0.1", "10.0.0.5" }, service.GetAllowedIpsToSSL().Data);
                Assert.True(certificateRecreated);
            }
            finally
            {
                File.WriteAllText(configFile, config);
            }
        }

        [Fact]
        public void AFolderTheCoreServiceFailsToCreateIsAnsweredWithAServerError()
        {
            var proxies = new ProxyGenerator();
            var core = proxies.CreateInterfaceProxyWithoutTarget<ICoreServiceManager>(new Answer(
                new ServiceReturnResult<CreateNewFolderResult>(Outcome.Failed, default(CreateNewFolderResult))));
            var controller = new BackupLocationController(core, proxies.CreateInterfaceProxyWithoutTarget<ILogger>(new Answer(null)));

            var result = controller.CreateDirectory(new CreateDirectoryBrief { Path = "C:^Backups^", FolderName = "New" });

            Assert.IsType<InternalServerErrorResult>(result);
        }

        private sealed class Answer : IInterceptor
        {
            private readonly object value;
            public Answer(object value) => this.value = value;
            public void Intercept(IInvocation invocation) => invocation.ReturnValue = value;
        }
    }
}
