using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Castle.DynamicProxy;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.Lifestyle;
using Castle.Windsor;
using Lannoto.Common.Compression;
using Lannoto.Common.Encryption;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.OptionSupport;
using Lannoto.Store.Databases;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Contracts.BackupLocationManagement;
using Lannoto.Store.Foundation.Providers.Common;
using Lannoto.Store.Foundation.Providers.Common.IOC;
using Lannoto.Store.Kernel.IOC;
using Xunit;

namespace Store.Tests
{
    public class FoundationSetupTests
    {
        [Fact]
        public void ASelectorWithBothAKeyCheckValueAndAKeyGroupIdIsRefused()
        {
            string partition = new Partition { KeyGroupId = "group-1" }.Encode();

            Assert.Throws<InvalidOperationException>(() => new RealmSelector(EncryptionAlgorithm.Aes256,
                CompressionAlgorithm.None, EntityIdentifier.EntityTypes.VirtualMachine, Guid.NewGuid(), 42, partition, 4096, 65536));
        }

        [Fact]
        public void TheDefaultConcurrencyConfigAppliesToBackupAndRestoreOnly()
        {
            Assert.True(ConcurrencyConfig.Default.Matches(SessionType.Restore, StorageMedium.Folder, S3BackupLocationType.NotDefined));
            Assert.False(ConcurrencyConfig.Default.Matches(SessionType.Maintenance, StorageMedium.Folder, S3BackupLocationType.NotDefined));
        }

        [Fact]
        public void InstallationDetailsAreConsolidatedBeforeTheyAreReadAndChecked()
        {
            var details = new InstallationDetails { Id = Guid.NewGuid(), TargetLocation = Partition.TargetLocations.Primary };
            var location = new RecordingCalls(call =>
            {
                switch (call.Method.Name)
                {
                    case "get_RootDir": call.ReturnValue = "root"; break;
                    case nameof(IBackupLocationManager.TryConsolidateFile): call.ReturnValue = true; break;
                    case nameof(IBackupLocationManager.DownloadFile):
                        var stream = new MemoryStream();
                        JsonSerializerHelper.SerializeToStream(details, stream);
                        stream.Position = 0;
                        call.ReturnValue = stream;
                        break;
                }
            });

            using (var container = new WindsorContainer())
            {
                container.Install(new BasketInstaller(), new ProvidersInstaller());
                container.Register(Component.For<IBackupLocationManager>()
                    .Instance(new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IBackupLocationManager>(location)));
                using (container.BeginScope())
                {
                    container.Resolve<IInstallationManager>().VerifyInstallationDetails(details);
                }
            }

            Assert.Equal(new[] { nameof(IBackupLocationManager.TryConsolidateFile), nameof(IBackupLocationManager.DownloadFile) },
                location.Calls.FindAll(name => name != "get_RootDir"));
        }

        [Fact]
        public void OnlyAPinnedBackupVersionAsksForTheRebuiltLifespanToBeUploaded()
        {
            bool? UpdateLifespanAskedFor(CdpBackupType backupType)
            {
                bool? updateLifespan = null;
                var folder = new RecordingCalls(call =>
                {
                    updateLifespan = (bool)call.Arguments[4];
                    throw new OperationCanceledException();
                });
                var manager = new LifespanManager<LifespanAzureDatabase>(
                    new ProxyGenerator().CreateInterfaceProxyWithoutTarget<ILocalFolderManager>(folder), null, null);
                Assert.Throws<OperationCanceledException>(() => manager.SetupLifespan(DateTime.UtcNow, backupType, CancellationToken.None));
                return updateLifespan;
            }

            Assert.True(UpdateLifespanAskedFor(CdpBackupType.PinnedBackupVersion));
            Assert.False(UpdateLifespanAskedFor(CdpBackupType.OneTime));
        }

        private sealed class RecordingCalls : IInterceptor
        {
            private readonly Action<IInvocation> _answer;

            public RecordingCalls(Action<IInvocation> answer) => _answer = answer;

            public List<string> Calls { get; } = new List<string>();

            public void Intercept(IInvocation invocation)
            {
                Calls.Add(invocation.Method.Name);
                _answer(invocation);
            }
        }
    }
}
