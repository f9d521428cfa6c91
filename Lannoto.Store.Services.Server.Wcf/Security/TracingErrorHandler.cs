using System;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using Lannoto.Common.Tracing;

namespace Lannoto.Store.Services.Server.Wcf.Security
{
    /// <summary>
    /// Traces every exception that a service's operations let escape, with the service's name; the
    /// fault sent back to the caller stays the one WCF builds.
    /// </summary>
    public class TracingErrorHandler : IErrorHandler
    {
        private readonly ServiceDescription description;

        public TracingErrorHandler(ServiceDescription description)
        {
            this.description = description;
        }

        public bool HandleError(Exception error)
        {
            Tracer.Error("Unhandled exception in service '" + description?.Name + "'", error, this);
            return false;
        }

        public void ProvideFault(Exception error, MessageVersion version, ref Message fault)
        {
        }
    }
}
