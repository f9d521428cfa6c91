/*
 * Manages the host name marker file, whose suffix is ".details_host_name.dat". Its deletion
 * pattern does not match the ".details_host.dat" suffix, and the reverse also holds, so clearing
 * one kind leaves the other in place.
 */
using System.IO;
using Lannoto.Base.IO;

namespace Lannoto.Providers.BackupData.Helpers
{
    public static class HostNameFriendlyFilesMoverHelpers
    {
        public static string FriendlyFileExtension
        {
            get { return ".details_host_name.dat"; }
        }

        public static int DeleteFriendlyFiles(string location)
        {
            var friendlyFiles = Directory.GetFiles(location, string.Format("*{0}", FriendlyFileExtension));
            if (friendlyFiles.Length == 0)
            {
                return 0;
            }
            foreach (var file in friendlyFiles)
            {
                FileOp.SafeDelete(file);
            }
            return friendlyFiles.Length;
        }

        public static void WriteToFriendlyFile(string fileLocation, string fileName, params string[] lines)
        {
            // Clearing first means a changed name does not leave the previous marker behind.
            DeleteFriendlyFiles(fileLocation);
            var path = Path.Combine(fileLocation, fileName);
            var content = lines == null ? string.Empty : string.Join(System.Environment.NewLine, lines);
            Lannoto.Base.IO.TextWriter.WriteAllText(path, content);
        }

        public static string AppendFriendlyFileExtension(string str)
        {
            // Plain concatenation, so a null str gives just the suffix.
            return str + FriendlyFileExtension;
        }
    }
}
