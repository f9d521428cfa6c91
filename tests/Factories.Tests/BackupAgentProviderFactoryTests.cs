/*
 * Builds a BackupAgentProviderFactory through reflection and checks GetVssLogPath. The profile
 * folder stub answers only LogFolderParent, which points at a per-instance temporary folder. A few
 * slots get real objects, and each remaining constructor parameter gets a stub whose calls return
 * null or the default. Dispose removes the folder, and xUnit makes a new instance for each test.
 */
using System;
using System.IO;
using System.Reflection;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Factories;
using Lannoto.Providers.PathBuilders;
using Lannoto.Providers.TracingLogProvider;
using Lannoto.Resources.Strings;
using Xunit;

namespace Factories.Tests
{
    /// <summary>
    /// The backup agent's factory as its installer (273) builds it, with the profile's log folder
    /// in a temporary folder.
    /// </summary>
    public class BackupAgentProviderFactoryTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "FactoriesTests-" + Guid.NewGuid().ToString("N"));

        public void Dispose()
        {
            if (Directory.Exists(folder))
            {
                Directory.Delete(folder, true);
            }
        }

        private BackupAgentProviderFactory NewFactory()
        {
            var profileFolder = Stub.Of<IProfileFolderProvider>((method, args) => method.Name == "get_LogFolderParent" ? folder : null);
            // Slots line up with the constructor's parameters by position. A null slot is filled
            // with a stub in the loop below, and a set slot is kept.
            var arguments = new object[]
            {
                "1.0", null, null, null, null, profileFolder, new PathTimestampProvider(), null, null, null, null, null, null, null, null, null, null,
                new BlankLogProvider(), new BlankLogProvider(), null, null, null, null, null, null, null, new BackupAgentTraceManager(profileFolder, "1")
            };
            // The first public constructor supplies the parameter types.
            ParameterInfo[] parameters = typeof(BackupAgentProviderFactory).GetConstructors()[0].GetParameters();
            // For a null slot, Stub.Of is closed over that parameter's type and invoked with a
            // function that answers null to every call.
            for (int i = 0; i < parameters.Length; i++)
            {
                // Every other dependency only has to be there.
                arguments[i] = arguments[i] ?? typeof(Stub).GetMethod(nameof(Stub.Of)).MakeGenericMethod(parameters[i].ParameterType)
                    .Invoke(null, new object[] { new Func<MethodInfo, object[], object>((method, args) => null) });
            }

            return (BackupAgentProviderFactory)Activator.CreateInstance(typeof(BackupAgentProviderFactory), arguments);
        }

        [Fact]
        public void VssLogPathIsANewLogFileInTheVssLogFolder()
        {
            BackupAgentProviderFactory factory = NewFactory();

            string first = factory.GetVssLogPath("backup");
            // An existing file at the first path makes the second call choose another name.
            File.WriteAllText(first, "");
            string second = factory.GetVssLogPath("backup");

            string vssFolder = Path.Combine(folder, FileAndFolderNames.VssDllLogFolder);
            // The call creates the VSS folder under the log folder parent, but it does not create
            // the file at the second path.
            Assert.True(Directory.Exists(vssFolder));
            Assert.Equal(vssFolder, Path.GetDirectoryName(first));
            Assert.EndsWith("_backup.log", first);
            Assert.NotEqual(first, second);
            Assert.False(File.Exists(second));
        }
    }
}
