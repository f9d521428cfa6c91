/*
 * Holds an empty static Load method that performs no work.
 */
namespace Lannoto.Store.Operation.Providers.IOC
{
    public static class Loader
    {
        public static void Load()
        {
        }
    }
}
