using System.Threading;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.ErrorReport.HostHandling
{
    /// <summary>
    /// Collects the report files of a host that has no backup agent to build its own segment.
    /// </summary>
    public interface IHostErrorReportInterceptor
    {
        bool Supports(HostBase host);

        void Collect(HostBase host, IReportSettings reportSettings, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider, CancellationToken cancellationToken, out string[] producedReportFilePaths);
    }
}
