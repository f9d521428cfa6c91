/*
 * Checks a job's id against its auth token during connection setup.
 */
namespace Lannoto.Services.Dedup
{
    public interface IJobAuthenticator
    {
        bool AuthenticateJob(string jobId, string authToken);
    }
}
