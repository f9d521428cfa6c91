/*
 * Implements IComponentContainer by passing each resolve and release call straight to the Windsor
 * container given at construction. It neither caches nor tracks components itself.
 */
using Castle.MicroKernel;
using Castle.Windsor;

namespace Lannoto.Common.Castle
{
	public class WindsorComponentContainer : IComponentContainer
	{
		private readonly IWindsorContainer container;


		public WindsorComponentContainer(IWindsorContainer windsorContainer)
		{
			container = windsorContainer;
		}

		public T ResolveComponent<T>()
		{
			return container.Resolve<T>();
		}

		public T ResolveComponent<T>(string key)
		{
			return container.Resolve<T>(key);
		}

		public T ResolveComponent<T>(Arguments arguments)
		{
			return container.Resolve<T>(arguments);
		}

		public T ResolveComponent<T>(string key, Arguments arguments)
		{
			return container.Resolve<T>(key, arguments);
		}

		public void ReleaseComponent(object component)
		{
			container.Release(component);
		}
	}
}
