/*
 * Exposes one operation that rotates logs when it is called.
 */
namespace Lannoto.Contracts.Interfaces.Logging
{
    public interface ILogRotationProvider
    {
        void RotateLogs();
    }
}
