namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup;

/// <summary>
/// This starts and stops the dedup service and manages per-job authentication tokens.
/// </summary>
public interface IDedupServiceAdmin
{
    void Start();
    void Stop();

    void AddAuthToken(string jobId, string authToken);
    void RemoveAuthToken(string jobId, string authToken);
}

/// <summary>
/// Unlike IDedupServiceAdmin, this applies token changes to every server that shares the profile
/// folder.
/// </summary>
public interface IDedupServiceAdminTokens
{
    /// <summary>
    /// Add a token for all dedup servers that share access to the same profile folder
    /// </summary>
    /// <param name="jobId"></param>
    /// <param name="authToken"></param>
    void AddAuthToken(string jobId, string authToken, Logging.ILogProvider logProvider);
    /// <summary>
    /// Remove the token from all dedup servers that share access to the same profile folder
    /// </summary>
    /// <param name="jobId"></param>
    /// <param name="authToken"></param>
    void RemoveAuthToken(string jobId, string authToken, Logging.ILogProvider logProvider);
}
