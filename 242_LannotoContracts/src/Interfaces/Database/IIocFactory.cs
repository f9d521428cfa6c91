/*
 * Resolves instances by type and releases them through Release.
 */
namespace Lannoto.Contracts.Interfaces.Database
{
    public interface IIocFactory
    {
        T GetInstance<T>();
        void Release(object release);
    }
}
