using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Contracts.Interfaces.DataTransfer.Dedup
{
	/// <summary>
	/// Adds and removes store auth tokens for a job id, logging through the ILogProvider passed in.
	/// </summary>
	public interface IStoreAuthTokenProvider
	{
		void AddAuthToken(string jobId, string authToken, ILogProvider logProvider);

		void RemoveAuthToken(string jobId, string authToken, ILogProvider logProvider);
	}
}
