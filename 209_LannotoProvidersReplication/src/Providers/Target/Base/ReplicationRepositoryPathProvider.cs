/*
 * Builds the on-disk layout of a replication repository under a base path. Everything lives in
 * BasePath\VMB9R. Replicated data sits under Data\<customer>\<cluster>\<vm>, with ids trimmed and
 * upper-cased, and each VM folder holds a database file, extra details, and subfolders for config,
 * disk chains and mappings. Most path methods come in pairs: one takes the three id strings and
 * one takes a VmIdentifier and forwards its fields. Versioned names start with a UTC timestamp.
 * ConfigPathMappings pairs each replicated file's chain path with the path the Hyper-V restore
 * helper gives it inside the version's config folder, and ConfigPath looks up one file in those
 * pairs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Base.Utilities.String;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Providers.Deduplication;
using Lannoto.Providers.Replication.Data;
using Lannoto.Store.Contracts;
using Lannoto.Store.Ground.Providers;
using Lannoto.Vmb.SharedContracts.Data.Jobs.OperationParameters;

namespace Lannoto.Providers.Replication.Providers.Target.Base
{
    public class ReplicationRepositoryPathProvider
    {
        private const string SubFolder = "VMB9R";
        private const string ReplicationDbFilename = "Replication.altdb";
        private const string ExtraDetailsFilename = "ExtraDetails.altj";

        private const string ReplicationDataName = "Data";
        private const string ConfigFolderName = "ConfigData";
        private const string ChainFolderName = "DiskData";
        private const string MappingFolderName = "Mappings";
        private const string UserDataName = "ReplicatedVms";

        private const string IdentifierExtension = ".ident";
        public const string ParentDeltaExtension = ".parentdelta";
        public const string MakeLiveDeltaExtension = ".mklivedelta";
        public const string DeltaExtension = ".delta";
        private const string VmNameDetailsExtension = ".details.dat";

        /// <summary>
        /// BasePath is the sanitized constructor argument; RepositoryPath is BasePath combined with
        /// VMB9R.
        /// </summary>
        public readonly string BasePath;
        public readonly string RepositoryPath;

        /// <summary>
        /// Trims whitespace and returns a drive root such as C:\ unchanged. Otherwise it strips
        /// trailing separators of both kinds until the string stops changing.
        /// </summary>
        public static string SanitizePath(string path)
        {
            if (path == null) throw new ArgumentNullException("path");
            path = path.Trim();
            var root = Directory.GetDirectoryRoot(path);
            if (string.Equals(path, root, StringComparison.OrdinalIgnoreCase)) return path;
            string sanitized;
            // Example on Windows: "D:\Repo\\/" loses the slash on the first pass, both backslashes
            // on the second, and stays "D:\Repo" on the third, which ends the loop.
            do
                path =
                    (sanitized = path)
                        .TrimEnd(Path.DirectorySeparatorChar).TrimEnd(Path.AltDirectorySeparatorChar);
            while (!string.Equals(path, sanitized));

            // Rejects input that is left empty once the separators are trimmed.
            if (string.IsNullOrEmpty(path)) throw new ArgumentNullException("path");

            return sanitized;
        }

        internal ReplicationRepositoryPathProvider(string basePath)
        {
            BasePath = SanitizePath(basePath);
            RepositoryPath = Path.Combine(BasePath, SubFolder);
        }

        /// <summary>
        /// Makes ids case-insensitive on disk: " c1 " becomes "C1". Null, empty or whitespace ids
        /// throw.
        /// </summary>
        private static string SanitizeId(string id)
        {
            if (string.IsNullOrWhiteSpace(id)) throw new ArgumentNullException("id");
            return id.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Only names that IsFileHyperVDisk accepts may be stored as a chain.
        /// </summary>
        public static bool IsChainAllowedForFile(string name)
        {
            return SourceFileTypes.IsFileHyperVDisk(name);
        }

        public string UserDataPath
        {
            get { return Path.Combine(RepositoryPath, UserDataName); }
        }

        /// <summary>
        /// The customer name is used as given, without SanitizeId, and lives under ReplicatedVms
        /// rather than Data.
        /// </summary>
        public string CustomerUserDataPath(string customerName)
        {
            return Path.Combine(UserDataPath, customerName);
        }


        /// <summary>
        /// Example: with base D:\Repo and customer "c1", the result is D:\Repo\VMB9R\Data\C1.
        /// </summary>
        public string CustomerPath(string customerId)
        {
            return Path.Combine(ReplicationDataPath, SanitizeId(customerId));
        }

        public string CustomerPath(VmIdentifier vm)
        {
            return CustomerPath(vm.CustomerId);
        }

        public string ClusterPath(string customerId, string clusterId)
        {
            return Path.Combine(CustomerPath(customerId), SanitizeId(clusterId));
        }

        public string ClusterPath(VmIdentifier vm)
        {
            return ClusterPath(vm.CustomerId, vm.ClusterId);
        }

        public string VmPath(string customerId, string clusterId, string vmId)
        {
            return Path.Combine(ClusterPath(customerId, clusterId), SanitizeId(vmId));
        }

        public string VmPath(VmIdentifier vm)
        {
            return VmPath(vm.CustomerId, vm.ClusterId, vm.VmId);
        }

        /// <summary>
        /// The VM name passes through SanitizeFilename, and ".details.dat" is appended, so each
        /// name gets its own file in the VM folder.
        /// </summary>
        public string VmDetailsPath(string customerId, string clusterId, string vmId, string vmName)
        {
            return Path.Combine(VmPath(customerId, clusterId, vmId),
                Lannoto.Store.Foundation.Providers.Utils.OperationHelpers.SanitizeFilename(vmName) + VmNameDetailsExtension);
        }

        public string VmDetailsPath(VmIdentifier vm, string vmName)
        {
            return VmDetailsPath(vm.CustomerId, vm.ClusterId, vm.VmId, vmName);
        }


        public string ReplicationDataPath
        {
            get { return Path.Combine(RepositoryPath, ReplicationDataName); }
        }

        public string VmDbPath(string customerId, string clusterId, string vmId)
        {
            return Path.Combine(VmPath(customerId, clusterId, vmId), ReplicationDbFilename);
        }

        public string VmDbPath(VmIdentifier vm)
        {
            return VmDbPath(vm.CustomerId, vm.ClusterId, vm.VmId);
        }

        public string ConfigRootFolder(string customerId, string clusterId, string vmId)
        {
            return Path.Combine(VmPath(customerId, clusterId, vmId), ConfigFolderName);
        }

        public string ConfigRootFolder(VmIdentifier vm)
        {
            return ConfigRootFolder(vm.CustomerId, vm.ClusterId, vm.VmId);
        }

        public string MappingRootFolder(string customerId, string clusterId, string vmId)
        {
            return Path.Combine(VmPath(customerId, clusterId, vmId), MappingFolderName);
        }

        public string MappingRootFolder(VmIdentifier vm)
        {
            return MappingRootFolder(vm.CustomerId, vm.ClusterId, vm.VmId);
        }

        public string ChainRootFolder(string customerId, string clusterId, string vmId)
        {
            return Path.Combine(VmPath(customerId, clusterId, vmId), ChainFolderName);
        }

        public string ChainRootFolder(VmIdentifier vm)
        {
            return ChainRootFolder(vm.CustomerId, vm.ClusterId, vm.VmId);
        }

        /// <summary>
        /// Each file's chain folder is named by its id in invariant-culture decimal, for example
        /// DiskData\42.
        /// </summary>
        public string FileChainPath(string customerId, string clusterId, string vmId, ulong fileId)
        {
            return Path.Combine(ChainRootFolder(customerId, clusterId, vmId),
                fileId.ToString(CultureInfo.InvariantCulture));
        }

        public string FileChainPath(VmIdentifier vm, ulong fileId)
        {
            return FileChainPath(vm.CustomerId, vm.ClusterId, vm.VmId, fileId);
        }

        public string FileChainVersionPath(string customerId, string clusterId, string vmId, ulong fileId,
            DateTime version, string filename)
        {
            return Path.Combine(FileChainPath(customerId, clusterId, vmId, fileId),
                FileChainVersionFilename(version, filename));
        }

        public string FileChainVersionPath(VmIdentifier vm, ulong fileId, DateTime version, string filename)
        {
            return FileChainVersionPath(vm.CustomerId, vm.ClusterId, vm.VmId, fileId, version, filename);
        }

        /// <summary>
        /// Same name as FileChainVersionPath with ".ident" appended.
        /// </summary>
        public string FileChainVersionIdentifierPath(string customerId, string clusterId, string vmId, ulong fileId,
            DateTime version, string filename)
        {
            return Path.Combine(FileChainPath(customerId, clusterId, vmId, fileId),
                FileChainVersionFilename(version, filename)) + IdentifierExtension;
        }

        public string FileChainVersionIdentifierPath(VmIdentifier vm, ulong fileId, DateTime version, string filename)
        {
            return FileChainVersionIdentifierPath(vm.CustomerId, vm.ClusterId, vm.VmId, fileId, version, filename);
        }

        /// <summary>
        /// Same name as FileChainVersionPath with ".old" appended.
        /// </summary>
        public string FileChainVersionPathOld(string customerId, string clusterId, string vmId, ulong fileId,
            DateTime version, string filename)
        {
            return Path.Combine(FileChainPath(customerId, clusterId, vmId, fileId),
                FileChainVersionFilename(version, filename)) + ".old";
        }

        public string FileChainVersionPathOld(VmIdentifier vm, ulong fileId, DateTime version, string filename)
        {
            return FileChainVersionPathOld(vm.CustomerId, vm.ClusterId, vm.VmId, fileId, version, filename);
        }

        /// <summary>
        /// Each version gets its own timestamp-named folder under ConfigData.
        /// </summary>
        public string ConfigFolder(string customerId, string clusterId, string vmId, DateTime version)
        {
            return Path.Combine(ConfigRootFolder(customerId, clusterId, vmId), FormatDateTime(version));
        }

        public string ConfigFolder(VmIdentifier vm, DateTime version)
        {
            return ConfigFolder(vm.CustomerId, vm.ClusterId, vm.VmId, version);
        }

        /// <summary>
        /// Matches filename, ignoring case, against each mapping's third item, the full file
        /// identifier. It returns that mapping's second item, the restore destination, and throws
        /// if no file matches.
        /// </summary>
        public string ConfigPath(string customerId, string clusterId, string vmId, DateTime version, string filename,
            ReplicationFile[] files, IHyperVSharedRestoreOperations hyperVRestoreOperations,
            bool chain)
        {
            // ConfigPathMappings yields lazily, so FirstOrDefault stops computing destinations at
            // the first match.
            var mapping =
                ConfigPathMappings(new VmIdentifier(customerId, clusterId, vmId), version, files,
                        hyperVRestoreOperations, chain)
                    .FirstOrDefault(x => string.Equals(x.Item3, filename, StringComparison.OrdinalIgnoreCase));
            if (mapping != null) return mapping.Item2;
            throw new Exception("config path could not be calculated");
        }

        public string ConfigPath(VmIdentifier vm, DateTime version, string filename, ReplicationFile[] files,
            IHyperVSharedRestoreOperations hyperVRestoreOperations,
            bool chain)
        {
            return ConfigPath(vm.CustomerId, vm.ClusterId, vm.VmId, version, filename, files, hyperVRestoreOperations,
                chain);
        }

        public string MappingPath(string customerId, string clusterId, string vmId, DateTime version, bool isMilestone)
        {
            return Path.Combine(MappingRootFolder(customerId, clusterId, vmId),
                MappingFileName(customerId, clusterId, vmId, version, isMilestone));
        }

        public string MappingPath(VmIdentifier vm, DateTime version, bool isMilestone)
        {
            return MappingPath(vm.CustomerId, vm.ClusterId, vm.VmId, version, isMilestone);
        }

        /// <summary>
        /// VirtualMachineIdentifier takes the ids in the order vm, cluster, customer, the reverse
        /// of this method's parameters.
        /// </summary>
        public string MappingFileName(string customerId, string clusterId, string vmId, DateTime version,
            bool isMilestone)
        {
            return MappingDatabaseHelper.GetMappingFileName(
                new VirtualMachineIdentifier(vmId, clusterId, customerId),
                version, true, isMilestone);
        }

        /// <summary>
        /// Produces "Map&lt;timestamp&gt;.altdb.altc.crc" in the Mappings folder.
        /// </summary>
        public string MappingCrcPath(string customerId, string clusterId, string vmId, DateTime version)
        {
            return Path.Combine(MappingRootFolder(customerId, clusterId, vmId), MappingCrcFilename(version) + ".crc");
        }

        public string MappingCrcPath(VmIdentifier vm, DateTime version)
        {
            return MappingCrcPath(vm.CustomerId, vm.ClusterId, vm.VmId, version);
        }

        public string ExtraDetailsPath(string customerId, string clusterId, string vmId)
        {
            return Path.Combine(VmPath(customerId, clusterId, vmId), ExtraDetailsFilename);
        }

        public string ExtraDetailsPath(VmIdentifier vm)
        {
            return ExtraDetailsPath(vm.CustomerId, vm.ClusterId, vm.VmId);
        }


        /// <summary>
        /// Writes the value as yyyyMMddTHHmmssZ with zero padding. Fractions of a second are
        /// dropped, and the Z is written whatever the value's Kind.
        /// </summary>
        public static string FormatDateTime(DateTime d)
        {
            return string.Format("{0:0000}{1:00}{2:00}T{3:00}{4:00}{5:00}Z", d.Year, d.Month, d.Day, d.Hour, d.Minute,
                d.Second);
        }

        public string MappingCrcFilename(DateTime version)
        {
            // Callers must pass a UTC, non-default version; anything else throws.
            if (version == default(DateTime) || version.Kind != DateTimeKind.Utc)
                throw new ArgumentException("version");
            return ("Map" + FormatDateTime(version)) + ".altdb.altc";
        }

        /// <summary>
        /// Strips any directory part and cuts the name before the last dot to 50 characters,
        /// keeping the extension. A 60-character base name with ".vhdx" becomes its first 50
        /// characters plus ".vhdx". A name with no dot is not shortened. The result is
        /// "&lt;timestamp&gt;-&lt;name&gt;", or just the timestamp when the name is empty.
        /// </summary>
        public string FileChainVersionFilename(DateTime version, string filename)
        {
            if (version == default(DateTime) || version.Kind != DateTimeKind.Utc)
                throw new ArgumentException("version");
            if (filename == null) throw new ArgumentNullException("filename");
            filename = filename.Trim();
            filename = Path.GetFileName(filename);
            var index = filename.LastIndexOf('.');
            if (index >= 0)
            {
                var name = filename.Substring(0, index);
                if (name.Length > 50) name = name.Substring(0, 50);
                name = name + filename.Substring(index);
                filename = name;
            }
            return filename.Length > 0 ? FormatDateTime(version) + "-" + filename : FormatDateTime(version);
        }

        /// <summary>
        /// Works on a clone, so the caller's array keeps its order. In one insertion pass, the XML
        /// file named after the VM GUID moves to index 0, and every other XML file moves back to
        /// just after the nearest XML file before it.
        /// </summary>
        private ReplicationFile[] SortFilesFor2012(ReplicationFile[] files, Guid vmGuid)
        {
            files = (ReplicationFile[])files.Clone();
            var mainVmXmlName = vmGuid.ToString("D") + ".XML";
            for (var i = 1; i < files.Length; i++)
            {
                var thisFile = files[i];
                var name = Path.GetFileName(thisFile.Identifier);
                // Example: with VM GUID G, [a.vhdx, b.xml, G.xml] becomes [b.xml, a.vhdx, G.xml]
                // at i=1 and then [G.xml, b.xml, a.vhdx] at i=2.
                if (string.Equals(Path.GetExtension(name), ".XML", StringComparison.OrdinalIgnoreCase))
                {
                    if (string.Equals(mainVmXmlName, name, StringComparison.OrdinalIgnoreCase))
                    {
                        for (var k = i - 1; k >= 0; k--) files[k + 1] = files[k];
                        files[0] = thisFile;
                    }
                    else
                        for (var k = i - 1; k >= 0; k--)
                        {
                            var prevFile = files[k];
                            if (
                                string.Equals(Path.GetExtension(Path.GetFileName(prevFile.Identifier)), ".XML",
                                    StringComparison.OrdinalIgnoreCase)) break;
                            files[k + 1] = prevFile;
                            files[k] = thisFile;
                        }
                }
            }
            return files;
        }

        /// <summary>
        /// Yields (chain version path, restore destination, identifier) for each file after
        /// sorting. GetDestFile receives the caller's substitutions, newGuid and defaultGuid.
        /// </summary>
        public System.Collections.Generic.IEnumerable<Tuple<string, string, string>> ConfigPathMappings(
            VmIdentifier vm, DateTime version, ReplicationFile[] files, IHyperVSharedRestoreOperations hyperVRestoreOperations, Guid newGuid, string defaultGuid,
            System.Collections.Generic.SortedList<string, string> substitutions)
        {
            var configPath = ConfigFolder(vm, version);
            // Guid.Parse throws if the VM id is not a GUID; the "D" form is compared ignoring
            // case.
            files = SortFilesFor2012(files, Guid.Parse(vm.VmId));
            foreach (
                var i in
                    files)
                yield return Tuple.Create(FileChainVersionPath(vm, i.FileId, version, Path.GetFileName(i.Identifier)),
                    hyperVRestoreOperations.GetDestFile(new RestoreParameters
                    {
                        MainRestorePath = configPath + '\\',
                        VhdRestorePath = configPath
                    },
                        substitutions,
                        i.Identifier, i.Identifier,
                        newGuid.ToString("D"),
                        defaultGuid, false), i.Identifier);
        }

        /// <summary>
        /// Yields 4-tuples that add FileSourcePath. With chain set, files keep their given order
        /// and go through GetDestFile2016. Otherwise they are sorted and go through GetDestFile,
        /// with the VM id passed as both GUIDs.
        /// </summary>
        public IEnumerable<Tuple<string, string, string, string>> ConfigPathMappings(VmIdentifier vm, DateTime version,
            ReplicationFile[] files, IHyperVSharedRestoreOperations hyperVRestoreOperations,
            bool chain)
        {
            var configPath = ConfigFolder(vm, version);
            // One empty SortedList is created per enumeration and passed to every destination call
            // made during it.
            var restoreFileMappings = new System.Collections.Generic.SortedList<string, string>();
            if (chain)
                foreach (var i in files)
                    yield return
                        Tuple.Create(
                            FileChainVersionPath(vm, i.FileId, version, Path.GetFileName(i.Identifier)),
                            hyperVRestoreOperations.GetDestFile2016(new RestoreParameters
                            {
                                MainRestorePath = configPath + '\\',
                                VhdRestorePath = configPath
                            },
                                restoreFileMappings,
                                i.Identifier, i.Identifier),
                            i.Identifier, i.FileSourcePath);
            else
            {
                // Only this branch reorders files, so the chain branch keeps the caller's order.
                files = SortFilesFor2012(files, Guid.Parse(vm.VmId));
                var defaultGuid = vm.VmId;
                foreach (
                    var i in
                        files)
                    yield return Tuple.Create(
                        FileChainVersionPath(vm, i.FileId, version, Path.GetFileName(i.Identifier)),
                        hyperVRestoreOperations.GetDestFile(new RestoreParameters
                        {
                            MainRestorePath = configPath + '\\',
                            VhdRestorePath = configPath
                        },
                            restoreFileMappings,
                            i.Identifier, i.Identifier,
                            defaultGuid,
                            defaultGuid, true), i.Identifier, i.FileSourcePath);
            }
        }
    }
}
