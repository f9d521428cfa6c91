using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using Lannoto.Common.Utils.Serialization;
using Lannoto.Obs.SharedContracts.Service.Data.Responses;
using Lannoto.Providers.Deduplication.Operations;
using Lannoto.Providers.Deduplication.Utils;
using Lannoto.Providers.OptionSupport;
using Lannoto.Vmb.SharedContracts.Data.BackupData;
using Xunit;
using CommonCompression = Lannoto.Common.Compression.CompressionAlgorithm;
using CommonKey = Lannoto.Common.Encryption.EncryptionKey;
using DedupKey = Lannoto.Contracts.Data.DataTransfer.Dedup.Operations.EncryptionKey;

namespace OffsiteServer.Tests
{
    /// <summary>
    /// What an offsite copy of a VM and its restore rest on: the copy's config files reach the
    /// target, and the server's answers and those files are read by the restoring agent's client
    /// (225, 192).
    /// </summary>
    public class OffsiteRestoreTests
    {
        private static readonly DateTime Version = new DateTime(2026, 12, 14, 3, 24, 4, DateTimeKind.Utc);

        [Fact]
        public void RestoreDataTheServerSendsIsReadByTheAgentsClient()
        {
            var sent = new RestoreData
            {
                BackupHistory = new BackupHistory(Version.AddSeconds(9), Version) { ActiveDuration = TimeSpan.FromSeconds(42), EndTime = Version.AddMinutes(1) },
                RestoreFileList = new List<BackupFile> { new BackupFile { Key = "scsi0", BackupFileName = "scsi0", VersionTimestamp = Version, PreviousTimestamp = Version.AddDays(-1) } }
            };

            // As 264's restore controller answers the instruction and 225's connection reads it.
            var read = JsonSerializerHelper.DeserializeFromString<RestoreData>(new Lannoto.Base.Utilities.DataSerializers.JsonSerializer().Serialize(sent));

            Assert.Equal(Version, read.BackupHistory.VersionTimestamp);
            Assert.Equal(TimeSpan.FromSeconds(42), read.BackupHistory.ActiveDuration);
            Assert.Equal(Version.AddDays(-1), Assert.Single(read.RestoreFileList).PreviousTimestamp);
        }

