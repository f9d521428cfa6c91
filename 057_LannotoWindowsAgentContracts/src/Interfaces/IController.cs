/*
 * Runnable job that returns a result entry, can be aborted and reports progress.
 */
namespace Lannoto.WindowsAgent.Contracts.Interfaces
{
	using Lannoto.WindowsAgent.Contracts.Data;
	using Providers.Common.Contracts.Data;

	public interface IController
	{
		ResultEntry Run();

		void Abort();

		event ProgressEventHandler ProgressReport;
	}
}
