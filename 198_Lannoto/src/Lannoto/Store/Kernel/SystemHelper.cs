/*
 * Resolves a path against a base directory unless it is already rooted, and returns a normalized
 * absolute path.
 */
using System.IO;

namespace Lannoto.Store.Kernel
{
    public class SystemHelper
    {
        public static string ExpandRelativePath(string relativePath, string basePath)
        {
            return Path.GetFullPath(Path.IsPathRooted(relativePath) ? relativePath : Path.Combine(basePath, relativePath));
        }
    }
}
