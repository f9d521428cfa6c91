/*
 * Sorts virtual machine file names into FileType values by their extension and answers yes/no
 * questions about a name by checking which group its type falls in. GetFileType holds the only
 * mapping from extension to type. Every predicate except IsPassthroughDisk calls it and compares
 * the result with a fixed set of values. A new extension therefore needs a case in GetFileType
 * and, if it belongs to a group, an entry in the matching predicates.
 */
using System.IO;

namespace Lannoto.Base.Utilities.SourceFileTypes
{
    public static class SourceFileTypes
    {
        /// <summary>
        /// Each member has an explicit number, so adding or reordering members leaves existing
        /// values unchanged.
        /// </summary>
        public enum FileType
        {
            // HyperV
            TypeXml = 0, // 2012 Config
            TypeConfig = 1, // 2012 Config
            TypeHvConfig = 2, // 2016 Config
            TypeHvRuntime = 3, // 2016 Runtime
            TypeVsv = 4, // 2016 VirtualMachineSavedState file
            TypeBin = 5, // 2016 Memory dump

            TypeIso = 6,
            TypeVhd = 7,
            TypeAvhd = 8,
            TypeVhdx = 9,
            TypeAvhdx = 10,

            // VMWare
            TypeVmdk = 11,
            TypeOther = 12,
            TypeVfd = 13,
            TypeVmgs = 14,
            TypeVhdpmem = 15
        }

        public static FileType GetFileType(string fileName)
        {
            // Path.GetExtension returns only the last extension with its dot, so "disk.vhd.bak"
            // gives ".bak" and maps to TypeOther; a null name gives null and a name without an
            // extension gives an empty string, both TypeOther here.
            var extension = Path.GetExtension(fileName);
            if (string.IsNullOrEmpty(extension))
            {
                return FileType.TypeOther;
            }

            // Lowercasing makes the match ignore case: "Disk.VHDX" becomes ".vhdx" and returns
            // TypeVhdx.
            switch (extension.ToLower())
            {
                case ".xml" :
                    return FileType.TypeXml;
                case ".cfg" :
                    return FileType.TypeConfig;
                case ".vsv" :
                    return FileType.TypeVsv;
                case ".bin" :
                    return FileType.TypeBin;
                case ".iso" :
                    return FileType.TypeIso;
                case ".vhd" :
                    return FileType.TypeVhd;
                case ".avhd" :
                    return FileType.TypeAvhd;
                case ".vhdx" :
                    return FileType.TypeVhdx;
                case ".avhdx" :
                    return FileType.TypeAvhdx;
                case ".vmdk" :
                    return FileType.TypeVmdk;
                case ".vmcx" :
                    return FileType.TypeHvConfig;
                case ".vmrs" :
                    return FileType.TypeHvRuntime;
                case ".vfd" :
                    return FileType.TypeVfd;
                case ".vmgs":
                    return FileType.TypeVmgs;
                case ".vhdpmem":
                    return FileType.TypeVhdpmem;
                default :
                    return FileType.TypeOther;
            }
        }

        /// <summary>
        /// True only for the ".cfg" extension.
        /// </summary>
        public static bool IsVmwareConfigFile(string fileName)
        {
            return GetFileType(fileName) == FileType.TypeConfig;
        }

        /// <summary>
        /// True for .vhd, .vhdx, .avhd, .avhdx and .vmdk; .vmdk is what sets this apart from
        /// IsFileChangeBlockTrackable.
        /// </summary>
        public static bool IsFileDeltaType(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeVhdx || type == FileType.TypeVhd ||
                   type == FileType.TypeVmdk || type == FileType.TypeAvhd || type == FileType.TypeAvhdx;
        }

        /// <summary>
        /// Declared as an extension method, so it can be called as
        /// fileName.IsFileChangeBlockTrackable(); its set of types is the same as IsFileHyperVDisk.
        /// </summary>
        public static bool IsFileChangeBlockTrackable(this string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeVhdx || type == FileType.TypeVhd ||
                   type == FileType.TypeAvhd || type == FileType.TypeAvhdx;
        }

        public static bool IsHyperVDifferencingDisk(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeAvhd || type == FileType.TypeAvhdx;
        }

        public static bool IsFileHyperVDisk(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeVhdx || type == FileType.TypeVhd ||
                   type == FileType.TypeAvhd || type == FileType.TypeAvhdx;
        }

        public static bool IsFileVmwareDisk(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeVmdk;
        }

        public static bool IsFileVmDisk(string fileName)
        {
            return IsFileHyperVDisk(fileName) || IsFileVmwareDisk(fileName);
        }

        /// <summary>
        /// True for .xml, .cfg and .vmcx.
        /// </summary>
        public static bool IsConfigFile(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeXml || type == FileType.TypeConfig || type == FileType.TypeHvConfig;
        }

        public static bool IsIsoFile(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeIso;
        }

        public static bool IsVirtualFloppyFile(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeVfd;
        }

        /// <summary>
        /// Unlike the other checks this looks at the start of the path, not its extension, and
        /// ignores case: "scsi\disk0" returns true. A null path throws NullReferenceException.
        /// </summary>
        public static bool IsPassthroughDisk(string path)
        {
            return path.StartsWith("USBSTOR", System.StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("IDE", System.StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("SCSI", System.StringComparison.OrdinalIgnoreCase) ||
                   path.StartsWith("MPIO", System.StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for .bin, .vsv and .vmrs.
        /// </summary>
        public static bool IsRuntimeFile(string fileName)
        {
            var type = GetFileType(fileName);
            
            return type == FileType.TypeBin || type == FileType.TypeVsv ||
                   type == FileType.TypeHvRuntime;
        }

        public static bool IsVmStateFile(string filename)
        {
            return GetFileType(filename) == FileType.TypeVmgs;
        }

        /// <summary>
        /// True for .vmcx, .vmrs and .vmgs; IsHyperV2016VmFile gives the same answer.
        /// </summary>
        public static bool IsHyperV2016OrLaterVmFile(this string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeHvConfig || type == FileType.TypeHvRuntime ||
                   type == FileType.TypeVmgs;
        }

        public static bool IsHyperV2016VmFile(string fileName)
        {
            return IsHyperV2016OrLaterVmFile(fileName);
        }

        /// <summary>
        /// True for .vhd and .avhd but not for their .vhdx forms.
        /// </summary>
        public static bool IsHyperVLegacyVHD(this string fileName)
        {
            var type = GetFileType(fileName);
            return type == SourceFileTypes.FileType.TypeVhd || type == SourceFileTypes.FileType.TypeAvhd;
        }

        public static bool IsVhdpmemFile(string fileName)
        {
            var type = GetFileType(fileName);
            return type == FileType.TypeVhdpmem;
        }
    }
}
