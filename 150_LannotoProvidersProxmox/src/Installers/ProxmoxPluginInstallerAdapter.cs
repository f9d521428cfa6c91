/*
 * Starts a Proxmox plugin install or uninstall as a new task and reports the outcome through
 * callbacks rather than a returned task, so callers have nothing to await. Each method reads the
 * caller's trace source before starting the task and reopens it as a declassified trace scope
 * inside, so tracing from the background work stays under the caller's source. The work runs with
 * CancellationToken.None and cannot be cancelled from here.
 */
using System;
using System.Threading;
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Vmb.SharedContracts.Data.Config;
using Lannoto.Providers.TracingLogProvider;

namespace Lannoto.Providers.Proxmox.Installers
{
    public static class ProxmoxPluginInstallerAdapter
    {
        public static void InstallPluginAsync(
        HostBase host, Guid sblInstallationStoreId,
        Action onSuccess,
        Action<Exception> onFailure)
        {
            // Read on the calling thread, before StartNew, so the lambda uses the caller's source
            // and not whatever context is current where the task runs.
            var capturedTracer = TraceContext.Current.Source;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                using (TraceManager.StartDeclassifiedTraceScope(capturedTracer))
                {
                    try
                    {
                        ProxmoxPluginManager.PluginInstaller.InstallPlugin(
                            host, sblInstallationStoreId, CancellationToken.None);
                        // Inside the try, so an exception thrown by onSuccess is also caught,
                        // traced and handed to onFailure.
                        onSuccess();
                    }
                    catch (Exception exc)
                    {
                        Tracer.Debug("Failed to install plugin", exc,
                            typeof(ProxmoxPluginInstallerAdapter), nameof(InstallPluginAsync));
                        onFailure(exc);
                    }
                }
            });
        }

        public static void UninstallPluginAsync(
            HostBase host, Guid sblInstallationStoreId,
            Action onSuccess,
            Action<Exception> onFailure)
        {
            var capturedTracer = TraceContext.Current.Source;
            System.Threading.Tasks.Task.Factory.StartNew(() =>
            {
                using (TraceManager.StartDeclassifiedTraceScope(capturedTracer))
                {
                    try
                    {
                        ProxmoxPluginManager.PluginInstaller.UninstallPlugin(
                            host, sblInstallationStoreId, CancellationToken.None);
                        onSuccess();
                    }
                    catch (Exception exc)
                    {
                        Tracer.Debug("Failed to uninstall plugin", exc,
                            typeof(ProxmoxPluginInstallerAdapter), nameof(UninstallPluginAsync));
                        onFailure(exc);
                    }
                }
            });
        }
    }
}