        [Fact]
        public void AConfigFileTheCopySendsIsReadByTheOffsiteRestore()
        {
            var config = Encoding.ASCII.GetBytes("boot: order=scsi0;net0\ncores: 2\nname: web01\nscsi0: local:100/vm-100-disk-0.raw,size=1M\n");
            var pepper = Lannoto.Contracts.Data.DataTransfer.Constants.DedupPwdPepper;
            var folder = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                // 243's secondary copy: compression disabled, only the target key's encryption.
                var source = Path.Combine(folder, "PMX");
                File.WriteAllBytes(source, config);
                var sentPath = Path.Combine(folder, "PMX.compressed");
                ChannelExpress.Compress(source, sentPath, 1, CommonCompression.Disabled.ToDedup(),
                    DedupKey.Create(Lannoto.Contracts.Data.DataTransfer.Dedup.EncryptionAlgorithm.Aes256, "Offsite-Key-1", pepper, 100000));

                // 192's secondary restore downloads it as the server stores it and untreats it.
                var restored = new MemoryStream();
                Lannoto.Common.DataTransfer.Tubes.ChannelExpress.Decompress(new MemoryStream(File.ReadAllBytes(sentPath)), restored, 1, null,
                    CommonCompression.QuickLZLevel1, CommonKey.Create(Lannoto.Common.Encryption.EncryptionAlgorithm.Aes256, "Offsite-Key-1", pepper, 100000),
                    null, true, true);

                Assert.Equal(config, restored.ToArray());
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ThePlaintextHashACopyWritesInItsFooterIsReadBack()
        {
            // The repository (243's RepositoryProvider) compares a file's ".old" copy with its lock
            // checksum through the hash in the copy's footer.
            var folder = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                var source = Path.Combine(folder, "PMX");
                File.WriteAllBytes(source, Encoding.ASCII.GetBytes("cores: 2\nname: web01\n"));
                var sentPath = Path.Combine(folder, "PMX.compressed");

                var hash = ChannelExpress.Compress(source, sentPath, 1, CommonCompression.Disabled.ToDedup());

                Assert.Equal(hash, ChannelExpress.ReadPlaintextHash(sentPath));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AConfigFileOfAnEncryptedSourceIsHandedToTheTargetWithTheMd5OfItsBytes()
        {
            // A seed import copies a source whose data is already encrypted: 243's secondary copy
            // downloads each config file as it is stored and hands it on; the target providers take
            // only an MD5 checksum.
            var stored = Encoding.ASCII.GetBytes("stored config file bytes");
            var folder = Path.Combine(Path.GetTempPath(), "cfg-" + Guid.NewGuid().ToString("N"));
            var proxies = new Castle.DynamicProxy.ProxyGenerator();
            var session = (Lannoto.Store.Contracts.IStoreRestoreSession)proxies.CreateInterfaceProxyWithoutTarget(typeof(Lannoto.Store.Contracts.IStoreRestoreSession), new Answer(call =>
            {
                if (call.Method.Name == "GetAllCfgIdsForEntityVersion") return new[] { "PMX" };
                if (call.Method.Name == "TransferVmConfigFile") ((Stream)call.Arguments[0]).Write(stored, 0, stored.Length);
                return null;
            }));
            var copyConfigFiles = typeof(SecondaryBackup).GetMethod("CopyVmConfigFiles", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var handedOn = new List<byte[]>();
            var target = proxies.CreateInterfaceProxyWithoutTarget(copyConfigFiles.GetParameters()[1].ParameterType, new Answer(call =>
            {
                if (call.Method.Name == "TransferVmConfig") handedOn.Add(((Lannoto.Store.Operation.Essential.Contracts.VmConfigDetails)call.Arguments[0]).PlaintextChecksum);
                return null;
            }));
            try
            {
                var copy = new SecondaryBackup(session, new Lannoto.Store.Contracts.RealmSelector(), (Lannoto.Store.Contracts.OptionSupport.IConcurrencyConfig)proxies.CreateInterfaceProxyWithoutTarget(typeof(Lannoto.Store.Contracts.OptionSupport.IConcurrencyConfig), new Answer(call => null)),
                    (Lannoto.Contracts.Interfaces.OptionSupport.ITubeControllerOptions)proxies.CreateInterfaceProxyWithoutTarget(typeof(Lannoto.Contracts.Interfaces.OptionSupport.ITubeControllerOptions), new Answer(call => null)), null, folder, new Lannoto.Common.DataTransfer.Tubes.Telemetry());
                var descriptor = System.Runtime.Serialization.FormatterServices.GetUninitializedObject(copyConfigFiles.GetParameters()[0].ParameterType);

                copyConfigFiles.Invoke(copy, new[] { descriptor, target });

                Assert.Equal(System.Security.Cryptography.MD5.Create().ComputeHash(stored), Assert.Single(handedOn));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private sealed class Answer : Castle.DynamicProxy.IInterceptor
        {
            private readonly Func<Castle.DynamicProxy.IInvocation, object> answer;

            public Answer(Func<Castle.DynamicProxy.IInvocation, object> answer)
            {
                this.answer = answer;
            }

            public void Intercept(Castle.DynamicProxy.IInvocation invocation)
            {
                var value = answer(invocation);
                var type = invocation.Method.ReturnType;
                invocation.ReturnValue = value ?? (type.IsValueType && type != typeof(void) ? Activator.CreateInstance(type) : null);
            }
        }

        [Fact]
        public void AServerErrorOnARestoreIsKeptWhenALaterProgressEventCarriesNone()
        {
            // 243's secondary restore hears the server's progress: an error, then a plain progress.
            var restore = new SecondaryRestore(null);
            var onProgress = typeof(SecondaryRestore).GetMethod("RestoreOnProgress", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var error = new InvalidOperationException("server failed");
            onProgress.Invoke(restore, new object[] { null, new Lannoto.Store.Buses.SecondaryProgressEventArgs(Lannoto.Store.Buses.SecondaryProgressEventArgs.OperationType.Error, error) });
            onProgress.Invoke(restore, new object[] { null, new Lannoto.Store.Buses.SecondaryProgressEventArgs(Lannoto.Store.Buses.SecondaryProgressEventArgs.OperationType.Restore, 5, 10) });

            Assert.Same(error, typeof(SecondaryRestore).GetField("serverException", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).GetValue(restore));
        }

        [Fact]
        public void AnEndSessionTimeoutSetForReplicationIsKeptWhenTheOptionsAreSavedAndRead()
        {
            var serializer = new DataContractSerializer(typeof(ReplicationControllerOptions));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, new ReplicationControllerOptions { EndSessionTimeout = TimeSpan.FromMinutes(90) });
            stream.Position = 0;

            Assert.Equal(TimeSpan.FromMinutes(90), ((ReplicationControllerOptions)serializer.ReadObject(stream)).EndSessionTimeout);
        }
    }
}
