/*
 * Interceptors are registered here and then offered a host through TryHandleHost. The bool tells
 * whether one of them handled the host, and the out array lists the report files it produced.
 */
using System.Threading;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.ErrorReport.HostHandling
{
    /// <summary>
    /// Hands a host to the registered interceptor that supports it.
    /// </summary>
    public interface IHostErrorReportInterceptorManager
    {
        void Register(IHostErrorReportInterceptor interceptor);

        bool TryHandleHost(HostBase host, IReportSettings reportSettings, IProfileFolderProvider profileFolderProvider, ILogProvider logProvider, CancellationToken cancellationToken, out string[] producedReportFilePaths);
    }
}
