/*
 * Registers the main trace source as the unnamed ITraceSource. It then registers one named
 * singleton source per ServiceTypeTraits value, so other installers can depend on a specific
 * source by the name GetComponentName builds.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Common.Tracing.Sources;
using Lannoto.Store.Kernel.Tracing;
using System;
using System.Linq;
using Lannoto.Store.Contracts.TraitDefinitions;

namespace Lannoto.Store.Services.Server.IOC
{
	public class TracingInstaller : IWindsorInstaller
	{
		public static string GetComponentName(ServiceTypeTraits serviceType)
		{
			// The enum value formats as its name; for example, OperationService yields
			// "OperationService-Tracer".
			return string.Format("{0}-Tracer", serviceType);
		}
		public void Install(Castle.Windsor.IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
		{
			// Registered before the named sources, so it remains the default for components that
			// ask for ITraceSource without a name.
			container.Register(
				Component.For<ITraceSource>()
					.Instance(DefaultSources.Main)
			);

			foreach (var serviceType in Enum.GetValues(typeof(ServiceTypeTraits)).Cast<ServiceTypeTraits>())
			{
				// Each lambda captures that iteration's serviceType, so each factory creates the
				// source for its own value.
				container.Register(
					Component.For<ITraceSource>()
						.UsingFactoryMethod(() => TraceManager.CreateSource(serviceType))
						.LifestyleSingleton()
						.Named(GetComponentName(serviceType))
				);
			}
		}
	}
}
