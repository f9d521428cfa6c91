/*
 * Runs AzureClientProvider.SendRetentionPolciesToAzure for one update of one virtual machine with
 * 30 secondary days. It runs over Castle proxies of the configuration unit of work, its
 * repositories, the provider factory and the cloud storage providers. Each fake passes every call
 * to a function of the invocation. The test records which locations a storage provider is
 * requested for and every UpdateRetentionPolicy call. It then checks that the one cloud location
 * got one policy carrying the days, the host's cluster and the machine's system id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Castle.DynamicProxy;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Interfaces;
using Lannoto.Contracts.Interfaces.Config;
using Lannoto.Contracts.Interfaces.Config.Repositories;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.AzureClient;
using RenvaNor.Contracts.CloudStorage.Data;
using RenvaNor.Contracts.CloudStorage.Interfaces;
using Xunit;
using BackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocation;
using BackupLocationPool = Lannoto.Vmb.SharedContracts.Data.Config.BackupLocationPool;
using CloudBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.CloudBackupLocation;
using Host = Lannoto.Vmb.SharedContracts.Data.Config.Host;
using LocalBackupLocation = Lannoto.Vmb.SharedContracts.Data.Config.LocalBackupLocation;
using UserAccountCredential = Lannoto.Vmb.SharedContracts.Data.Config.UserAccountCredential;
using VirtualMachine = Lannoto.Vmb.SharedContracts.Data.Config.VirtualMachine;

namespace HostProviders.Tests
{
    /// <summary>
    /// Secondary retention sent to the storage accounts of the cloud locations in a virtual
    /// machine's secondary pools (263), over a configuration database and cloud storage faked
    /// at their interfaces.
    /// </summary>
    public class AzureClientTests
    {
        /// <summary>
        /// Shared by every Fake call in the class.
        /// </summary>
        private static readonly ProxyGenerator Proxies = new ProxyGenerator();

        [Fact]
        public void EachCloudLocationOfTheSecondaryPoolsGetsTheVirtualMachinesPolicyOnce()
        {
            var pool = new BackupLocationPool { ID = "pool" };
            // The credential's third argument is the string later expected as the account's
            // connection string.
            var cloud = new CloudBackupLocation { ID = "cloud", Credential = new UserAccountCredential("account", "storage", "AccountKey=abc") };
            var local = new LocalBackupLocation { ID = "local" };
            // Keyed by location ID. The repository fake looks up any call other than GetByPoolId
            // by its first argument, so an unknown ID throws KeyNotFoundException.
            var locations = new Dictionary<string, BackupLocation> { { "cloud", cloud }, { "local", local } };
            // The pool is listed twice; its locations are read once.
            var vm = new VirtualMachine { ID = "vm", HostId = "host", VirtualMachineSystemId = "vm-system-id", SecondaryRepositoryPools = new List<BackupLocationPool> { pool, pool } };
            // Source of the ClusterId expected in the policy's identifier.
            var host = new Host { ID = "host", ClusterId = "cluster" };

            var sent = new List<Tuple<string, CloudAccountDetails, List<CloudVirtualMachineRetentionPolicy>>>();
            var asked = new List<string>();
            // Property reads reach the proxy as getter methods, so the switch matches names such
            // as get_Hosts. Each repository fake is built anew on every read.
            var uow = Fake<IConfigUow>(call =>
            {
                switch (call.Method.Name)
                {
                    // Get returns the same machine for any ID.
                    case "get_VirtualMachines": return Fake<IVirtualMachines>(c => c.Method.Name == "Get" ? vm : null);
                    case "get_Hosts": return Fake<IHosts>(c => c.Method.Name == "Get" ? host : null);
                    case "get_BackupLocations":
                        // Only "pool" yields locations, both the cloud one and the local one. Any
                        // other pool ID gets an empty list.
                        return Fake<IBackupLocations>(c => c.Method.Name == "GetByPoolId"
                            ? (object)(Equals(c.Arguments[0], "pool") ? locations.Values.ToList() : new List<BackupLocation>())
                            : locations[(string)c.Arguments[0]]);
                    default: return null;
                }
            });
            var config = Fake<IConfig>(call => call.Method.Name == "GetConfigUow" ? uow : null);
            var factory = Fake<IProviderFactory>(call =>
            {
                if (call.Method.Name == "get_Config")
                    return config;
                if (call.Method.Name != "GetCloudStorageProvider")
                    return null;
                // Each request records its location ID and gets a fresh storage fake that tags its
                // UpdateRetentionPolicy calls with that ID.
                var location = (CloudBackupLocation)call.Arguments[0];
                asked.Add(location.ID);
                return Fake<ICloudStorageProvider>(c =>
                {
                    if (c.Method.Name == "UpdateRetentionPolicy")
                        sent.Add(Tuple.Create(location.ID, (CloudAccountDetails)c.Arguments[0], (List<CloudVirtualMachineRetentionPolicy>)c.Arguments[1]));
                    return null;
                });
            });

            new AzureClientProvider(factory, new BlankLogProvider()).SendRetentionPolciesToAzure(new List<RetentionPolicyUpdate>
            {
                new RetentionPolicyUpdate { VirtualMachineDbIds = new List<string> { "vm" }, SecondaryRetentionDays = 30 }
            });

            // There is exactly one request, and it is for the cloud location. The local location
            // in the same pool gets none, and the duplicated pool does not produce a second
            // request.
            Assert.Equal(new[] { "cloud" }, asked);
            var update = Assert.Single(sent);
            // The account details carry the credential's connection string unchanged.
            Assert.Equal("AccountKey=abc", update.Item2.ConnectionString);
            var policy = Assert.Single(update.Item3);
            Assert.Equal(30, policy.RetentionDays);
            Assert.Equal("cluster", policy.VirtualMachineIdentifier.ClusterId);
            Assert.Equal("vm-system-id", policy.VirtualMachineIdentifier.VirtualMachineSystemId);
        }

        private static T Fake<T>(Func<IInvocation, object> answer) where T : class
        {
            return (T)Proxies.CreateInterfaceProxyWithoutTarget(typeof(T), new Answer(answer));
        }

        private sealed class Answer : IInterceptor
        {
            private readonly Func<IInvocation, object> answer;

            public Answer(Func<IInvocation, object> answer)
            {
                this.answer = answer;
            }

            public void Intercept(IInvocation invocation)
            {
                var value = answer(invocation);
                var type = invocation.Method.ReturnType;
                // A null answer becomes the return type's default for value types, for example
                // false for bool or 0 for int. Void and reference types get null.
                invocation.ReturnValue = value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
            }
        }
    }
}
