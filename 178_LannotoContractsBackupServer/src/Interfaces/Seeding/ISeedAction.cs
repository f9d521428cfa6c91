/*
 * Declares a seeding action whose only operation is Revert, which takes no arguments and returns
 * nothing.
 */
namespace Lannoto.Contracts.BackupServer.Interfaces.Seeding
{
    public interface ISeedAction
    {
        void Revert();
    }
}
