namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Size units in bytes.
    /// </summary>
    public static class Utils
    {
        public const int KB = 1024;
        public const int MB = 1024 * KB;
    }
}
