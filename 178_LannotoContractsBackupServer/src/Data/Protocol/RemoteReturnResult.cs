namespace Lannoto.Contracts.BackupServer.Data.Protocol
{
    /// <summary>
    /// Outcome of a remote call, used by callers to tell network, version and token failures apart.
    /// </summary>
    public enum RemoteReturnResult
    {
        Success,
        Error,
        ErrorNetwork,
        ErrorNotInitialized,
        ErrorIncompatibleVersion,
        ErrorInvalidAuthToken,
        ErrorAnotherConsoleIsRegistered,
        // Names the WAN proxies (222) compare and return: the same outcomes as Success and Error.
        Successful = Success,
        NoError = Success,
        Failed = Error,
        Error_General = Error
    }
}
