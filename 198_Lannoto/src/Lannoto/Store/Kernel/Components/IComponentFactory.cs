/*
 * Contract for getting wrapped T components, with or without extra construction arguments.
 */
using Lannoto.Common.Castle;
namespace Lannoto.Store.Kernel.Components
{
    public interface IComponentFactory<T> where T : class
    {
        IComponentWrapper<T> CreateComponent();
        IComponentWrapper<T> CreateComponent(params object[] args);
    }
}
