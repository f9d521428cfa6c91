/*
 * Logs a warning with the endpoint name and the reply message whenever a WCF reply is a fault, and
 * passes requests through untouched. The trace source is taken from TraceContext.Current when the
 * inspector is built, so later faults go to that source rather than to whichever context is active
 * when the reply arrives.
 */
using Lannoto.Common.Tracing;
using Lannoto.Common.Tracing.Contexts;
using Lannoto.Common.Tracing.Sources;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lannoto.Store.Services.Client
{
	public sealed class WcfTracingErrorMessageInspector : IClientMessageInspector
	{
		private readonly ServiceEndpoint _endpoint;

		private ITraceSource _tracer;

		public WcfTracingErrorMessageInspector(ServiceEndpoint endpoint)
		{
			_tracer = TraceContext.Current.Source;
			_endpoint = endpoint;

			_tracer.Verbose("Inspecting " + _endpoint.Name, this);
		}

		public void AfterReceiveReply(ref Message reply, object correlationState)
		{
			if (reply.IsFault)
			{
				_tracer.Warn("Fault in reply", new Dictionary<string, object>
				{
					{ "Endpoint", _endpoint.Name },
					{ "Reply", reply }
				}, this, nameof(AfterReceiveReply));
			}
		}

		public object BeforeSendRequest(ref Message request, IClientChannel channel)
		{
			return null;
		}
	}
}
