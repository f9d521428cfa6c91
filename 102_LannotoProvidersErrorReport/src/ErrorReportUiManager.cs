using System.Reflection;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;

namespace Lannoto.Providers.ErrorReport
{
    /// <summary>
    /// The web interface's side of an error report: whether the user has aborted it, and the
    /// folder of the agent report that the last transfer brought in.
    /// </summary>
    public class ErrorReportUiManager : IErrorReportUiManager
    {
        private readonly ILogProvider logProvider;
        private readonly IProfileFolderProvider profileFolderProvider;
        private volatile bool isAborted;
        private string agentReportDirectory;

        public ErrorReportUiManager(ILogProvider logProvider, IProfileFolderProvider profileFolderProvider)
        {
            this.logProvider = logProvider;
            this.profileFolderProvider = profileFolderProvider;
        }

        public bool IsAborted()
        {
            return isAborted;
        }

        public void SetAborted(bool isAborted)
        {
            this.isAborted = isAborted;
        }

        public void UpdateAgentReport(string directory)
        {
            agentReportDirectory = directory;
            logProvider?.Trace(MethodBase.GetCurrentMethod().Name, "Agent report now at " + directory);
        }
    }
}
