/*
 * Wraps the WCF ClientBase so callers get a typed channel and a close routine that falls back to
 * abort, and adds a factory that fails over across hosts. The factory builds and closes a
 * throwaway client to read the configured endpoint's URI as a template. It then swaps each
 * candidate host into that URI, builds a client, and optionally attaches a DNS identity and
 * credentials. The first client whose test is accepted is returned still open. Every rejected or
 * failing client is closed before the next host is tried.
 */
using Lannoto.Contracts.Interfaces.Logging;
using System;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace Lannoto.Base.Utilities.Wcf
{
    /// <summary>
    /// Simple client for a WCF service.
    /// </summary>
    public class SimpleWcfClient<T> : ClientBase<T> where T : class
    {
        /// <summary>
        /// Used only by Close for trace output; the constructors store it without a null check.
        /// </summary>
        private readonly ILogProvider logger;

        /// <summary>
        /// Passes an empty endpoint configuration name, the same value the host-only Create
        /// overload uses.
        /// </summary>
        public SimpleWcfClient(ILogProvider logger) : this(string.Empty, logger)
        {
        }

        public SimpleWcfClient(string endpointConfigurationName, ILogProvider logger) : base(endpointConfigurationName)
        {
            this.logger = logger;
        }

        /// <summary>
        /// The explicit address replaces the configured one while the configured binding is kept;
        /// Create uses this overload once per candidate host.
        /// </summary>
        public SimpleWcfClient(string endpointConfigurationName, EndpointAddress endpointAddress, ILogProvider logger)
            : base(endpointConfigurationName, endpointAddress)
        {
            this.logger = logger;
        }

        /// <summary>
        /// Expose a channel property for the contract
        /// </summary>
        public T Channel => base.Channel;

        /// <summary>
        /// Implicit operator simplifies client code.
        /// client.Channel.Method is equivalent to client.Method
        /// </summary>
        public static implicit operator T(SimpleWcfClient<T> client)
        {
            // Lets a client be assigned straight to a variable of the contract type.
            return client.Channel;
        }

        /// <summary>
        /// Properly close the client.
        /// </summary>
        public void Close()
        {
            // A graceful close is only tried when the state is neither Faulted nor Closed; that
            // close is wrapped so a failure is logged rather than thrown.
            if (State != CommunicationState.Faulted &&
                    State != CommunicationState.Closed)
            {
                try
                {
                    logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Closing {typeof(T).Name}");
                    base.Close();
                    logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Closed {typeof(T).Name}");
                }
                catch (Exception e)
                {
                    logger.TraceWarning(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed to close {typeof(T).Name}", e);
                }
            }

            // Reached when the graceful close was skipped or failed and left the client unclosed,
            // for example when it is Faulted; Abort then tears the channel down without a
            // handshake.
            if (State != CommunicationState.Closed)
            {
                try
                {
                    logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Aborting {typeof(T).Name}");
                    Abort();
                    logger.Trace(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Aborted {typeof(T).Name}");
                }
                catch (Exception e)
                {
                    logger.TraceWarning(this, System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed to abort {typeof(T).Name}", e);
                }
            }
        }
    }

    /// <summary>
    /// Factory for creating connections to WCF services host.
    /// Supports failover across multiple hosts.
    /// </summary>
    public class SimpleWcfClient
    {
        /// <summary>
        /// Creates a UriBuilder from the first endpoint's address.
        /// </summary>
        private static UriBuilder GetUriBuilder<U>(string endpointConfigurationName, ILogProvider logger) where U : class
        {
            // Declared outside the try so the finally can close it even when reading the address
            // throws.
            SimpleWcfClient<U> client = null;
            try
            {
                client = new SimpleWcfClient<U>(endpointConfigurationName, logger);

                // Only the host of this builder is replaced later, so scheme, port and path always
                // come from configuration.
                return new UriBuilder(client.Endpoint.Address.Uri);
            }
            catch (Exception ex)
            {
                logger.TraceWarning(null, System.Reflection.MethodInfo.GetCurrentMethod(), $"Failed to get URI for endpoint '{endpointConfigurationName}'", ex);
                throw;
            }
            finally
            {
                client?.Close();
            }
        }

        /// <summary>
        /// Create a SimpleWcfClient connection.
        /// Optionally test the connection and fail over to a backup host if needed.
        /// </summary>
        public static SimpleWcfClient<U> Create<U>(string endpointConfigurationName, string[] hosts, Func<U, bool> testConnection, ILogProvider logger, X509Certificate2 cert = null, string dnsName = null, string username = null, string password = null) where U : class
        {
            UriBuilder builder = GetUriBuilder<U>(endpointConfigurationName, logger);
            logger.Trace(null, System.Reflection.MethodInfo.GetCurrentMethod(), $"Template URI='{builder}'");

            SimpleWcfClient<U> client = null;
            Exception ex = null;
            foreach (var host in hosts)
            {
                try
                {
                    builder.Host = host;
                    logger.Trace(null, System.Reflection.MethodInfo.GetCurrentMethod(), $"Attempting URI='{builder}'");

                    if (cert == null)
                    {
                        client = new SimpleWcfClient<U>(endpointConfigurationName, new EndpointAddress(builder.Uri), logger);
                    }
                    else
                    {
                        // The DNS identity is the name the service's identity is checked against.
                        // Username and password are assigned even when they are null.
                        client = new SimpleWcfClient<U>(endpointConfigurationName, new EndpointAddress(builder.Uri, EndpointIdentity.CreateDnsIdentity(dnsName)), logger);

                        var factory = client.ChannelFactory;
                        factory.Credentials.ClientCertificate.Certificate = cert;
                        factory.Credentials.UserName.UserName = username;
                        factory.Credentials.UserName.Password = password;
                    }

                    // With no test, the first host whose client is built without an exception is
                    // accepted.
                    if (testConnection == null || testConnection(client.Channel))
                    {
                        logger.Trace(null, System.Reflection.MethodInfo.GetCurrentMethod(), $"TestConnection successful");

                        // Clearing client before returning keeps the finally block from closing
                        // the client handed back to the caller.
                        var c = client;
                        client = null;
                        return c;
                    }
                    else
                    {
                        logger.Trace(null, System.Reflection.MethodInfo.GetCurrentMethod(), $"TestConnection not accepted");
                    }
                }
                catch (Exception ce) when (ce is CommunicationException || ce is TimeoutException)
                {
                    // Only communication and timeout errors move on to the next host; any other
                    // exception escapes after the finally closes the client. The first such error
                    // is kept for the final throw.
                    logger.TraceWarning(null, System.Reflection.MethodInfo.GetCurrentMethod(), $"TestConnection failed", ce);

                    if (ex == null)
                    {
                        ex = ce;
                    }
                }
                finally
                {
                    // Runs after every attempt, so a rejected or failed client is closed before
                    // the next host is tried.
                    client?.Close();
                    client = null;
                }
            }

            // A plain CommunicationException is thrown when hosts is empty or every test returned
            // false without an error.
            throw ex ?? new CommunicationException();
        }

        public static SimpleWcfClient<U> Create<U>(string[] hosts, Func<U, bool> testConnection, ILogProvider logger) where U : class
        {
            // No certificate is passed, so the identity and credential branch is never taken.
            return Create<U>(string.Empty, hosts, testConnection, logger, null, null, null, null);
        }
    }
}
