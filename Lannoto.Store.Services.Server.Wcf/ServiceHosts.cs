using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.ServiceModel.Security;
using Castle.Core;
using Castle.MicroKernel;
using Lannoto.Common.Tracing;
using Lannoto.Store.Services.Contracts;
using Lannoto.Store.Services.Server.Wcf.Security;
using Lannoto.Store.Utils;

namespace Lannoto.Store.Services.Server.Wcf
{
	/// <summary>
	/// The hosts of the store's session services, each with the endpoints that the program's
	/// configuration names for it (system.serviceModel/services, by the service's type name); a
	/// service that the configuration names no endpoint for is not hosted. Started when the
	/// inception is set up, stopped at its release.
	/// </summary>
	public sealed class ServiceHosts : IStartable
	{
		private static readonly bool OnMono = Type.GetType("Mono.Runtime") != null;

		private static readonly Type[] ServiceTypes = { typeof(LockingService), typeof(OperationService), typeof(DedupService) };

		private readonly IKernel kernel;
		private readonly List<ServiceHost> hosts = new List<ServiceHost>();

		public ServiceHosts(IKernel kernel)
		{
			this.kernel = kernel;
		}

		public void Start()
		{
			foreach (var serviceType in ServiceTypes)
			{
				var host = new ServiceHost(serviceType);
				if (host.Description.Endpoints.Count == 0)
				{
					Tracer.Info($"No endpoint configured for {serviceType.FullName}", this);
					continue;
				}

				var errorHandler = new TracingErrorHandler(host.Description);
				var instanceProvider = new ContainerInstanceProvider(kernel, serviceType);
				host.Description.Behaviors.Add(new ApplyDispatchBehaviorBehavior((description, hostBase, dispatcher) =>
				{
					dispatcher.ErrorHandlers.Add(errorHandler);
					foreach (var endpoint in dispatcher.Endpoints)
					{
						endpoint.DispatchRuntime.InstanceProvider = instanceProvider;
					}
				}));
				// The clients present the store services' certificate and address the services by its name.
				host.Credentials.ServiceCertificate.Certificate = CertificateCache.Instance.GetCertificate(ServiceConstants.DefaultCertificateName);
				host.Credentials.ClientCertificate.Authentication.CertificateValidationMode = X509CertificateValidationMode.None;
				host.Credentials.ClientCertificate.Authentication.RevocationMode = X509RevocationMode.NoCheck;

				try
				{
					host.Open();
				}
				catch
				{
					host.Abort();
					throw;
				}
				// Mono's ServiceHost.Open leaves a completed transaction scope as the thread's ambient
				// transaction, which the database connections opened next on this thread would enlist in.
				if (OnMono) System.Transactions.Transaction.Current = null;

				hosts.Add(host);
				Tracer.Info($"Listening on {string.Join(", ", host.Description.Endpoints.Select(e => e.Address.Uri))}", this);
			}
		}

		public void Stop()
		{
			foreach (var host in hosts)
			{
				try
				{
					host.Close();
				}
				catch (Exception ex)
				{
					Tracer.Warn($"Failed to close {host.Description.Name}", ex, this);
					host.Abort();
				}
			}
			hosts.Clear();
		}
	}
}
