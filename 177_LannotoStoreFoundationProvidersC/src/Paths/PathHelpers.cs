/*
 * Shared string helpers that build and split storage paths with '/' as separator on any platform.
 * They also turn realm ids and entity identifiers into the name parts the path providers use.
 * Combine and the Get... path helpers work only on the strings they are given; a trailing '/' is
 * what marks a path as a directory.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using Lannoto.Common.Utils.IO;
using Lannoto.Store.Contracts;

namespace Lannoto.Store.Foundation.Providers.Common.Paths
{
    public static class PathHelpers
    {
        public static string FixLongPath(this string path)
        {
            if (path == null)
                return null;

            return LongPaths.Fix(path);
        }

        /// <summary>
        /// A separator is added only when the text so far does not end in one and the next part
        /// does not start with one; empty parts add nothing. Example: "root", "RM" gives "root/RM",
        /// and "a/", "b" gives "a/b".
        /// </summary>
        public static string Combine(char directorySeparator, params string[] args)
        {
            var result = new StringBuilder();
            foreach (var newPart in args)
            {
                if (result.Length > 0
                    && result[result.Length - 1] != directorySeparator
                    && newPart.Length > 0
                    && newPart[0] != directorySeparator)
                    result.Append(directorySeparator);

                result.Append(newPart);
            }
            return result.ToString();
        }

        public static string Combine(params string[] args)
        {
            return Combine('/', args);
        }

        /// <summary>
        /// Returns the text after the last '/', or the whole string if it has none; a path ending
        /// in '/' gives an empty string.
        /// </summary>
        public static string GetFilename(string path)
        {
            return path.Substring(path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Returns the last segment, ignoring one trailing '/': "a/b/c" and "a/b/c/" both give "c",
        /// and a path with no '/' comes back whole.
        /// </summary>
        public static string GetDirectoryName(string path)
        {
            var lastPathSeparator = path.LastIndexOf('/');
            if (lastPathSeparator == -1)
                return path;

            if (lastPathSeparator < path.Length - 1)
                return path.Substring(lastPathSeparator + 1);

            var trimmedPath = path.Substring(0, path.Length - 1);
            return trimmedPath.Substring(trimmedPath.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Returns the part up to and including the last '/', so "a/b/c.txt" gives "a/b/". A path
        /// with no '/', or whose first '/' is its last character, such as "a/", comes back
        /// unchanged.
        /// </summary>
        public static string GetDirectory(string path)
        {
            var lastPathSeparator = path.IndexOf('/');
            if (lastPathSeparator < 0 || lastPathSeparator == path.Length - 1)
                return path;

            return path.Substring(0, path.LastIndexOf('/') + 1);
        }

        /// <summary>
        /// Drops one trailing '/', then cuts after the last remaining '/': "a/b/c/" and "a/b/c"
        /// both give "a/b/", and a single segment gives an empty string.
        /// </summary>
        public static string GetParentDir(string path)
        {
            var lastPathSeparator = path.LastIndexOf('/');
            var trimmedPath = lastPathSeparator == path.Length - 1 ? path.Substring(0, lastPathSeparator) : path;
            return trimmedPath.Substring(0, trimmedPath.LastIndexOf('/') + 1);
        }

        public static string NormalizePath(this string path)
        {
            return path.Replace(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// Example: "root/a/b" against base "root" gives "a/b", with the joining '/' removed. A
        /// path equal to the base comes back whole rather than empty.
        /// </summary>
        public static string ToRelativePath(this string path, string basePath)
        {
            if (path.IndexOf(basePath) != 0)
            {
                throw new InvalidOperationException("Path does not start with provided base");
            }

            if (path.Length > basePath.Length)
            {
                int startIndex = path[basePath.Length] == '/'
                    ? basePath.Length + 1
                    : basePath.Length;
                return path.Substring(startIndex);
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// A null customer id is written as Default, and an explicit empty or Default id in any
        /// letter case is rejected, so a Default part always means no customer id. Example: a
        /// virtual machine with no customer id, cluster c1 and machine m1 gives "Default_c1_m1".
        /// Physical and endpoint machines have no cluster part.
        /// </summary>
        public static string GetEntityName(EntityIdentifier entity)
        {
            switch (entity.EntityType)
            {
                case EntityIdentifier.EntityTypes.VirtualMachine:
                    var vm = (VirtualMachineIdentifier) entity;
                    if (vm.CustomerId != null && (vm.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(vm.CustomerId, "Default")))
                        throw new ArgumentException("Invalid customer ID value: " + vm.CustomerId, nameof(entity));
                    if (String.IsNullOrEmpty(vm.ClusterId))
                        throw new ArgumentException("Cluster ID is required", nameof(entity));
                    if (String.IsNullOrEmpty(vm.MachineId))
                        throw new ArgumentException("VM ID is required", nameof(entity));
                    return string.Format("{0}_{1}_{2}", SanitizeCustomerId(vm.CustomerId), vm.ClusterId, vm.MachineId);

                case EntityIdentifier.EntityTypes.PhysicalMachine:
                    var pm = (PhysicalMachineIdentifier) entity;
                    if (pm.CustomerId != null && (pm.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(pm.CustomerId, "Default")))
                        throw new ArgumentException("Invalid customer ID value: " + pm.CustomerId, nameof(entity));
                    if (String.IsNullOrEmpty(pm.MachineId))
                        throw new ArgumentException("Machine ID is required", nameof(entity));
                    return string.Format("{0}_{1}", SanitizeCustomerId(pm.CustomerId), pm.MachineId);

                case EntityIdentifier.EntityTypes.EndPointMachine:
                    var epm = (EndPointMachineIdentifier)entity;
                    if (epm.CustomerId != null && (epm.CustomerId.Length == 0 || StringComparer.OrdinalIgnoreCase.Equals(epm.CustomerId, "Default")))
                        throw new ArgumentException("Invalid customer ID value: " + epm.CustomerId, nameof(entity));
                    if (String.IsNullOrEmpty(epm.MachineId))
                        throw new ArgumentException("Machine ID is required", nameof(entity));
                    return string.Format("{0}_{1}", SanitizeCustomerId(epm.CustomerId), epm.MachineId);

                default:
                    throw new NotSupportedException($"Entity type {entity.EntityType} not supported");
            }
        }

        /// <summary>
        /// The "N" format gives 32 hex digits with no hyphens; Guid.Empty throws.
        /// </summary>
        public static string GetRealmDirectoryName(Guid realmId)
        {
            if(realmId == Guid.Empty)
                throw new ArgumentException("Realm ID cannot be empty", nameof(realmId));
            
            return realmId.ToString("N");
        }

        /// <summary>
        /// Strips any run of trailing separators of either kind, '/' or the platform's own.
        /// </summary>
        public static string TrimDirectorySeparator(this string path)
        {
            return path.TrimEnd(Path.DirectorySeparatorChar, '/');
        }

        /// <summary>
        /// The invariant culture keeps digits and date parts in names the same on every machine.
        /// </summary>
        public static string FormatInvariant(string format, params object[] args)
        {
            return string.Format(CultureInfo.InvariantCulture, format, args);
        }

        private static string SanitizeCustomerId(string customerId) {
            return customerId == null ? "Default" : customerId;
        }

        /// <summary>
        /// An empty path counts as a directory; otherwise only a trailing '/' marks one.
        /// </summary>
        public static bool IsDirectoryPath(string path)
        {
            return path.Length == 0 || path[path.Length - 1] == '/';
        }
    }
}
