namespace Lannoto.EndpointBackup.Manager.Service
{
    /// <summary>
    /// The endpoint backup manager service: hosts the plugins that Settings.xml lists (console mode with no argument, the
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
