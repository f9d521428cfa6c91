/*
 * Contract for starting and stopping, generating and sending reports, and handling deactivations.
 */
namespace Lannoto.Contracts.Interfaces.Scheduling
{
	public interface ISplaManager
	{
		void Start();
		void Stop();

		void GenerateLatestReports();

		void SendPendingReports();

		void HandleDeactivations();
	}
}
