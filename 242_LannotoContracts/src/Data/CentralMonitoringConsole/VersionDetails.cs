namespace Lannoto.Contracts.Data.CentralMonitoringConsole
{
    /// <summary>
    ///     Version information for logging in and logging out of CMC
    /// </summary>
    public class VersionDetails
    {
        /// <summary>
        ///     Version number
        /// </summary>
        public string Version { get; set; }
    }
}
