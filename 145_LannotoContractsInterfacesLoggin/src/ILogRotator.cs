/*
 * A rotator that Start begins and Stop ends.
 */
namespace Lannoto.Contracts.Interfaces.Logging
{
    public interface ILogRotator
    {
        void Start();
        void Stop();
    }
}
