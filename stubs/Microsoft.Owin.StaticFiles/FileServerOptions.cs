// Stands in for Microsoft.Owin.StaticFiles: serves the files of an IFileSystem, with default files for folders.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Owin.FileSystems;
using Microsoft.Owin.StaticFiles;

namespace Microsoft.Owin.StaticFiles
{
    /// <summary>
    /// Holds the options of the UseFileServer stub below, which answers GET and HEAD with the whole
    /// file and only Content-Type and Content-Length. It sends none of the ranges, ETag or
    /// Last-Modified of the real static file middleware.
    /// </summary>
    public class StaticFileOptions
    {
        public IFileSystem FileSystem { get; set; }

        /// <summary>
        /// Serve files whose extension has no known content type, as application/octet-stream.
        /// </summary>
        public bool ServeUnknownFileTypes { get; set; }
    }

    public class DefaultFilesOptions
    {
        public IList<string> DefaultFileNames { get; set; } = new List<string> { "index.html" };
    }

    public class FileServerOptions
    {
        public IFileSystem FileSystem { get; set; }
        public bool EnableDefaultFiles { get; set; }
        public StaticFileOptions StaticFileOptions { get; } = new StaticFileOptions();
        public DefaultFilesOptions DefaultFilesOptions { get; } = new DefaultFilesOptions();
    }
}

namespace Owin
{
    using AppFunc = Func<IDictionary<string, object>, Task>;

    public static class FileServerExtensions
    {
        /// <summary>
        /// A short map: any other extension counts as unknown here, though the real content type
        /// provider knows many more.
        /// </summary>
        static readonly Dictionary<string, string> ContentTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".html", "text/html" }, { ".htm", "text/html" }, { ".css", "text/css" }, { ".js", "application/javascript" },
            { ".json", "application/json" }, { ".png", "image/png" }, { ".jpg", "image/jpeg" }, { ".gif", "image/gif" },
            { ".svg", "image/svg+xml" }, { ".ico", "image/x-icon" }, { ".woff", "font/woff" }, { ".woff2", "font/woff2" },
            { ".ttf", "font/ttf" }, { ".txt", "text/plain" }, { ".map", "application/json" }
        };

        /// <summary>
        /// Answers GET and HEAD for files it finds; everything else goes on down the pipeline.
        /// </summary>
        public static IAppBuilder UseFileServer(this IAppBuilder builder, FileServerOptions options)
        {
            return builder.Use(new Func<AppFunc, AppFunc>(next => async env =>
            {
                string method = (string)env["owin.RequestMethod"];
                string path = (string)env["owin.RequestPath"];
                IFileSystem fileSystem = options.StaticFileOptions.FileSystem ?? options.FileSystem;
                if ((method != "GET" && method != "HEAD") || fileSystem == null || !fileSystem.TryGetFileInfo(path, out IFileInfo file))
                {
                    await next(env);
                    return;
                }
                if (file.IsDirectory)
                {
                    file = null;
                    if (options.EnableDefaultFiles)
                    {
                        foreach (string name in options.DefaultFilesOptions.DefaultFileNames)
                        {
                            if (fileSystem.TryGetFileInfo(path.TrimEnd('/') + "/" + name, out IFileInfo defaultFile) && !defaultFile.IsDirectory)
                            {
                                file = defaultFile;
                                break;
                            }
                        }
                    }
                }
                string extension = file == null ? null : Path.GetExtension(file.PhysicalPath);
                bool known = extension != null && ContentTypes.ContainsKey(extension);
                if (file == null || (!known && !options.StaticFileOptions.ServeUnknownFileTypes))
                {
                    await next(env);
                    return;
                }
                byte[] content = File.ReadAllBytes(file.PhysicalPath);
                var headers = (IDictionary<string, string[]>)env["owin.ResponseHeaders"];
                env["owin.ResponseStatusCode"] = 200;
                headers["Content-Type"] = new[] { known ? ContentTypes[extension] : "application/octet-stream" };
                headers["Content-Length"] = new[] { content.Length.ToString() };
                if (method == "GET")
                {
                    await ((Stream)env["owin.ResponseBody"]).WriteAsync(content, 0, content.Length);
                }
            }));
        }
    }
}
