namespace Lannoto.Constants.Error
{
    /// <summary>
    /// Error codes the engine raises; each code is the key its text is looked up by.
    /// </summary>
    public static class Error
    {
        public const string AgentInstallGuestAgentCannotConnectToHost = "AgentInstallGuestAgentCannotConnectToHost";
        public const string AgentServiceInternalError = "AgentServiceInternalError";
        public const string AgentServiceInvalidHostVmPair = "AgentServiceInvalidHostVmPair";
        public const string AgentStartUpgradeProcessor = "AgentStartUpgradeProcessor";
        public const string AlarmDirectoryNotFound = "AlarmDirectoryNotFound";
    }
}
