/*
 * Resolve and release operations, by type, key and arguments, that the wrappers call instead of a
 * concrete container.
 */
using Castle.MicroKernel;

namespace Lannoto.Common.Castle
{
	public interface IComponentContainer
	{
		T ResolveComponent<T>();

		T ResolveComponent<T>(string key = null);

		T ResolveComponent<T>(Arguments arguments);

		T ResolveComponent<T>(string key, Arguments arguments);

		void ReleaseComponent(object component);
	}
}
