/*
 * Declares an IMigrateProvider implementation with only an empty constructor.
 */
using Lannoto.Contracts.Interfaces.Controllers.Helpers;

namespace Lannoto.Providers.ControllersV5.Helpers
{
    public class MigrateProvider : IMigrateProvider
    {
        public MigrateProvider()
        {
        }
    }
}
