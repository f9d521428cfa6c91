/*
 * Manages the host marker file, whose suffix is ".details_host.dat", in a backup directory. A
 * write first deletes every top-level file with this suffix and then writes the new one, so the
 * deletion pattern must match names built by AppendFriendlyFileExtension.
 */
using System.IO;
using Lannoto.Base.IO;

namespace Lannoto.Providers.BackupData.Helpers
{
    public static class HostFriendlyFilesMoverHelpers
    {
        public static string FriendlyFileExtension
        {
            get { return ".details_host.dat"; }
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
            // Counts files matched, not files confirmed deleted.
            return friendlyFiles.Length;
        }

        public static void WriteToFriendlyFile(string fileLocation, string fileName, params string[] lines)
        {
            DeleteFriendlyFiles(fileLocation);
            var path = Path.Combine(fileLocation, fileName);
            // Lines are joined with Environment.NewLine, and null gives empty content.
            var content = lines == null ? string.Empty : string.Join(System.Environment.NewLine, lines);
            Lannoto.Base.IO.TextWriter.WriteAllText(path, content);
        }

        public static string AppendFriendlyFileExtension(string str)
        {
            return str + FriendlyFileExtension;
        }
    }
}
