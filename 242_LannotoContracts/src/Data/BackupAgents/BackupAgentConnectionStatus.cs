namespace Lannoto.Contracts.Data.BackupAgents
{
    /// <summary>
    /// There is no data contract, and the values are numbered by position. Unknown = 0 is also the
    /// default for an unset field, so keep it first.
    /// </summary>
    public enum BackupAgentConnectionStatus
    {
        Unknown,
        
        // Agent is managed and everything is fine
        Success,

        // No Port Data On Resolver / Timeout
        FailedInbound,

        // Unknown failure
        Failed,

        // Operator certificate not trusted, and the cert key doesnt match
        FailedAuthentication,

        // Operator certificate not trusted, but the cert key is right. Basically we know this agent
        AlreadyManaged,

        // The agent does not answer
        BackupAgentOffline,

        // A port on this side is closed to the agent
        LocalPortDenied,
        // The backup agent (259): it holds no connection to an agent yet (it was never paired).
        NotConnected,
        // The config sync's (168) name for a managed agent that answers.
        Connected = Success,
        // The backup agent's (259) names for the outcome of its connection tests.
        Passed = Success,
        TestFailed = Failed,
        // Appended for the engine (221), which names them.
        Pending = 9,
        HostOffline = 10,
        NotCovered = 11,
        // The engine's name for an agent record never reached yet: its status is still the default.
        NotaccessedYet = Unknown
    }
}
