/*
 * Holds an empty Load method; calling it does nothing.
 */
namespace Lannoto.Store.Tubes.IOC
{
    public static class Loader
    {
        public static void Load()
        {
        }
    }
}
