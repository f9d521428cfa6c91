/*
 * Routes each directory check and creation through LongPaths.Fix, so on Windows-family platforms
 * rooted paths get the extended-length prefix before any System.IO call.
 */
using System.IO;
using System.Security.Cryptography;

using Lannoto.WindowsAgent.Common;

namespace Lannoto.WindowsAgent.Common
{
    public static class IOHelpers
    {
        public static bool CreateDirectory(string directory)
        {
            directory = LongPaths.Fix(directory);

            try
            {
                if (!Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }
            }
            catch
            {
                // Any exception from the existence check or the creation is swallowed and reported
                // only as false.
                return false;
            }

            return true;
        }

        public static bool DirectoryExists(string directory)
        {
            directory = LongPaths.Fix(directory);
            return Directory.Exists(directory);
        }
    }
}
