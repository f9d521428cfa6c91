/*
 * Hands out component wrappers for T, each built over the one container given at construction; the
 * overload with arguments passes them to the wrapper as they are.
 */
using Lannoto.Common.Castle;
namespace Lannoto.Store.Kernel.Components
{
    internal class ComponentFactory<T> : IComponentFactory<T> where T : class
    {
        private readonly IComponentContainer componentContainer;

        public ComponentFactory(IComponentContainer componentContainer)
        {
            this.componentContainer = componentContainer;
        }

        public IComponentWrapper<T> CreateComponent() => new ComponentWrapper<T>(componentContainer);

        public IComponentWrapper<T> CreateComponent(params object[] args) => new ComponentWrapper<T>(componentContainer, args);
    }
}
