/*
 * Declares a single call that returns free space as a long.
 */
namespace Lannoto.Contracts.Interfaces.FreeSpace
{
    public interface IFreeSpaceProvider
    {
        long GetFreeSpace();
    }
}
