using System.Configuration;
using System.Diagnostics;
using System.IO;

namespace Lannoto.EndPointBackup.Manager.Launcher
{
  class Program
  {
    static void Main(string[] args)
    {
      string HostPort = "35482";
      try
      {
        // The path names the service's executable, so its .config file is read rather than this
        // launcher's own.
        Configuration cfg = ConfigurationManager.OpenExeConfiguration(Path.Combine(Directory.GetCurrentDirectory(), "Lannoto.EndpointBackup.Manager.Service.exe"));
        HostPort = cfg.AppSettings.Settings["host_port"].Value;
      }
      catch
      {
        // something went wrong defaulting to HostPort=35482
      }

      Process.Start($"https://localhost:{HostPort}");
    }
  }
}
