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
        , Cmc
    }
}
