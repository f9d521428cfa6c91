/*
 * Classifies files by extension and answers yes/no questions about them. GetFileType maps the
 * extension, ignoring case, to an internal FileType value; unknown extensions and names with no
 * extension become TypeOther. Nearly every public predicate calls GetFileType and tests for a set
 * of those values. IsPassthroughDisk tests the start of the path instead. IsBackupFileExcluded
 * combines the type check with a VM's backup settings.
 */
using Lannoto.Contracts.Data.Config;
using System.IO;
using System.Linq;
using Lannoto.Contracts.Data.DataTransfer;

namespace Lannoto.Contracts.Data.DataTransfer
{
    public static class SourceFileTypes
    {
        /// <summary>
        /// The extensions GetFileType recognises. TypeOther stands for anything unlisted, including
        /// names with no extension.
        /// </summary>
        internal enum FileType
        {
            TypeXml,
            TypeConfig,
            TypeHvConfig,
            TypeHvRuntime,
            TypeVsv,
            TypeBin,
            TypeIso,
            TypeVhd,
            TypeAvhd,
            TypeVhdx,
            TypeAvhdx,
            TypeVmdk,
            TypeOther,
            TypeVfd,
            TypeVmgs,
            TypeVhdpmem,
        }
        internal static FileType GetFileType(string fileName)
        {
            // Path.GetExtension returns the last dot and what follows it: "disk.avhdx" gives
            // ".avhdx" and "a.b.vhd" gives ".vhd". A null name gives null, which the next check
            // turns into TypeOther.
            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
                return FileType.TypeOther;
            // ToLower lets "DISK.VHDX" match ".vhdx". The lowering uses the current culture.
            switch (extension.ToLower())
            {
                case ".xml":
                    return FileType.TypeXml;
                case ".cfg":
                    return FileType.TypeConfig;
                case ".vsv":
                    return FileType.TypeVsv;
                case ".bin":
                    return FileType.TypeBin;
                case ".iso":
                    return FileType.TypeIso;
                case ".vhd":
                    return FileType.TypeVhd;
                case ".avhd":
                    return FileType.TypeAvhd;
                case ".vhdx":
                    return FileType.TypeVhdx;
                case ".avhdx":
                    return FileType.TypeAvhdx;
                case ".vmdk":
                    return FileType.TypeVmdk;
                case ".vmcx":
                    return FileType.TypeHvConfig;
                case ".vmrs":
                    return FileType.TypeHvRuntime;
                case ".vfd":
                    return FileType.TypeVfd;
                case ".vmgs":
                    return FileType.TypeVmgs;
                case ".vhdpmem":
                    return FileType.TypeVhdpmem;
                default:
                    return FileType.TypeOther;
            }
        }

