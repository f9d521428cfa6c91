namespace Lannoto.EndpointBackup.Agent.Service
{
    /// <summary>
    /// The endpoint backup agent service: hosts the plugins that Settings.xml lists (console mode with no argument, the
    /// Windows service with -service).
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Lannoto.Common.ServiceLauncher.LannotoSvc.Start(args);
        }
    }
}
