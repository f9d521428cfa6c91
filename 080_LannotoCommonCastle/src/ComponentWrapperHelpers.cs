/*
 * Resolves a named component with one typed argument and wraps it, so a later Release returns the
 * component to the same container.
 */
using Castle.MicroKernel;

namespace Lannoto.Common.Castle
{
	public static class ComponentWrapperHelpers
	{
		public static IComponentWrapper<TComponent> ComponentWrapperForTypedArg<TComponent, TArg>(IComponentContainer container, string componentName, TArg arg) where TComponent : class
		{
			Arguments arguments = new Arguments().AddTyped(arg);
			TComponent component = container.ResolveComponent<TComponent>(componentName, arguments);
			return new ComponentWrapper<TComponent>(container, component);
		}
	}
}
