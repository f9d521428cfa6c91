/*
 * Holds an empty Load entry point that does no work when called.
 */
namespace Lannoto.Store.Foundation.Providers.Common.IOC
{
    public static class Loader
    {
        public static void Load()
        {
        }
    }
}
