namespace Lannoto.EndPointBackup.Contracts.Data
{
    /// <summary>
    /// The codes the manager's Discover call answers with.
    /// </summary>
    public static class DiscoveryResult
    {
        public const int Success = 0;
        public const int InvalidAccessKey = 1;
        public const int AccessKeyExpired = 2;
        public const int FailedHandshake = 3;
    }
}
