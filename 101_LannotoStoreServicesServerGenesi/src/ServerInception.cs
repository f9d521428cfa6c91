/*
 * Builds and configures the store server's Windsor container through three install hooks inherited
 * from InceptionBase. Before installation it can attach verbose tracing to the kernel's component
 * events. Installation loads the contract and WCF loaders, adds the typed factory facility and
 * installs three loader types. Afterwards a caller-supplied profile path provider is registered as
 * the default.
 */
using System;
using System.Collections.Generic;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Lannoto.Store.Contracts;

using Lannoto.Common.Castle;

using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;

namespace Lannoto.Store.Services.Server.Genesis
{
	public class ServerInception : InceptionBase
	{
		[Flags]
		public enum Features
		{
			None = 0x0,
			ComponentTracing = 0x1
		}

		public Features OptionalFeatures;

		private readonly IProfilePathProvider _profilePathProvider;

		public ServerInception(IProfilePathProvider profilePathProvider)
		{
			_profilePathProvider = profilePathProvider;
		}

		protected override void BeforeInstallComponents()
		{
			// The handlers are attached before installation so that components registered and
			// created while installing are traced too.
			if ( OptionalFeatures.HasFlag(Features.ComponentTracing) )
			{
				IKernel kernel = Container.Kernel;
				kernel.ComponentRegistered += ( key, handler ) => Common.Tracing.Tracer.Verbose($"<ComponentRegistered> {key} | {handler.GetType()}", this);
				kernel.ComponentCreated += ( model, instance ) => Common.Tracing.Tracer.Verbose($"<ComponentCreated> {model.ComponentName} | {instance.GetType()}", this);
				kernel.ComponentDestroyed += ( model, instance ) => Common.Tracing.Tracer.Verbose($"<ComponentDestroyed> {model.ComponentName} | {instance.GetType()}", this);
			}

			base.BeforeInstallComponents();
		}

		protected override void InstallComponents()
		{
			Lannoto.Store.Services.Contracts.IOC.Loader.Load();
			Wcf.IOC.Loader.Load();

			Container.AddFacilityOnce<TypedFactoryFacility>();

			Common.Castle.WindsorContainerExtensions.InstallFromTypes(Container, new List<Type>
			{
				typeof(Kernel.IOC.Loader),
				typeof(IOC.Loader),
				typeof(Wcf.IOC.Loader)
			});
		}

		protected override void AfterInstallComponents()
		{
			base.AfterInstallComponents();

			// This runs after the base hook, and the registration is marked IsDefault so that it
			// takes precedence over any other IProfilePathProvider the installers registered.
			InjectProfilePathProvider();
		}

		private IComponentContainer _unitTest_Container;
		internal IComponentContainer UnitTest_Container
		{
			get
			{
				// The wrapper is created on first access and then reused over the same Container.
				if ( _unitTest_Container == null )
				{
					_unitTest_Container = new WindsorComponentContainer(Container);
				}

				return _unitTest_Container;
			}
		}

		internal object UnitTest_DirectContainer => Container;

		private void InjectProfilePathProvider()
		{
			// When the provider is null, nothing is registered here.
			if ( _profilePathProvider != null )
			{
				Container.Register
				(
					Component.For<IProfilePathProvider>()
						.Instance(_profilePathProvider)
						.LifestyleSingleton()
						.Named($"{_profilePathProvider.GetType().FullName}(inception-injected-instance)")
						.IsDefault()
				);
			}
		}

		/// <summary>
		/// Each call returns a new wrapper over the shared ComponentContainer.
		/// </summary>
		public IComponentWrapper<Contracts.IAuthTokenManager> CreateAuthTokenManager()
		{
			return new ComponentWrapper<Contracts.IAuthTokenManager>(ComponentContainer);
		}
	}
}
