/*
 * Hosts engine service contracts on a free loopback net.tcp port through their own service
 * managers and calls them through the matching proxy helpers. The service object is a Castle
 * interface proxy whose only behaviour is a per-test delegate that sets return values and out
 * arguments on each intercepted invocation. Each test builds the host and checks the collected
 * trace for an opened channel. It then makes its calls inside the helper's OpenConnection
 * callback, keeps the results in outer locals and asserts on them afterwards. The host is unloaded
 * in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using Castle.DynamicProxy;
using Lannoto.Contracts.Data.Services;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.CredentialManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.Managers;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Services.Agent.CustomAuth.Interface;
using Lannoto.Services.Agent.CustomAuth.Proxy;
using Lannoto.Services.Agent.Interface;
using Lannoto.Services.Agent.Proxy;
using Xunit;

namespace Services.Tests
{
    /// <summary>
    /// The engine's services hosted by their service managers on net.tcp and called through their
    /// proxy helpers, on the loopback address of this machine: IAgentService (161), as the controller
    /// (190) and the QA console (165) call it, and IAgentCustomAuthService (118), as the Hyper-V
    /// backup agent (259) calls it.
    /// </summary>
    public class AgentProxyTests
    {
        /// <summary>
        /// One generator is shared by every test; Castle caches the proxy types it builds, so each
        /// interface's proxy type is generated once.
        /// </summary>
        private static readonly ProxyGenerator Generator = new ProxyGenerator();

        /// <summary>
        /// A static constructor runs before the type's first use, so the attribute is excluded
        /// before any proxy below is generated.
        /// </summary>
        static AgentProxyTests()
        {
            // A proxy class that repeats the interface's [ServiceContract] is taken by Mono's WCF for
            // a contract class of its own, and its contract lookup then recurses without end.
            Castle.DynamicProxy.Generators.AttributesToAvoidReplicating.Add(typeof(ServiceContractAttribute));
        }

        /// <summary>
        /// With no target behind the proxy, whatever the delegate sets on the invocation is the
        /// whole result a caller sees.
        /// </summary>
        private class Answers : IInterceptor
        {
            private readonly Action<IInvocation> answer;
            public Answers(Action<IInvocation> answer) { this.answer = answer; }
            public void Intercept(IInvocation invocation) => answer(invocation);
        }

        /// <summary>A service of contract T that answers each call with answer.</summary>
        private static T Service<T>(Action<IInvocation> answer)
        {
            // ServiceHost takes a service instance only of a type marked InstanceContextMode.Single.
            var options = new ProxyGenerationOptions();
            // The behavior attribute is emitted on the generated class itself, so ServiceHost
            // finds it on the instance's runtime type.
            options.AdditionalAttributes.Add(CustomAttributeInfo.FromExpression(() => new ServiceBehaviorAttribute { InstanceContextMode = InstanceContextMode.Single }));
            return (T)Generator.CreateInterfaceProxyWithoutTarget(typeof(T), options, new Answers(answer));
        }

        /// <summary>A log provider that keeps what the host traces, to show it when the host does not open.</summary>
        private static ILogProvider Log(List<string> lines) => Generator.CreateInterfaceProxyWithoutTarget<ILogProvider>(new Answers(i =>
        {
            // The host may trace from WCF threads while the test thread reads, and List is not
            // thread-safe. Each call's arguments are joined, so Info("CommunicationState Opened",
            // "Build") becomes "CommunicationState Opened | Build".
            lock (lines) lines.Add(string.Join(" | ", i.Arguments));
            // Methods that return a string, such as GetTypeMethodLabel, get the method's name
            // instead of null.
            if (i.Method.ReturnType == typeof(string)) i.ReturnValue = i.Method.Name;
        }));

        /// <summary>
        /// Returned as text because the connection details and service managers take ports as
        /// strings.
        /// </summary>
        private static string FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port.ToString();
        }

        [Fact]
        public void ConsoleRegistersItsSessionWithTheEngineOverNetTcp()
        {
            // The argument indices follow RegisterConnection's parameter order as called below: 1
            // and 2 are user name and password, 5 the session type, and 7 to 10 the out values
            // session, other IP, required version and engine version. For example,
            // "admin"/"secret" yields session token "token-admin" and Success, while
            // "admin"/"wrong" yields a null session and FailedAuthentication.
            var engine = Service<IAgentService>(i =>
            {
                Assert.Equal(nameof(IAgentService.RegisterConnection), i.Method.Name);
                var a = i.Arguments;
                var allowed = (string)a[1] == "admin" && (string)a[2] == "secret";
                i.SetArgumentValue(7, allowed ? new ServiceSessionData { SessionToken = "token-" + a[1], SessionType = (ServiceSessionType)a[5] } : null);
                i.SetArgumentValue(8, null);
                i.SetArgumentValue(9, AgentConnectionDetails.ProtocolVersion);
                i.SetArgumentValue(10, "9.0");
                i.ReturnValue = new ServiceReturn(allowed ? ServiceReturnResult.Success : ServiceReturnResult.FailedAuthentication);
            });
            var log = new List<string>();
            var port = FreePort();
            var details = new AgentConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = port };
            // Host and proxy both take their channel name from the same details object, so their
            // endpoint addresses match.
            var host = new AgentServiceManager(engine, Log(log), details.ServerWcfChannelName, "127.0.0.1", port);
            host.BuildService();
            try
            {
                // If the channel never opened, the assertion message is the whole collected trace,
                // which shows why.
                Assert.True(log.Exists(l => l.Contains("CommunicationState Opened")), string.Join(Environment.NewLine, log));

                ServiceReturn result = null, refused = null;
                ServiceSessionData session = null, noSession = null;
                string otherIp, requiredVersion = null, engineVersion = null;
                // Both calls go through one OpenConnection callback; their results and out values
                // land in the outer locals asserted after it returns.
                new AgentProxyHelper<IAgentService>(Log(log)).OpenConnection(details, proxy =>
                {
                    result = proxy.RegisterConnection(string.Empty, "admin", "secret", AgentConnectionDetails.ProtocolVersion, null, ServiceSessionType.ManagementConsole, false,
                        out session, out otherIp, out requiredVersion, out engineVersion);
                    refused = proxy.RegisterConnection(string.Empty, "admin", "wrong", AgentConnectionDetails.ProtocolVersion, null, ServiceSessionType.ManagementConsole, false,
                        out noSession, out otherIp, out requiredVersion, out engineVersion);
                });

                Assert.Equal(ServiceReturnResult.Success, result.ReturnResult);
                Assert.Equal("token-admin", session.SessionToken);
                Assert.Equal(ServiceSessionType.ManagementConsole, session.SessionType);
                Assert.Equal(AgentConnectionDetails.ProtocolVersion, requiredVersion);
                Assert.Equal("9.0", engineVersion);
                Assert.Equal(ServiceReturnResult.FailedAuthentication, refused.ReturnResult);
                Assert.Null(noSession);
            }
            finally
            {
                // Unloading in finally releases the port even when an assertion has failed.
                host.UnloadService();
            }
        }

        [Fact]
        public void BackupAgentAsksTheEngineOverTheCustomAuthChannel()
        {
            var engine = Service<IAgentCustomAuthService>(i =>
            {
                if (i.Method.Name == nameof(IAgentCustomAuthService.IsOwnerOfIp))
                    i.ReturnValue = new ServiceReturn<bool>(returnData: (string)i.Arguments[0] == "10.0.0.5");
            });
            var log = new List<string>();
            var port = FreePort();
            var details = new AgentCustomAuthConnectionDetails { ServerAddress = "127.0.0.1", ServerPort = port };
            // The profile folder and credential dependencies are proxies with no interceptors, so
            // the test passes only while opening the host and the two calls below don't depend on
            // them.
            var host = new AgentCustomAuthServiceManager(engine, Log(log), Generator.CreateInterfaceProxyWithoutTarget<IProfileFolderProvider>(),
                Generator.CreateInterfaceProxyWithoutTarget<IServiceCredentialManagement>(), details.ServerWcfChannelName, "127.0.0.1", port);
            host.BuildService();
            try
            {
                Assert.True(log.Exists(l => l.Contains("CommunicationState Opened")), string.Join(Environment.NewLine, log));

                ServiceReturn<bool> owner = null, other = null;
                // The helper's credential and connection managers are likewise proxies without
                // interceptors.
                new AgentCustomAuthProxyHelper<IAgentCustomAuthService>(Generator.CreateInterfaceProxyWithoutTarget<IServiceCredentialManagement>(),
                    Generator.CreateInterfaceProxyWithoutTarget<IConnectionManager>(), Log(log)).OpenConnection(details, proxy =>
                {
                    owner = proxy.IsOwnerOfIp("10.0.0.5");
                    other = proxy.IsOwnerOfIp("10.0.0.6");
                });

                // The owner flag travels back over the channel inside ServiceReturn<bool>: true
                // for the matching address, false for the other.
                Assert.True(owner.ReturnData);
                Assert.False(other.ReturnData);
            }
            finally
            {
                host.UnloadService();
            }
        }
    }
}
