/*
 * Declares Start and Stop, which take no arguments and return nothing.
 */
namespace Lannoto.Contracts.Interfaces.Activity
{
    public interface IActivityProcessor
    {
        void Start();
        void Stop();
    }
}
