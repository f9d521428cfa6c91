/*
 * Registers the operation-service components: a singleton OperationManager, a typed factory for
 * IOperationSupport, three named support implementations and a transient OperationServiceCore.
 * OperationManager and OperationServiceCore both depend on the trace source registered under the
 * OperationService name built by TracingInstaller.GetComponentName, so they resolve only if
 * TracingInstaller has registered that name in the same container.
 */
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Store.Contracts;
using Lannoto.Store.Services.Server.Operations;
using Lannoto.Common.Castle.Facilities.TypedFactory;
using static Castle.Facilities.TypedFactory.TypedFactoryRegistrationExtensions;
using TraitDefinitions = Lannoto.Store.Contracts.TraitDefinitions;

namespace Lannoto.Store.Services.Server.IOC
	{
	public class OperationManagerInstaller : IWindsorInstaller
	{
		public void Install(Castle.Windsor.IWindsorContainer container, Castle.MicroKernel.SubSystems.Configuration.IConfigurationStore store)
		{
			container.Register(
				Component.For<OperationManager>()
					.DependsOn(Dependency.OnComponent(typeof(Common.Tracing.Sources.ITraceSource), TracingInstaller.GetComponentName(TraitDefinitions.ServiceTypeTraits.OperationService)))
					.LifestyleSingleton(),
				Component.For<IOperationSupportFactory>()
					.LifestyleSingleton()
					.AsFactory(x => x.SelectedWith(CustomTypedFactoryComponentSelector.ForEnum<TraitDefinitions.OperationTypeTraits>())),

				Component.For<IOperationSupport>()
					.ImplementedBy<MaintenanceOperationSupport>()
					.Named("OperationSupport-Maintenance")
					.LifestyleSingleton()
				,
				Component.For<IOperationSupport>()
					.ImplementedBy<TargetEntityOperationSupport>()
					.Named("OperationSupport-TargetBackup")
					.LifestyleSingleton()
				,
				Component.For<IOperationSupport>()
					.ImplementedBy<TargetEntityOperationSupport>()
					.Named("OperationSupport-EntityRetention")
					.LifestyleSingleton()
				,

				Component.For<OperationServiceCore>()
					.DependsOn(Dependency.OnComponent(typeof(Common.Tracing.Sources.ITraceSource), TracingInstaller.GetComponentName(TraitDefinitions.ServiceTypeTraits.OperationService)))
					.LifestyleTransient()
					.Named("OperationService")
			);
		}
	}
}
