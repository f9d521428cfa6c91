/*
 * Read-only access to the offsite copy setting, returned as one OffsiteCopySetting object.
 */
using Lannoto.Contracts.Data.Config;

namespace Lannoto.Contracts.Interfaces.Config.Repositories
{
    public interface IOffsiteCopySettings
    {
        OffsiteCopySetting Get();
    }
}
