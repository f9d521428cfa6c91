namespace Lannoto.Contracts.OffsiteServer
{
    /// <summary>
    /// Picks the trace output for each part of the server.
    /// </summary>
    public enum AosTraceVariety
    {
        Main
        , UIServiceLocal
        , UIServiceRemote
        , Replication
        , Cmc,
        // Names the offsite server library (264) and the UI program (204) give the remote and local UI service logs.
        UIServiceLog = UIServiceRemote,
        Ui = UIServiceLocal,
        // The service program's (159) name for the main log.
        AosRunning = Main,
    }
}
