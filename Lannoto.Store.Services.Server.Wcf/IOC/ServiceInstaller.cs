using Castle.Facilities.Startable;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Common.Castle;

namespace Lannoto.Store.Services.Server.Wcf.IOC
{
	/// <summary>
	/// The session services, made per session from the container, and their hosts, which are
	/// opened as they are registered and closed when the container is disposed.
	/// </summary>
	public class ServiceInstaller : IWindsorInstaller
	{
		public void Install(IWindsorContainer container, IConfigurationStore store)
		{
			container.AddFacilityOnce<StartableFacility>();

			container.Register(
				Component.For<IComponentContainer>().Instance(new WindsorComponentContainer(container)),

				Component.For<LockingService>().LifestyleTransient(),
				Component.For<OperationService>().LifestyleTransient(),
				Component.For<DedupService>().LifestyleTransient(),

				Component.For<ServiceHosts>().LifestyleSingleton()
			);
		}
	}
}