        /// <summary>
        /// True for the five disk image types, including .vmdk. IsFileChangeBlockTrackable leaves
        /// .vmdk out.
        /// </summary>
        public static bool IsFileDeltaType(string fileName)
        {
            switch (GetFileType(fileName))
            {
                case FileType.TypeVhd:
                case FileType.TypeAvhd:
                case FileType.TypeVhdx:
                case FileType.TypeAvhdx:
                case FileType.TypeVmdk:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Same set as IsFileHyperVDisk: .vhd, .avhd, .vhdx and .avhdx.
        /// </summary>
        public static bool IsFileChangeBlockTrackable(string fileName)
        {
            switch (GetFileType(fileName))
            {
                case FileType.TypeVhd:
                case FileType.TypeAvhd:
                case FileType.TypeVhdx:
                case FileType.TypeAvhdx:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Only .avhd and .avhdx count; plain .vhd and .vhdx return false.
        /// </summary>
        public static bool IsHyperVDifferencingDisk(string fileName)
        {
            var ft = GetFileType(fileName);
            return ft == FileType.TypeAvhd || ft == FileType.TypeAvhdx;
        }

        /// <summary> Determines whether the given <paramref name="fileName"/> is a virtual hard disk. </summary>
        /// <returns> <c>true</c> if the file extension is one of ".vhd", ".avhd", ".vhdx", ".avhdx" </returns>
        public static bool IsFileHyperVDisk(string fileName)
        {
            switch (GetFileType(fileName))
            {
                case FileType.TypeVhd:
                case FileType.TypeAvhd:
                case FileType.TypeVhdx:
                case FileType.TypeAvhdx:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsFileVmwareDisk(string fileName)
        {
            var ft = GetFileType(fileName);
            return ft == FileType.TypeVmdk;
        }

        /// <summary>
        /// Covers the same five extensions as IsFileDeltaType.
        /// </summary>
        public static bool IsFileVmDisk(string fileName)
        {
            return IsFileHyperVDisk(fileName) || IsFileVmwareDisk(fileName);
        }

        /// <summary>
        /// Only .cfg. IsConfigFile also accepts this extension.
        /// </summary>
        public static bool IsVmwareConfigFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeConfig;
        }

        /// <summary>
        /// .xml, .cfg and .vmcx count; .vmrs and .vmgs do not.
        /// </summary>
        public static bool IsConfigFile(string fileName)
        {
            return
                GetFileType(fileName) == FileType.TypeXml ||
                GetFileType(fileName) == FileType.TypeConfig ||
                GetFileType(fileName) == FileType.TypeHvConfig;
        }

        public static bool IsIsoFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeIso;
        }

        public static bool IsVirtualFloppyFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeVfd;
        }

        /// <summary>
        /// A file is excluded when it is an .iso and the VM's settings turn ISO backup off. It is
        /// also excluded when its whole path equals an entry of ExcludedVirtualDiskList, ignoring
        /// case. An .iso with BackupIsos on still goes on to the list check.
        /// </summary>
        public static bool IsBackupFileExcluded(VirtualMachine vm, string sourceFilePath)
        {
            if (SourceFileTypes.GetFileType(sourceFilePath) == FileType.TypeIso)
                if (!vm.BackupSettings.BackupIsos)
                    return true;
            // The comparison is on the full string. So "C:\VMs\a.vhdx" matches "c:\vms\A.VHDX",
            // but a different spelling of the same location does not.
            return vm.BackupSettings.ExcludedVirtualDiskList.Any(
                excludedFile => excludedFile.Equals(sourceFilePath, System.StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Looks at the path's prefix, not its extension, and compares it against four prefixes
        /// ignoring case. For example, "scsi0" returns true whatever follows it.
        /// </summary>
        public static bool IsPassthroughDisk(string path)
        {
            return path.StartsWith("USBSTOR", System.StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("IDE", System.StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("SCSI", System.StringComparison.OrdinalIgnoreCase)
                || path.StartsWith("MPIO", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// .vmrs, .vsv and .bin count as runtime files. .vmgs is tested separately by
        /// IsVmStateFile.
        /// </summary>
        public static bool IsRuntimeFile(string fileName)
        {
            switch (GetFileType(fileName))
            {
                case FileType.TypeHvRuntime:
                case FileType.TypeVsv:
                case FileType.TypeBin:
                    return true;
                default:
                    return false;
            }
        }

        public static bool IsVmStateFile(string filename)
        {
            return GetFileType(filename) == FileType.TypeVmgs;
        }

        /// <summary>Determines whether the file is a Hyper-V (2016 or later) config, runtime or memory state file.</summary>
        public static bool IsHyperV2016OrLaterVmFile(string fileName)
        {
            // .vmcx, .vmrs and .vmgs count; .vsv and .bin do not.
            var ft = GetFileType(fileName);
            return ft == FileType.TypeHvConfig || ft == FileType.TypeHvRuntime || ft == FileType.TypeVmgs;
        }

        /// <summary>
        /// Only .vhd and .avhd; the .vhdx and .avhdx types return false.
        /// </summary>
        public static bool IsHyperVLegacyVHD(string fileName)
        {
            var ft = GetFileType(fileName);
            return ft == FileType.TypeVhd || ft == FileType.TypeAvhd;
        }

        /// <summary>
        /// .vhdpmem has its own type, so none of the disk predicates above include it.
        /// </summary>
        public static bool IsVhdpmemFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeVhdpmem;
        }
    }
}
