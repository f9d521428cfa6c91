namespace Lannoto.Store.Kernel.IOC
{
    /// <summary>
    /// Loading does nothing; it names this assembly for the installers to be found in.
    /// </summary>
    public static class Loader
    {
        public static void Load()
        {
        }
    }
}
