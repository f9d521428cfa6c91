// Stands in for Topshelf: how a service of type T is built, started and stopped.
using System;
using Topshelf.Runtime;

namespace Topshelf.ServiceConfigurators
{
    public class ServiceConfigurator<T> where T : class
    {
        internal ServiceFactory<T> Factory { get; private set; }

        internal Func<T, HostControl, bool> StartAction { get; private set; }

        internal Func<T, HostControl, bool> StopAction { get; private set; }

        public void ConstructUsing(ServiceFactory<T> serviceFactory)
        {
            Factory = serviceFactory;
        }

        public void WhenStarted(Func<T, HostControl, bool> start)
        {
            StartAction = start;
        }

        public void WhenStopped(Func<T, HostControl, bool> stop)
        {
            StopAction = stop;
        }
    }
}
