using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;

namespace Lannoto.Store.Services.Client
{
	/// <summary>
	/// Stateless, so one shared instance serves every endpoint; each client runtime gets its own
	/// inspector.
	/// </summary>
	public sealed class WcfTraceErrorsBehavior : IEndpointBehavior
	{
		private WcfTraceErrorsBehavior()
		{
			// singleton
		}

		public static readonly WcfTraceErrorsBehavior Instance = new WcfTraceErrorsBehavior();

		#region IEndpointBehavior Implementation Members

		public void AddBindingParameters(ServiceEndpoint endpoint, System.ServiceModel.Channels.BindingParameterCollection bindingParameters)
		{
		}

		public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
		{
			// A new inspector per endpoint so that fault traces carry that endpoint's name.
			// MessageInspectors is the collection that ClientMessageInspectors wraps; Mono has only it.
			var inspector = new WcfTracingErrorMessageInspector(endpoint);
			clientRuntime.MessageInspectors.Add(inspector);
		}

		public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
		{
		}

		public void Validate(ServiceEndpoint endpoint)
		{
		}

		#endregion
	}
}
