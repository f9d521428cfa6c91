namespace Lannoto.EndPointBackup.Providers.Agent.ErrorReporter.Data
{
    /// <summary>
    /// The "Enabled" value of a protocol for its Client or Server side.
    /// </summary>
    public class TlsVersion
    {
        public string User { get; set; }
        public long Version { get; set; }
    }
}
