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
        ErrorAnotherConsoleIsRegistered
    }
}
