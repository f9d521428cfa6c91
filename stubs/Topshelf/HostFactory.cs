// Stands in for Topshelf: builds the host from the program's configuration and its command line,
// and runs the service in the console.
using System;
using System.Linq;
using System.Threading;
using Topshelf.HostConfigurators;
using Topshelf.Runtime;
using Topshelf.ServiceConfigurators;

namespace Topshelf
{
    public enum TopshelfExitCode
    {
        Ok = 0,
        ServiceControlRequestFailed = 1,
        AbnormalExit = 2,
    }

    public interface Host
    {
        TopshelfExitCode Run();
    }

    public static class HostFactory
    {
        public static Host New(Action<HostConfigurator> configure)
        {
            var configurator = new HostConfigurator(Environment.GetCommandLineArgs().Skip(1).ToArray());
            configure(configurator);
            configurator.ApplyCommandLine();
            if (configurator.HostBuilder == null)
            {
                throw new InvalidOperationException("No service was configured for the host.");
            }
            // This stub always builds a console run host. Topshelf picks its host from the command
            // line and from how the process was started, so it can also install, uninstall or
            // start a service, or run it under the Windows service manager; this stub does none of
            // that.
            return configurator.HostBuilder(configurator);
        }
    }

    public static class ServiceExtensions
    {
        public static HostConfigurator Service<T>(this HostConfigurator configurator, Action<ServiceConfigurator<T>> configure) where T : class
        {
            var service = new ServiceConfigurator<T>();
            configure(service);
            configurator.HostBuilder = settings => new ConsoleRunHost(settings, new ServiceHandle<T>(service, settings));
            return configurator;
        }
    }

    internal interface ServiceHandle
    {
        bool Start(HostControl hostControl);

        bool Stop(HostControl hostControl);
    }

    internal class ServiceHandle<T> : ServiceHandle where T : class
    {
        private readonly ServiceConfigurator<T> configurator;
        private readonly HostSettings settings;
        private T service;

        public ServiceHandle(ServiceConfigurator<T> configurator, HostSettings settings)
        {
            this.configurator = configurator;
            this.settings = settings;
        }

        public bool Start(HostControl hostControl)
        {
            service = configurator.Factory(settings);
            return configurator.StartAction(service, hostControl);
        }

        public bool Stop(HostControl hostControl)
        {
            return configurator.StopAction(service, hostControl);
        }
    }

    /// <summary>
    /// Starts the service, then waits for Ctrl+C or the end of standard input and stops it.
    /// </summary>
    internal class ConsoleRunHost : Host, HostControl
    {
        private readonly HostSettings settings;
        private readonly ServiceHandle service;
        private readonly ManualResetEvent stopRequested = new ManualResetEvent(false);

        public ConsoleRunHost(HostSettings settings, ServiceHandle service)
        {
            this.settings = settings;
            this.service = service;
        }

        public TopshelfExitCode Run()
        {
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                stopRequested.Set();
            };
            Console.WriteLine("The {0} service is now running, press Control+C to exit.", settings.Name);
            if (!service.Start(this))
            {
                Console.WriteLine("The {0} service failed to start.", settings.Name);
                return TopshelfExitCode.ServiceControlRequestFailed;
            }
            var inputReader = new Thread(() =>
            {
                while (Console.In.ReadLine() != null)
                {
                }
                stopRequested.Set();
            }) { IsBackground = true };
            inputReader.Start();
            stopRequested.WaitOne();
            Console.WriteLine("Stopping the {0} service", settings.Name);
            return service.Stop(this) ? TopshelfExitCode.Ok : TopshelfExitCode.AbnormalExit;
        }
    }
}
