/*
 * Joins two slash-separated path parts with one '/' between them when at most one side already has
 * it; a null or empty part returns the other part unchanged.
 */
namespace Lannoto.Providers.CoreStuff
{
    public static class LinuxPaths
    {
        public const char DirectorySeparator = '/';

        public static string Combine(string basePath, string relativePath)
        {
            if (string.IsNullOrEmpty(basePath))
            {
                return relativePath;
            }

            if (string.IsNullOrEmpty(relativePath))
            {
                return basePath;
            }


            // Only one leading '/' is dropped: ("a/", "/b") gives "a/b", but ("a/", "//b") gives
            // "a//b".
            if (basePath.EndsWith('/'))
            {
                if (relativePath.StartsWith('/'))
                {
                    return basePath + relativePath.Substring(1);
                }
                return basePath + relativePath;
            }

            if (relativePath.StartsWith('/'))
            {
                return basePath + relativePath;
            }

            return $"{basePath}/{relativePath}";
        }
    }
}
