/*
 * Keeps an ordered list of host interceptors and routes a host to the first one whose Supports
 * returns true, which then collects report files. Registration order sets priority. TryHandleHost
 * returns true only after Collect finishes. It returns false with null paths when the host is
 * null, when no interceptor matches, or when Collect throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Lannoto.Contracts.Interfaces.ErrorReport;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Contracts.Interfaces.PathBuilders;
using Lannoto.Vmb.SharedContracts.Data.Config;

namespace Lannoto.Providers.ErrorReport.HostHandling
{
    public class HostErrorReportInterceptorManager : IHostErrorReportInterceptorManager
    {
        private readonly List<IHostErrorReportInterceptor> _interceptors = new List<IHostErrorReportInterceptor>();

        public void Register(IHostErrorReportInterceptor interceptor)
        {
            if (interceptor == null)
            {
                throw new ArgumentNullException(nameof(interceptor));
            }

            _interceptors.Add(interceptor);
        }

        public bool TryHandleHost(
            HostBase host,
            IReportSettings reportSettings,
            IProfileFolderProvider profileFolderProvider,
            ILogProvider logProvider,
            CancellationToken cancellationToken,
            out string[] producedReportFilePaths)
        {
            producedReportFilePaths = null;

            if (host == null)
            {
                logProvider.Trace(nameof(HostErrorReportInterceptorManager), "Host is null");
                return false;
            }

            // First registered match wins; an exception from Supports is not caught here because
            // it runs outside the try.
            var interceptor = _interceptors.FirstOrDefault(i => i.Supports(host));

            if (interceptor == null)
            {
                return false;
            }

            try
            {
                interceptor.Collect(host, reportSettings, profileFolderProvider, logProvider, cancellationToken, out producedReportFilePaths);
                return true;
            }
            catch (Exception e)
            {
                if (logProvider != null)
                {
                    logProvider.Trace(nameof(HostErrorReportInterceptorManager), e);
                }
                // Collect may have assigned the out array before throwing, so it is reset to keep
                // failures reporting null.
                producedReportFilePaths = null;
                return false;
            }
        }
    }
}
