using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Security.Cryptography;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using Lannoto.Common.Tracing;
using System.Security.Authentication;

namespace Lannoto.Store.AosV7.Wcf
{
	/// <summary>
	/// Simple generic WCF client. A convenient wrapper around ClientBase (which implements IClientChannel et al).
	/// </summary>
	/// <typeparam name="T">Type of WCF client. Must obviously be a WCF-enabled class.</typeparam>
	/// <example>
	/// To create a client connected to the first usable host,
	///		client = SimpleWcfClient.Create&lt;IMyService&gt;(
	///				endpointConfigurationName,
	///				hosts,
	///				testConnection,
	///				port,
	///				clientCertificate,						// client certificate to authenticate client
	///				identity,								// DNS identity of the service
	///				username,
	///				password
	///			);
	/// 
	/// Once a client has been created you may use the client just like you would with
	/// a directly generated client.
	///		client.Channel.DoSomething();
	/// 
	/// And finally you can close the client by explicitly calling the Close method.
	///		client.Close();
	/// </example>
	public class SimpleWcfClient<T> : ClientBase<T> where T : class
	{
		/// <summary>
		/// Create new client using the default endpoint configuration.
		/// </summary>
		public SimpleWcfClient() : this(string.Empty) { }

		/// <summary>
		/// Create new client using the specified endpoint configuration.
		/// </summary>
		/// <param name="endpointConfigurationName">Name of endpoint configuration.</param>
		public SimpleWcfClient(string endpointConfigurationName) : base(endpointConfigurationName) { }

		/// <summary>
		/// Create new client using the specified endpoint configuration adn endpoint address.
		/// </summary>
		/// <param name="endpointConfigurationName">Name of endpoint configuration.</param>
		/// <param name="endpointAddress">Endpoint address.</param>
		public SimpleWcfClient(String endpointConfigurationName, EndpointAddress endpointAddress) : base(endpointConfigurationName, endpointAddress) { }

		/// <summary>
		/// Get client channel to call methods on.
		/// </summary>
		public T Channel => base.Channel;

		/// <summary>
		/// Implicit conversion operator that returns a client's channel.
		/// </summary>
		/// <param name="client">Client instance to change to a channel.</param>
		public static implicit operator T(SimpleWcfClient<T> client) => client.Channel;

		/// <summary>
		/// Close the client. Try to close the client first (methodically), and then abort the client if that doesn't work.
		/// </summary>
		public void Close()
		{
			if (State != CommunicationState.Faulted && State != CommunicationState.Closed)
			{
				try
				{
					Tracer.Info($"Closing {typeof(T).Name}", this);
					base.Close();
					Tracer.Info($"Closed {typeof(T).Name}", this);
				}
				catch (Exception e)
				{
					Tracer.Warn($"Failed to close {typeof(T).Name}", e, this);
				}
			}

			// Whether or not we failed to close this, abort it...
			if (State != CommunicationState.Closed)
			{
				try
				{
					Tracer.Info($"Aborting {typeof(T).Name}", this);
					Abort();
					Tracer.Info($"Aborted {typeof(T).Name}", this);
				}
				catch (Exception e)
				{
					Tracer.Warn($"Failed to abort {typeof(T).Name}", e, this);
				}
			}
		}
	}

