/*
 * Fills in the install hooks of the inherited container base for the store service. Before
 * components are installed, it initializes tracing and subscribes debug traces for kernel
 * component registration, creation and destruction. Installation adds the typed factory facility
 * once and runs the installers found in this assembly. After installation, it resolves the service
 * settings to move tracing to the configured logs folder, and after uninstall it shuts tracing
 * down. Tests reach the container through two internal members.
 */
using Lannoto.Common.Castle;
using Castle.Core;
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.Facilities.TypedFactory;
using Castle.Windsor;
using Castle.Windsor.Installer;

namespace Lannoto.Store.Services.Server
{
    using Traces;
    using Lannoto.Common.Tracing;
    using Settings;

    public class ServiceSimple : InceptionBase
    {
        public ServiceSimple()
        {
        }

        protected override void BeforeInstallComponents()
        {
            // initializing tracing
            ServiceTracing.Initialize();
            var kernel = Container.Kernel;
            // These handlers are attached before any installer runs, so registrations made during
            // InstallComponents are traced as well.
            kernel.ComponentRegistered += (key, handler) =>
            {
                Tracer.Debug($"<ComponentRegistered> {key} | {handler.GetType()}", this);
            };
            kernel.ComponentCreated += (model, instance) =>
            {
                Tracer.Debug($"<ComponentCreated> {model.ComponentName} | {instance.GetType()}", this);
            };
            kernel.ComponentDestroyed += (model, instance) =>
            {
                Tracer.Debug($"<ComponentDestroyed> {model.ComponentName} | {instance.GetType()}", this);
            };

            base.BeforeInstallComponents();
        }

        protected override void InstallComponents()
        {
            // AddFacilityOnce is called before the installers run, so installers that register
            // typed factories find the facility already present.
            Container.AddFacilityOnce<TypedFactoryFacility>();

            Container.Install(FromAssembly.Containing<ServiceSimple>());
        }

        protected override void AfterInstallComponents()
        {
            base.AfterInstallComponents();

            // setup tracing
            var settings = Container.Resolve<IServiceSettings>();
            // The try/finally hands the resolved settings back to the container even when tracing
            // setup or the info trace throws.
            try
            {
                ServiceTracing.Setup(settings);
                Tracer.Info(null, settings, this);
            }
            finally
            {
                Container.Release(settings);
            }
        }

        protected override void AfterUninstallComponents()
        {
            ServiceTracing.Shutdown();
        }

        /// <summary>
        /// Created lazily on first access and then reused, so every test read sees the same wrapper
        /// around the same container.
        /// </summary>
        private IComponentContainer _unitTest_Container = null;

        internal IComponentContainer UnitTest_Container
        {
            get
            {
                if (_unitTest_Container == null)
                {
                    _unitTest_Container = new WindsorComponentContainer(Container);
                }
                return _unitTest_Container;
            }
        }

        /// <summary>
        /// Gives tests the raw container without the wrapper.
        /// </summary>
        internal object UnitTest_DirectContainer => Container;

    }
}
