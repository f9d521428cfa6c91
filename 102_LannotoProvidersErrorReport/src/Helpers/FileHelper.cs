using System;
using System.IO;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using Lannoto.Base.Utilities.Hashes;
using Lannoto.Contracts.Interfaces.Logging;

namespace Lannoto.Providers.ErrorReport.Helpers
{
    public static class FileHelper
    {
        /// <summary>
        /// Hex MD5 checksum of a file, read 2 MiB at a time.
        /// </summary>
        public static string GenerateChecksum(string filePath)
        {
            using (var md5 = MD5.Create())
            using (var stream = File.OpenRead(filePath))
            {
                var buffer = new byte[2097152];
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) != 0)
                {
                    md5.TransformBlock(buffer, 0, read, null, 0);
                }

                md5.TransformFinalBlock(new byte[0], 0, 0);
                return Checksums.HexStr(md5.Hash);
            }
        }

        /// <summary>
        /// Gives every user full control of a report package so that the user interface can read
        /// and remove it. Failures are logged, not thrown; where the platform has no Windows ACLs
        /// nothing changes.
        /// </summary>
        public static void GrantFullControl(string path, ILogProvider logProvider)
        {
            try
            {
                var rule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow);
                if (Directory.Exists(path))
                {
                    var security = Directory.GetAccessControl(path);
                    security.AddAccessRule(rule);
                    Directory.SetAccessControl(path, security);
                }
                else if (File.Exists(path))
                {
                    var security = File.GetAccessControl(path);
                    security.AddAccessRule(rule);
                    File.SetAccessControl(path, security);
                }
            }
            catch (Exception e)
            {
                logProvider?.Trace(MethodBase.GetCurrentMethod().Name, e);
            }
        }
    }
}
