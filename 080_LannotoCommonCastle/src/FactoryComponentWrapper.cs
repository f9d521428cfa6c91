/*
 * Pairs a component with the wrapped factory that created it, so one Release hands the component
 * back to that factory and then releases the factory itself. The For helper resolves the factory
 * from the container, creates the component through it and returns both as one wrapper.
 */
using System;

using Lannoto.Common.Utils;

namespace Lannoto.Common.Castle
{
	public class FactoryComponentWrapper<TComponent> : Releasable, IComponentWrapper<TComponent>
		where TComponent : class
	{
		#region Private

		private readonly IComponentWrapper<IReleaseComponent<TComponent>> factoryWrapper;

		private IReleaseComponent<TComponent> factory => factoryWrapper.Component;

		#endregion

		#region Construction and Destruction

		public FactoryComponentWrapper(IComponentWrapper<IReleaseComponent<TComponent>> factoryWrapper, TComponent component)
		{
			this.factoryWrapper = factoryWrapper ?? throw new ArgumentNullException(nameof(factoryWrapper));

			Component = component;
		}

		#endregion

		#region IComponentWrapper<TComponent> implementation

		public TComponent Component { get; private set; }

		#endregion

		#region Releasable implementation

		public override void Release()
		{
			// The component is released before the factory, while the factory is still held. Once
			// the factory wrapper has been released, factory reads null and this step is skipped.
			if (Component != null && factory != null)
			{
				factory.Release(Component);
				Component = null;
			}

			factoryWrapper.Release();
		}

		#endregion

		#region Implicit conversion to a type

		public static implicit operator TComponent(FactoryComponentWrapper<TComponent> wrapper)
		{
			return wrapper.Component;
		}

		#endregion
	}

	public static class FactoryComponentWrapper
	{
		public static IComponentWrapper<TComponent> For<TFactory, TComponent>(IComponentContainer container, Func<TFactory, TComponent> createComponent) where TFactory : class, IReleaseComponent<TComponent> where TComponent : class
		{
			ComponentWrapper<TFactory> factoryWrapper = new ComponentWrapper<TFactory>(container);
			return new FactoryComponentWrapper<TComponent>(factoryWrapper, createComponent(factoryWrapper.Component));
		}
	}
}
