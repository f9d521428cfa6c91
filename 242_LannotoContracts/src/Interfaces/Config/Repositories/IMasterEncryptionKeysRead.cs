/*
 * Read side of master encryption key storage, returning one MasterEncryptionKey with no arguments.
 */
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IMasterEncryptionKeysRead
    {
        MasterEncryptionKey Get();
    }
}
