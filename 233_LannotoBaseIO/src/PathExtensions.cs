namespace Lannoto.Base.IO {
    /// <summary>
    /// Existence checks called on a path string, as FolderOp.Exists and FileOp.Exists.
    /// </summary>
    public static class PathExtensions {
        public static bool FolderExists(this string path) {
            return FolderOp.Exists(path);
        }

        public static bool FileExists(this string path) {
            return FileOp.Exists(path);
        }
    }
}
