/*
 * Manages the plain ".details.dat" name marker, which FriendlyFilesMover uses for virtual
 * machines. A write deletes every top-level file with that suffix in the directory and then writes
 * the given lines, joined by the platform newline, under a name that AppendFriendlyFileExtension
 * gives the same suffix, so the next clear finds it.
 */
using System.IO;
using Lannoto.Base.IO;

namespace Lannoto.Providers.BackupData.Helpers
{
    public static class FriendlyFilesMoverHelpers
    {
        public static string FriendlyFileExtension
        {
            get
            {
                return ".details.dat";
            }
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
            DeleteFriendlyFiles(fileLocation);
            var path = Path.Combine(fileLocation, fileName);
            // A null lines array writes an empty file.
            var content = lines == null ? string.Empty : string.Join(System.Environment.NewLine, lines);
            Lannoto.Base.IO.TextWriter.WriteAllText(path, content);
        }

        public static string AppendFriendlyFileExtension(string str)
        {
            return str + FriendlyFileExtension;
        }
    }
}
