/*
 * Empty static Load method; calling it only references this assembly.
 */
namespace Lannoto.Store.Foundation.PPF.IOC
{
    public static class Loader
    {
        public static void Load()
        {
        }
    }
}
