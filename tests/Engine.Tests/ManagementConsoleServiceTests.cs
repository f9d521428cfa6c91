/*
 * Builds the engine as its program does, reads by reflection that its agent service manager was
 * given port 36014, then hosts the same agent service object again on a free loopback port and
 * calls it through the console proxy. A lookup of an unknown host must succeed with a null host,
 * and deleting a VM on a Proxmox host must fail with error 435. Nested finally blocks unload the
 * extra listener first, then stop the engine, release both inceptions and dispose the trace
 * manager.
 */
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using Lannoto.Contracts.Data.Services;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.SblStore;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Lannoto.Services.Agent.Startup;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Topshelf;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using Xunit;

namespace Engine.Tests
{
    /// <summary>
    /// The engine's IAgentService over net.tcp, which the QA console (165) and the older consoles
    /// reach through 161's proxy on the V9 management console port.
    /// </summary>
    public class ManagementConsoleServiceTests
    {
        [Fact]
        public void EngineServesItsAgentServiceOnTheManagementConsolePortToTheQaConsolesDelete()
        {
            var brand = new ProductBrandManager("");
            var profile = new ProfileFolderProvider(brand, null);
            var traceManager = new AgentTraceManager(profile);
            var control = new AgentServiceControl();
            var agent = (ServiceControl)typeof(AgentServiceControl).GetMethod("ConstructAgent", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(control, new object[] { brand, profile, traceManager });
            try
            {
                var manager = (AgentServiceManager)typeof(AgentServiceControl).GetField("agentServiceManager", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(control);
                // The port is held as a string in a private field, so it is compared as text.
                Assert.Equal("36014", typeof(AgentServiceManager).GetField("serviceListenerPort", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager));

                // The engine's service as its manager holds it, hosted the same way on a free port.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                // Port 0 lets the OS pick a free port; the listener is stopped at once so the new
                // service can bind that port.
                listener.Start();
                string port = ((IPEndPoint)listener.LocalEndpoint).Port.ToString();
                listener.Stop();
                // The same service instance the engine's manager holds, under the same name, bound
                // to all addresses on the chosen port.
                var hosted = new AgentServiceManager(manager.backupAgentService, traceManager.GetLogProvider(AgentTraceManager.Variety.Worker), "LannotoAgentService", "0.0.0.0", port);
                hosted.BuildService();
                try
                {
                    ServiceReturn lookup = null, delete = null;
                    Host host = new Host();
                    // Both calls run over one opened connection inside the callback; their results
                    // are kept in the outer variables for the asserts.
                    new AgentProxyHelper<IAgentService>().OpenConnection(new AgentConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = port }, proxy =>
                    {
                        lookup = proxy.ConfigGetHostDetailsOnly("engine-tests-no-such-host", out host);
                        delete = proxy.DeleteVirtualMachine("", new Host { ID = "engine-tests-host", HostType = HostType.Proxmox },
                            new VirtualMachine { VirtualMachineSystemId = "engine-tests-vm", VirtualMachineName = "engine-tests-vm" });
                    });

                    Assert.Equal(ServiceReturnResult.Success, lookup.ReturnResult);
                    // Success with a null host: an unknown name is not an error.
                    Assert.Null(host);
                    // The engine deletes VMs on Hyper-V and VMware hosts only.
                    Assert.Equal(ServiceReturnResult.Error, delete.ReturnResult);
                    // The code is looked for among the message items, not in any text.
                    Assert.Contains(delete.ReturnMessage.Items, i => i.ErrorCode == "ALTERR_AGENTSERVICE_435");
                }
                finally
                {
                    hosted.UnloadService();
                }
            }
            finally
            {
                agent.Stop(null);
                SblStoreHelper.ReleaseInception();
                SblServerHelper.ReleaseInception();
                traceManager.Dispose();
            }
        }
    }
}
