using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using Lannoto.Store.Services.Client;
using Lannoto.Store.Services.Contracts;
using Xunit;

namespace Proxmox.Tests
{
    public class StoreClientTests
    {
        /// <summary>
        /// The engine lists a location's versions through store service clients made from the configured
        /// endpoints; it has loaded assemblies whose types Mono cannot load (137 names EventRecord) before
        /// the store contracts. A fresh domain gives that load order.
        /// </summary>
        [Fact]
        public void StoreClientIsMadeFromItsConfiguredEndpointBesideAssembliesMonoCannotLoad()
        {
            var domain = AppDomain.CreateDomain("store-client", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                var probe = (ClientProbe)domain.CreateInstanceAndUnwrap(typeof(ClientProbe).Assembly.FullName, typeof(ClientProbe).FullName);
                Assert.Equal("net.tcp://127.0.0.1:36900/SBL3/LockingService", probe.LockingAddressAfterLoading("Lannoto.Providers.HostManagement"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public class ClientProbe : MarshalByRefObject
        {
            public string LockingAddressAfterLoading(string assemblyName)
            {
                Assembly.Load(assemblyName);
                return LockingAddress();
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static string LockingAddress()
            {
                var client = new WcfClient<ILockingServiceWcf>(string.Empty);
                client.ChannelFactory.Abort();
                return client.Endpoint.Address.Uri.ToString();
            }
        }
    }
}
