/*
 * Tests a named-pipe WCF connection to the core service manager. Each test hosts
 * CoreServiceProviderManager in-process through StartWcfService, gets a proxy through
 * CreateNetPipesAgentService, calls it and then closes the host. StartWcfService must run first,
 * because the proxy targets the TestCoreService endpoint that only exists once the host is open.
 * Both helpers use the same TestCoreService address string.
 */
using Lannoto.Common.Tracing.Sources;
using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Manager.UnitTests;
using Lannoto.EndPointBackup.Plugins.Manager.WebServer;
using Lannoto.EndPointBackup.Providers.CmcClient;
using Lannoto.EndPointBackup.Providers.Manager.CoreService;
using Lannoto.EndPointBackup.Providers.Manager.UIFunctions;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Microsoft.VisualStudio.TestTools.UnitTesting;
using System;
using System.ServiceModel;

namespace Lannoto.EndPointBackup.Manager.UnitTests.WCFTunnels
{
    [TestClass]
    public sealed class WCFTunnelTests : TestBase
    {
        /// <summary>
        /// Number of proxies the stress test creates against one host, with a new CoreServiceClient
        /// built on each pass.
        /// </summary>
        private const int stressTestIterations = 500;

        [TestMethod]
        public void StartService()
        {
            var wcfService = this.StartWcfService();
            // The proxy is never called here, so the test passes when hosting and proxy creation
            // throw nothing.
            ICoreServiceManager proxy = this.CreateNetPipesAgentService();

            wcfService.Close();
        }

        [TestMethod]
        public void GetMachineName()
        {
            var wcfService = this.StartWcfService();
            ICoreServiceManager proxy = this.CreateNetPipesAgentService();
            // The result's Data should equal this machine's name because the service runs in the
            // test process.
            Assert.AreEqual(proxy.GetMachineName().Data, Environment.MachineName);

            wcfService.Close();
        }

        [TestMethod]
        public void NetPipesStressTest()
        {
            var wcfService = this.StartWcfService();

            for (int i = 0; i < WCFTunnelTests.stressTestIterations; i++)
            {
                ICoreServiceManager proxy = this.CreateNetPipesAgentService();
                Assert.AreEqual(proxy.GetMachineName().Data, Environment.MachineName);
            }

            wcfService.Close();
        }

        private ServiceHost StartWcfService()
        {
            Uri pipeUri = new Uri(LocalWcf.Address("net.pipe://localhost/LannotoEndPointBackupManager"));

            var serviceHost = new ServiceHost(typeof(CoreServiceProviderManager), new[] { pipeUri });

            var testTraceSource = ServiceTracing.InitTraceSource("UiFunctionsTests", null, false, null);

            // Set on the static property before Open, so the provider is in place before any
            // client call can reach the service.
            CoreServiceProviderManager.UiFunctionsProvider = new UiFunctionsProviderManager(ResultStoreProvider.GetInstance(), CmcClientProvider.GetInstance(), testTraceSource, null);

            string pipeUriAgentService = "net.pipe://localhost/LannotoEndPointBackupManager/TestCoreService";
            // The endpoint address sits under the base pipe address given to the host.
            serviceHost.AddServiceEndpoint(typeof(ICoreServiceManager), LocalWcf.Binding(new NetNamedPipeBinding()), LocalWcf.Address(pipeUriAgentService));
            serviceHost.Open();

            return serviceHost;
        }

        private ICoreServiceManager CreateNetPipesAgentService()
        {
            string pipeUriAgentService = "net.pipe://localhost/LannotoEndPointBackupManager/TestCoreService";

            //Setup tunnel and open the connection
            CoreServiceClient client = new CoreServiceClient(null, null, pipeUriAgentService);
            // Only the connection is returned as the proxy, and the client object itself is not
            // kept.
            return client.CoreServiceConnectionInstance;
        }
    }
}
