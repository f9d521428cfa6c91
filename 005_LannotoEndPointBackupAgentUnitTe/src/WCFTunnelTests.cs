/*
 * Tests the agent's core service over WCF by hosting CoreServiceProviderAgent in the test process
 * on a named-pipe endpoint and a dual-HTTP endpoint, then calling GetMachineName through client
 * proxies. Each test starts its own host with StartWcfService, which fills the shared static
 * controller and provider fields before opening it. The client helpers then build a
 * CoreServiceClient and return its connection instance as the proxy. Each test closes its host at
 * the end, which releases the addresses for the next test.
 */
using System;
using System.ServiceModel;

using Microsoft.VisualStudio.TestTools.UnitTesting;

using Lannoto.EndPointBackup.Common;
using Lannoto.EndPointBackup.Contracts.Data;
using Lannoto.EndPointBackup.Contracts.Interfaces;
using Lannoto.EndPointBackup.Plugins.Agent.WebServer;

using CoreServiceProviderAgent = Lannoto.EndPointBackup.Providers.Agent.CoreService.CoreServiceProviderAgent;
using Lannoto.EndPointBackup.Plugins.Agent.Main;
using Lannoto.EndPointBackup.Providers.Agent.UIFunctions;
using Lannoto.EndPointBackup.Providers.ResultStore;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.EndPointBackup.Agent.UnitTests.WCFTunnels
{
    [TestClass]
    public sealed class WCFTunnelTests : TestBase
    {
        #region constants

        /// <summary>
        /// Number of calls each stress test makes, each through a newly created proxy, so it also
        /// counts client connection setups against one host.
        /// </summary>
        private const int stressTestIterations = 500;

        #endregion

        #region methods

        /// <summary>
        /// Tests the service startup.
        /// </summary>
        [TestMethod]
        public void StartService()
        {
            var serviceHost = StartWcfService();
            // Only checks that a proxy can be built while the host runs; no call is made on it.
            CreateNetPipesAgentService();
            serviceHost.Close();
        }

        /// <summary>
        /// Tests the GetMachineName() call.
        /// </summary>
        [TestMethod]
        public void GetMachineName()
        {
            var serviceHost = StartWcfService();
            var agent = CreateNetPipesAgentService();
            // Host and client run on the same machine, so the name the service reports must equal
            // the local machine name.
            Assert.AreEqual(agent.GetMachineName().Data, Environment.MachineName);
            serviceHost.Close();
        }

        /// <summary>
        /// Stresstests the wcf call method invocation.
        /// </summary>
        [TestMethod]
        public void NetPipesStressTest()
        {
            var serviceHost = StartWcfService();
            for (var i = 0; i < stressTestIterations; ++i)
            {
                // A fresh proxy is made on every pass, so 500 passes create 500 clients against
                // the one host.
                Assert.AreEqual(CreateNetPipesAgentService().GetMachineName().Data, Environment.MachineName);
            }
            serviceHost.Close();

        }

        /// <summary>
        /// Stresstests the wcf call method invocation.
        /// </summary>
        [TestMethod]
        public void HttpStressTest()
        {
            var serviceHost = StartWcfService();
            for (var i = 0; i < stressTestIterations; ++i)
            {
                Assert.AreEqual(CreateHttpAgentService().GetMachineName().Data, Environment.MachineName);
            }
            serviceHost.Close();
        }

        /// <summary>
        /// Starts the WCF service for unit tests
        /// </summary>
        /// <returns>Service host instance</returns>
        private ServiceHost StartWcfService()
        {
            var resultstore = ResultStoreProvider.GetInstance();

            var traceSource = ServiceTracing.InitTraceSource("UiFunctions");
            var uiFunctionsProviderAgent = new UiFunctionsProviderAgent(resultstore, null, traceSource);

            var endpointAgentController = new EndpointAgentController(resultstore, uiFunctionsProviderAgent);

            // The host is given the service type rather than an instance, so WCF constructs
            // CoreServiceProviderAgent itself; the shared controller and provider go into static
            // fields before the host is opened.
            UiFunctionsProviderAgent.EndpointAgentController = endpointAgentController;
            CoreServiceProviderAgent.UiFunctionsProvider = uiFunctionsProviderAgent;
            CoreServiceProviderAgent.EndpointAgentController = endpointAgentController;

            var baseAddress = new Uri("net.pipe://localhost/LannotoEndPointBackupAgent");
            var serviceHost = new ServiceHost(typeof(CoreServiceProviderAgent), baseAddress);
            var endpoint = "net.pipe://localhost/LannotoEndPointBackupAgent/TestCoreService";
            // Both endpoints expose the same ICoreServiceAgent contract; the pipe address matches
            // the one the client helpers use.
            serviceHost.AddServiceEndpoint(typeof(ICoreServiceAgent), new NetNamedPipeBinding(), endpoint);
            var httpEndpoint = "http://localhost:8000/LannotoEndPointBackupAgent/TestCoreService";
            // This endpoint listens on localhost port 8000, so opening the host throws if that
            // port is already in use.
            serviceHost.AddServiceEndpoint(typeof(ICoreServiceAgent), new WSDualHttpBinding(), httpEndpoint);

            // Open binds both endpoints and throws if either cannot be bound.
            serviceHost.Open();

            return serviceHost;
        }

        /// <summary>
        /// Creates a service reference
        /// </summary>
        private ICoreServiceAgent CreateNetPipesAgentService()
        {
            var endpoint = "net.pipe://localhost/LannotoEndPointBackupAgent/TestCoreService";
            var client = new CoreServiceClient(null, null, endpoint);
            return client.CoreServiceConnectionInstance;
        }

        /// <summary>
        /// Creates a service reference
        /// </summary>
        /// <returns>new service client</returns>
        private ICoreServiceAgent CreateHttpAgentService()
        {
            var endpoint = "net.pipe://localhost/LannotoEndPointBackupAgent/TestCoreService";
            var httpEndpoint = "http://localhost:8000/LannotoEndPointBackupAgent/TestCoreService";

            // For a dual binding, ClientBaseAddress is where the client listens for callbacks;
            // here it is the HTTP address, while CoreServiceClient is given the pipe address.
            var binding = new WSDualHttpBinding { ClientBaseAddress = new Uri(httpEndpoint) };
            var client = new CoreServiceClient(null, binding, endpoint);
            return client.CoreServiceConnectionInstance;
        }

        #endregion
    }
}
