using Lannoto.Contracts.Interfaces.Controllers.Helpers;

namespace Lannoto.Providers.Controllers.Helpers
{
    /// <summary>
    /// Performs the Migrate provider operations
    /// </summary>
    public class MigrateProvider : IMigrateProvider
    {
        /// <summary>
        /// Takes no dependencies; the type defines no members of its own.
        /// </summary>
        public MigrateProvider()
        {
        }
    }
}
