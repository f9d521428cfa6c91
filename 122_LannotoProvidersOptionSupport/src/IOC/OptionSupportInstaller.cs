/*
 * Registers twelve option contracts with a Castle Windsor container, mapping each interface to its
 * concrete options class through the OptionsComponent helper. Windsor calls Install on this
 * installer when the installer is passed to the container, and all registrations happen in one
 * Register call. Every option type is registered the same way, with a transient lifestyle and a
 * name derived from its interface.
 */
using Castle.MicroKernel;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
using Lannoto.Contracts.Interfaces.OptionSupport;
using Lannoto.Store.Kernel.IOC;

namespace Lannoto.Providers.OptionSupport.IOC
{
    /// <summary>
    /// Options support installer
    /// </summary>
    public class OptionSupportInstaller : IWindsorInstaller
    {
        /// <summary>
        /// Setup to install
        /// </summary>
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            // Transient lifestyle makes Windsor build a new options instance on each resolve
            // rather than sharing one. string.Format renders the Type through its full name, so
            // IVSSOptions becomes
            // "Lannoto.Contracts.Interfaces.OptionSupport.IVSSOptions-transient". Each name
            // therefore differs as long as the interfaces differ. Adding an option type means
            // adding one more entry of the same shape with its own interface.
            container.Register(
            OptionsComponent.For<IVSSOptions, VSSOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IVSSOptions)))
            , OptionsComponent.For<IVmwareControllerOptions, VmwareControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IVmwareControllerOptions)))
            , OptionsComponent.For<IProxmoxControllerOptions, ProxmoxControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IProxmoxControllerOptions)))
            , OptionsComponent.For<IRestoreControllerOptions, RestoreControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IRestoreControllerOptions)))
            , OptionsComponent.For<IBackupControllerOptions, BackupControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IBackupControllerOptions)))
            , OptionsComponent.For<ITubeControllerOptions, TubeControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(ITubeControllerOptions)))
            , OptionsComponent.For<IReplicationControllerOptions, ReplicationControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IReplicationControllerOptions)))
            , OptionsComponent.For<IRetentionCleanupControllerOptions, RetentionCleanupControllerOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IRetentionCleanupControllerOptions)))
            , OptionsComponent.For<IGCTraceOptions, GCTraceOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IGCTraceOptions)))
            , OptionsComponent.For<IOBSConfigOptions, OBSConfigOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IOBSConfigOptions)))
            , OptionsComponent.For<IMspConfigurationOptions, MspConfigurationOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(IMspConfigurationOptions)))
            , OptionsComponent.For<ISecurityOptions, SecurityOptions>().LifestyleTransient().Named(string.Format("{0}-transient", typeof(ISecurityOptions)))
            );
        }
    }
}
