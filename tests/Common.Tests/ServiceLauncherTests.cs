/*
 * Checks the service launcher end to end. The test writes a Settings.xml that names one enabled
 * plugin, from this test assembly, and one disabled plugin. It reads the file back through
 * SvcSettings, then runs LannotoSvc.Start with console input replaced. LauncherTestPlugin's static
 * fields show which plugin calls the launcher made.
 */
using System;
using System.IO;
using Lannoto.Common.ServiceLauncher;
using Lannoto.Common.ServiceLauncher.Contracts;
using Xunit;

namespace Common.Tests
{
    /// <summary>
    /// The launcher creates its own plugin instance, so the counts and the config folder it
    /// receives are kept in static fields the test can read afterwards.
    /// </summary>
    public class LauncherTestPlugin : MarshalByRefObject, IServicePlugin
    {
        public static int Started;
        public static int Stopped;
        public static string ConfigFolder;

        public string GetPluginName() => "Launcher test plugin";

        public bool Init(IServiceHost host)
        {
            ConfigFolder = host.GetConfigFolder();
            return true;
        }

        public bool Start()
        {
            Started++;
            return true;
        }

        public void Stop() => Stopped++;

        public void Dispose()
        {
        }
    }

    public class ServiceLauncherTests
    {
        [Fact]
        public void LauncherReadsSettingsAndStartsAndStopsTheEnabledPlugins()
        {
            string folder = AppDomain.CurrentDomain.BaseDirectory;
            string settingsPath = Path.Combine(folder, "Settings.xml");
            // The disabled entry points at a dll that doesn't exist. The asserts below show that
            // only the enabled entry is started, and no error is expected from the disabled one.
            File.WriteAllText(settingsPath,
                "<?xml version=\"1.0\"?><SvcSettings><ServiceName>Test Host</ServiceName><Plugins>" +
                "<Plugin Enabled=\"true\" Isolated=\"false\"><Path>" + typeof(LauncherTestPlugin).Assembly.Location + "</Path><Class>" + typeof(LauncherTestPlugin).FullName + "</Class></Plugin>" +
                "<Plugin Enabled=\"false\"><Path>missing.dll</Path><Class>Missing</Class></Plugin></Plugins></SvcSettings>");

            var settings = SvcSettings.Read(settingsPath);
            Assert.Equal("Test Host", settings.ServiceName);
            Assert.Equal(2, settings.Plugins.Count);
            Assert.False(settings.Plugins[1].Enabled);

            var input = Console.In;
            try
            {
                // Console input becomes a single newline, so any line Start reads from the console
                // is answered at once. The original reader is restored in finally.
                Console.SetIn(new StringReader(Environment.NewLine));
                LannotoSvc.Start(new string[0], new Lannoto.Common.Tracing.Sources.TraceSource("LauncherTest", false));
            }
            finally
            {
                Console.SetIn(input);
                File.Delete(settingsPath);
            }

            // Each counter is 1, so the enabled plugin was started once and stopped once by the
            // single Start call.
            Assert.Equal(1, LauncherTestPlugin.Started);
            Assert.Equal(1, LauncherTestPlugin.Stopped);
            // Trailing separators are trimmed on both sides, because the base directory may or may
            // not end with one.
            Assert.Equal(folder.TrimEnd(Path.DirectorySeparatorChar), LauncherTestPlugin.ConfigFolder.TrimEnd(Path.DirectorySeparatorChar));
            // Settings.xml was deleted in finally, so reading it again now throws
            // FileNotFoundException.
            Assert.Throws<FileNotFoundException>(() => SvcSettings.Read(settingsPath));
        }
    }
}