	public class SimpleWcfClient
	{
		/// <summary>
		/// Create a new WCF <see cref="System.ServiceModel.ClientBase{T}"/> to the given service.
		/// 
		/// We assume that the endpoint is configured in some app.config file we have on disk!
		/// 
		/// In order to call a WCF service we need to know its endpoint and identity.
		/// The identity is required only because we validate the server's/service's certificate from the client for authenticating the service:
		/// 
		///		// Specify the uri for the server certificate:
		///		EndpointIdentity identity = new DnsEndpointIdentity(...);
		/// </summary>
		/// <typeparam name="U">Service type.</typeparam>
		/// <param name="endpointConfigurationName">Endpoint config name.</param>
		/// <param name="hosts">
		/// List of hosts - we attempt to connect to each host before throwing a <see cref="CommunicationException"/>.
		/// (!) Intentionally not using params here in order to prevent ambiguous call with hosts and testConnection.
		/// </param>
		/// <param name="testConnection">Method to test each connection. If null no pings will be attempted.</param>
		/// <param name="port">Optional port to use (whether default 0 or given).</param>
		/// <param name="cert">Client certificate</param>
		/// <param name="identity">Identity</param>
		/// <param name="username">Username</param>
		/// <param name="password">Password</param>
		public static SimpleWcfClient<U> Create<U>(string endpointConfigurationName, string[] hosts, Func<U, bool> testConnection, int port = 0, X509Certificate2 cert = null, string identity = null, string username = null, string password = null) where U : class
		{
			// Create an endpoint...
			var uriProvider = GetUriBuilder<U>(endpointConfigurationName);
			Tracer.Info($"Template URI='{uriProvider}'");

			// Create a new client using the first usable host...
			SimpleWcfClient<U> simpleWcfClient = null;
			Exception firstException = null;
			foreach (var host in hosts)
			{
				try
				{
					// Create a new service client using the next host...
					uriProvider.Host = host;

					// Override the default port if requested.
					if (port != 0)
						uriProvider.Port = port;

					Tracer.Info($"Attempting URI='{uriProvider}'");

					// Provide an identity for the service?
					if (!string.IsNullOrEmpty(identity))
					{
						// We assume a DNS identity (see EndpointIdentity.CreateDnsIdentity() as opposed to other supported identity types).
						EndpointIdentity endpointIdentity = EndpointIdentity.CreateDnsIdentity(identity);

						// Generate a client with a custom endpoint...
						simpleWcfClient = new SimpleWcfClient<U>(endpointConfigurationName, new EndpointAddress(uriProvider.Uri, endpointIdentity));
						ChannelFactory<U> channelFactory = simpleWcfClient.ChannelFactory;

						// Certificate test mode...?
						channelFactory.Credentials.ClientCertificate.Certificate = cert;
						channelFactory.Credentials.ServiceCertificate.Authentication.CertificateValidationMode = System.ServiceModel.Security.X509CertificateValidationMode.None;
						channelFactory.Credentials.ServiceCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

						// Set username and password for client to server authentication
						channelFactory.Credentials.UserName.UserName = username;
						channelFactory.Credentials.UserName.Password = password;
					}
					else
						simpleWcfClient = new SimpleWcfClient<U>(endpointConfigurationName, new EndpointAddress(uriProvider.Uri));

					// Check to make sure that the connection is valid by connecting...
					if (testConnection == null || testConnection(simpleWcfClient.Channel))
					{
						if (testConnection != null)
							Tracer.Info("TestConnection successful");
						var tmp = simpleWcfClient;
						simpleWcfClient = null;
						return tmp;
					}

					Tracer.Info("TestConnection not accepted");
				}
				catch (Exception e) when (e is CommunicationException || e is TimeoutException)
				{
					Tracer.Warn("TestConnection failed", e);
					if (firstException == null)
						firstException = e;
				}
				finally
				{
					simpleWcfClient?.Close();
					simpleWcfClient = null;
				}
			}

			throw firstException ?? new CommunicationException();
		}

		public static SimpleWcfClient<U> Create<U>(string[] hosts, Func<U, bool> testConnection) where U : class
		{
			return Create<U>(string.Empty, hosts, testConnection, 0, null, null, null, null);
		}
		
		#region Helper stuff

		private static UriBuilder GetUriBuilder<U>(string endpointConfigurationName) where U : class
		{
			SimpleWcfClient<U> simpleWcfClient = null;
			try
			{
				simpleWcfClient = new SimpleWcfClient<U>(endpointConfigurationName);
				return new UriBuilder(simpleWcfClient.Endpoint.Address.Uri);
            }
            catch (Exception e)
            {
                Tracer.Warn($"Failed to get URI for endpoint '{endpointConfigurationName}'", e);
                throw;
            }
            finally
            {
				simpleWcfClient?.Close();
            }
        }

		#endregion helper stuff
	}
}
