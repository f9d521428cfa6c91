using System;
using System.IdentityModel.Selectors;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;
using System.Threading;
using Client = Lannoto.Providers.OffsiteServer.Client.ClientFactories.UserNameHeaderBehavior;

namespace Lannoto.Services.OffsiteServer.Library.Security
{
    /// <summary>
    /// Mono only (no message security there): the control channel's client (203) sends its user
    /// name and password in message headers. Before every operation the same validator that
    /// message security runs (ControlChannelCredentialValidator: account and password from the
    /// configuration, or a session token) checks them, and the caller is presented as the
    /// PasswordPrincipal that PasswordAuthorizationPolicy would give, for the operation's Authorize.
    /// A request without the headers, or whose credential the validator refuses, gets a fault and
    /// the operation does not run. (The check wraps each operation's invoker: under Mono a fault
    /// thrown from a message inspector never reaches the client.)
    /// </summary>
    public class UserNameHeaderBehavior : IEndpointBehavior
    {
        private readonly UserNamePasswordValidator validator;

        public UserNameHeaderBehavior(UserNamePasswordValidator validator)
        {
            this.validator = validator;
        }

        public void ApplyDispatchBehavior(ServiceEndpoint endpoint, EndpointDispatcher endpointDispatcher)
        {
            foreach (var operation in endpointDispatcher.DispatchRuntime.Operations)
            {
                operation.Invoker = new CheckedInvoker(operation.Invoker, validator);
            }
        }

        public void AddBindingParameters(ServiceEndpoint endpoint, BindingParameterCollection bindingParameters)
        {
        }

        public void ApplyClientBehavior(ServiceEndpoint endpoint, ClientRuntime clientRuntime)
        {
        }

        public void Validate(ServiceEndpoint endpoint)
        {
        }

        private class CheckedInvoker : IOperationInvoker
        {
            private readonly IOperationInvoker inner;
            private readonly UserNamePasswordValidator validator;

            public CheckedInvoker(IOperationInvoker inner, UserNamePasswordValidator validator)
            {
                this.inner = inner;
                this.validator = validator;
            }

            public bool IsSynchronous => inner.IsSynchronous;

            public object[] AllocateInputs() => inner.AllocateInputs();

            public object Invoke(object instance, object[] inputs, out object[] outputs)
            {
                var headers = OperationContext.Current.IncomingMessageHeaders;
                string userName = Read(headers, Client.UserNameHeader);
                string password = Read(headers, Client.PasswordHeader);
                try
                {
                    validator.Validate(userName, password);
                }
                catch (Exception e)
                {
                    // Mono's dispatcher turns into a fault reply only what an invoker throws wrapped
                    // as an operation's own exception; anything else leaves the caller unanswered.
                    throw new System.Reflection.TargetInvocationException(e as FaultException ?? new FaultException(e.Message));
                }

                var previous = Thread.CurrentPrincipal;
                Thread.CurrentPrincipal = new PasswordPrincipal(new PasswordIdentity(userName, password, true, "UserNameHeader"));
                try
                {
                    return inner.Invoke(instance, inputs, out outputs);
                }
                finally
                {
                    Thread.CurrentPrincipal = previous;
                }
            }

            public IAsyncResult InvokeBegin(object instance, object[] inputs, AsyncCallback callback, object state) =>
                throw new NotSupportedException();

            public object InvokeEnd(object instance, out object[] outputs, IAsyncResult result) =>
                throw new NotSupportedException();

            private static string Read(MessageHeaders headers, string name)
            {
                int index = headers.FindHeader(name, Client.Namespace);
                return index < 0 ? null : headers.GetHeader<string>(index);
            }
        }
    }
}
