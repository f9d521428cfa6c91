/*
 * Creates instances of T and takes each back through Release once done.
 */
namespace Lannoto.Contracts.Interfaces
{
    public interface IBasicFactory<T>
    {
        T Create();
        void Release(T instance);
    }
}
