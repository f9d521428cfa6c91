namespace Lannoto.Base.Utilities.FileSystem
{
    /// <summary>
    /// Windows path helpers for the trailing backslash of a folder path.
    /// </summary>
    public static class FileUtilities
    {
        /// <summary>
        /// The path with one trailing backslash; an empty or null path stays as it is.
        /// </summary>
        public static string AddFinalSlashToPath(string path)
        {
            if (string.IsNullOrEmpty(path) || path.EndsWith("\\"))
                return path;
            return path + "\\";
        }

        /// <summary>
        /// The path without trailing backslashes, except that a drive root keeps its own
        /// ("C:\" stays "C:\").
        /// </summary>
        public static string RemoveFinalSlashFromPath(this string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            string trimmed = path.TrimEnd('\\');
            if (trimmed.Length == 2 && trimmed[1] == ':')
                return trimmed + "\\";
            return trimmed;
        }
    }
}
