/*
 * Holds one component taken from an IComponentContainer and hands it back to that same container
 * on Release. The constructors either take a component that is already resolved or resolve T
 * themselves, by type alone or with arguments. After Release the Component property is null, so a
 * second Release does nothing and the implicit conversion yields null.
 */
using System;

using Lannoto.Common.Utils;

using Castle.MicroKernel;

namespace Lannoto.Common.Castle
{
	public class ComponentWrapper<T> : Releasable, IComponentWrapper<T> where T : class
	{
		private readonly IComponentContainer container;


		public ComponentWrapper(IComponentContainer container, T component)
		{
			this.container = container;
			Component = component;
		}


		public ComponentWrapper(IComponentContainer container) : this(container, container.ResolveComponent<T>())
		{}


		public ComponentWrapper(IComponentContainer container, params object[] args)
		{
			this.container = container;

			// A null params array becomes an empty one, and each value is passed as a typed
			// argument.
			Arguments arguments = new Arguments().AddTyped(args ?? Array.Empty<object>());
			Component = container.ResolveComponent<T>(arguments);
		}


		public ComponentWrapper(IComponentContainer container, Arguments args)
		{
			this.container = container;
			Component = container.ResolveComponent<T>(args);
		}


		public T Component { get; private set; }


		public override void Release()
		{
			if (Component != null)
			{
				container.ReleaseComponent(Component);
				Component = null;
			}
		}


		public static implicit operator T(ComponentWrapper<T> wrapper)
		{
			return wrapper.Component;
		}
	}
}
