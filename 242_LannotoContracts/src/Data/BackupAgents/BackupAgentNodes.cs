namespace Lannoto.Contracts.Data.BackupAgents
{
    /// <summary>
    /// Invalid = 0 catches unset values. N1 and N2 double as indexes into
    /// BackupAgentStartupConfiguration.AllConfigs.
    /// </summary>
    public enum BackupAgentNodes
    {
        Invalid,
        N1,
        N2,
        Obs,
        Agent,
        // Appended for the engine (221), which names them.
        HyperVHost = 5
    }
}
