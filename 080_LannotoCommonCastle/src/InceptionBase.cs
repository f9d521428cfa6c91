/*
 * A base for a setup object that owns one Windsor container. Setup creates the container and runs
 * the before, install and after hooks in that order. Release runs the three uninstall hooks and
 * then disposes the container. Subclasses implement InstallComponents and resolve or release
 * components through the protected helpers, all of which act on that container.
 */
using System;

using Lannoto.Common.Utils;

using Castle.MicroKernel.Registration;
using Castle.Windsor;

namespace Lannoto.Common.Castle
{
	public abstract class InceptionBase : Releasable
	{
		#region Abstract methods

		protected abstract void InstallComponents();

		#endregion

		#region Private bits

		protected IComponentContainer _componentContainer = null;

		protected IWindsorContainer Container { get; private set; }

		#endregion

		#region Initialization/deinitialization

		protected InceptionBase()
		{
		}


		public void Setup()
		{
			// A second Setup without a Release in between throws. After Release the container is
			// null again, so Setup may run anew.
			if (Container != null)
			{
				throw new InvalidOperationException("Setup was called multiple times");
			}

			Container = new WindsorContainer();

			BeforeInstallComponents();
			InstallComponents();
			AfterInstallComponents();
		}


		public override void Release()
		{
			if (Container != null)
			{
				BeforeUninstallComponents();
				UninstallComponents();
				AfterUninstallComponents();

				Container.Dispose();
				Container = null;
			}
		}


		protected virtual void BeforeInstallComponents()
		{}


		protected virtual void AfterInstallComponents()
		{}


		protected virtual void BeforeUninstallComponents()
		{}


		protected virtual void UninstallComponents()
		{}


		protected virtual void AfterUninstallComponents()
		{}

		#endregion


		#region Component container

		protected IComponentContainer ComponentContainer
		{
			get
			{
				// The wrapper is created on first use and kept for later calls.
				if (_componentContainer == null)
				{
					_componentContainer = new WindsorComponentContainer(Container);
				}
				return _componentContainer;
			}
		}

		protected T ResolveComponent<T>()
		{
			return Container.Resolve<T>();
		}

		protected void ReleaseComponent(object component)
		{
			Container.Release(component);
		}

		protected T ResolveComponentRef<T>(ref T component)
		{
			// Resolves only while the caller's field is still null, so repeated calls reuse the
			// first instance.
			if (component == null)
			{
				component = Container.Resolve<T>();
			}

			return component;
		}

		protected void ReleaseComponentRef<T>(ref T component) where T : class
		{
			if (component != null)
			{
				ReleaseComponent(component);
				component = null;
			}
		}

		protected void ReleaseComponentUsingFactory<TComponenet, TFactory>(TComponenet component, TFactory factory) where TFactory : IReleaseComponent<TComponenet>
		{
			if (component != null)
			{
				// A component that is not null with a null factory throws rather than being
				// silently kept.
				if (factory == null)
				{
					throw new InvalidOperationException("Incorrect Create/Release sequence");
				}

				factory.Release(component);
			}
		}

		#endregion
	}
}
