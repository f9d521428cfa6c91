/*
 * Manages the cluster kind of name marker file: a text file in a directory whose name ends in
 * ".details_cluster.dat". Each write first deletes every top-level file with this suffix, so a
 * write leaves just the new marker of this suffix in that directory.
 */
using System.IO;
using Lannoto.Base.IO;

namespace Lannoto.Providers.BackupData.Helpers
{
    public static class ClusterFriendlyFilesMoverHelpers
    {
        public static string FriendlyFileExtension
        {
            get { return ".details_cluster.dat"; }
        }

        /// <summary>
        /// Searches only the top level of location. The returned count is the number of files
        /// matched, whatever SafeDelete did with each one.
        /// </summary>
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
            var content = lines == null ? string.Empty : string.Join(System.Environment.NewLine, lines);
            Lannoto.Base.IO.TextWriter.WriteAllText(path, content);
        }

        public static string AppendFriendlyFileExtension(string str)
        {
            return str + FriendlyFileExtension;
        }
    }
}
