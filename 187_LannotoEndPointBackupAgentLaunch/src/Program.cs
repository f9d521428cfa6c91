/*
 * Opens a browser at the agent's local HTTPS address, using the port from the service's config
 * file and falling back to the built-in default when that read fails.
 */
using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace Lannoto.EndPointBackup.Agent.Launcher
{
    class Program
    {
        static void Main(string[] args)
        {
            // try to read the port from the service's exe config file
            var port = "35481";
            try
            {
                // The path is resolved against the current working directory, so launching from
                // elsewhere finds no config and keeps the default port.
                Configuration exeConfig = ConfigurationManager.OpenExeConfiguration(
        Path.Combine(Directory.GetCurrentDirectory(), "Lannoto.EndpointBackup.Agent.Service.exe"));
                KeyValueConfigurationCollection settings = exeConfig.AppSettings.Settings;
                // A missing "host_port" key yields null here; the resulting exception is swallowed
                // below.
                port = settings["host_port"].Value;
            }
            catch
            {
                // best effort;
            }

            Process.Start($"https://localhost:{port}");
        }
    }
}
