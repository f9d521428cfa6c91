using Lannoto.Store.Kernel.Utilities;
using Castle.MicroKernel.Registration;
using Castle.MicroKernel.SubSystems.Configuration;
using Castle.Windsor;
namespace Lannoto.Store.Kernel.IOC
{
    /// <summary>
    /// Registers the array allocator that the page stores and block managers rent their buffers
    /// from, one per element type for the whole container; it allocates a new array for each lease.
    /// </summary>
    public class MemAllocatorInstaller : IWindsorInstaller
    {
        public void Install(IWindsorContainer container, IConfigurationStore store)
        {
            container.Register(
                Component.For(typeof(IMemAllocator<>)).ImplementedBy(typeof(DumbMemAllocator<>)).LifestyleSingleton());
        }
    }
}
