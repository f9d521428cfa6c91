// Stands in for Microsoft.Owin.FileSystems: files under a folder on disk, for the static file server.
using System;
using System.IO;

namespace Microsoft.Owin.FileSystems
{
    public interface IFileInfo
    {
        string PhysicalPath { get; }
        bool IsDirectory { get; }
    }

    public interface IFileSystem
    {
        /// <summary>
        /// False when subpath ("/css/site.css") names nothing under the root, or leaves it.
        /// </summary>
        bool TryGetFileInfo(string subpath, out IFileInfo fileInfo);
    }

    public class PhysicalFileSystem : IFileSystem
    {
        readonly string root;

        public PhysicalFileSystem(string root)
        {
            this.root = Path.GetFullPath(root);
        }

        public bool TryGetFileInfo(string subpath, out IFileInfo fileInfo)
        {
            fileInfo = null;
            string path = Path.GetFullPath(Path.Combine(root, (subpath ?? string.Empty).TrimStart('/', '\\')));
            if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !(File.Exists(path) || Directory.Exists(path)))
            {
                return false;
            }
            fileInfo = new PhysicalFileInfo { PhysicalPath = path, IsDirectory = Directory.Exists(path) };
            return true;
        }

        sealed class PhysicalFileInfo : IFileInfo
        {
            public string PhysicalPath { get; set; }
            public bool IsDirectory { get; set; }
        }
    }
}
