/*
 * Holds a snapshot of one file's metadata taken at scan time, plus mutable fields that the
 * archiving steps fill in: whether the file was deleted, which zip holds it, and its entry name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.IO;

namespace Lannoto.Common.Utils.Archiving
{
    public class FileDetail
    {
        public static readonly Type ClassType = typeof(FileDetail);

        public readonly string FullName;
        public readonly string Name;
        public readonly string Folder;
        public readonly string BaseFolder;
        public readonly DateTime LastWriteTimeUtc;
        public readonly long Length;

        public bool IsDeleted;
        public string RelativePath;
        public string ZipPath;
        public FileInfo CompressedInfo;

        public FileDetail(FileInfo fileInfo, string relativeTo)
        {
            this.BaseFolder = relativeTo;
            this.Folder = fileInfo.DirectoryName;
            this.FullName = fileInfo.FullName;
            this.Name = fileInfo.Name;
            this.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;
            this.Length = fileInfo.Length;
            // This value becomes the zip entry name. When there is no base folder, the bare file
            // name is used and the entry loses its subfolders.
            this.RelativePath = relativeTo == null ? fileInfo.Name : Paths.MakeRelative(fileInfo.FullName, relativeTo);
        }

        public IEnumerable<string> GetAncestorDirectoriesExcludingBase()
        {
            var dir = new DirectoryInfo(this.Folder);
            var baseFolder = new DirectoryInfo(this.BaseFolder);
            // Walks upward from the file's folder, yielding each directory until it reaches the
            // base. For example, with base C:\logs and folder C:\logs\a\b it yields C:\logs\a\b
            // and then C:\logs\a. A file directly in the base yields nothing.
            while (dir.FullName != baseFolder.FullName && dir.FullName.StartsWith(baseFolder.FullName))
            {
                yield return dir.FullName;
                dir = dir.Parent;
            }
        }

        public bool Delete()
        {
            if (this.IsDeleted)
            {
                return false;
            }

            Tracer.Debug($"Delete {this}", ClassType, nameof(this.Delete));

            // IsDeleted is set only after this call returns, so a failed delete leaves the file
            // open to another attempt.
            File.Delete(this.FullName);

            this.IsDeleted = true;

            return true;
        }

        public override string ToString()
        {
            // The K specifier appends Z because the last-write time is in UTC.
            return $"{this.RelativePath} ({this.LastWriteTimeUtc.ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ssK")})";
        }
    }
}
