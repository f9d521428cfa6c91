using System;
using System.Collections.Generic;
using Lannoto.Base.Utilities.SourceFileTypes;
using Lannoto.Common.Tracing.Formatters;
using System.Runtime.Serialization;

namespace Lannoto.Contracts.OffsiteServer.Service.Data.PostArguments.Replication
{
    /// <summary>
    /// Describes one source file of a replicated VM together with its changed ranges.
    /// </summary>
    [DataContract]
    public class ReplicationFileDescriptor : IRenderableAsProperties
    {
        /// <summary>
        /// This constructor validates the disk geometry for Hyper-V disk types; for any other file
        /// type the block and sector sizes are ignored and stay 0.
        /// </summary>
        public ReplicationFileDescriptor(string fileIdentifier, string sourceFilePath, long size, int blockSize, int sectorSize,
            bool activeAreas, bool cbt, bool isFullCopy, SortedList<long, long> changeRanges, Guid vhdGuidIdentifier)
        {
            if (fileIdentifier == null)
            {
                throw new ArgumentNullException("fileIdentifier");
            }
            if (sourceFilePath == null)
            {
                throw new ArgumentNullException("sourceFilePath");
            }
            // A size of zero is allowed.
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }


            FileIdentifier = fileIdentifier;
            SourceFilePath = sourceFilePath;
            Size = size;

            if (SourceFileTypes.IsFileHyperVDisk(fileIdentifier))
            {
                // We add a caveat here for older versions of VMB
                // that may send us non-existent block/sector sizes
                // for VHDs. The protocol also draws this distinction
                // and dictates that 0 is an invalid block/sector size.
                // The Size is used to deduce such sizes on the server
                // side in such cases if they're 0.
                BlockSize = blockSize;
                SectorSize = sectorSize;

                if (SourceFileTypes.IsHyperVLegacyVHD(fileIdentifier))
                {
                    // Legacy VHD: the block size is 0 (unknown), 512 KiB or 2 MiB, and the sector
                    // size must be exactly 512.
                    if (BlockSize != 0 && BlockSize != 524288 && BlockSize != 2097152)
                    {
                        throw new ArgumentOutOfRangeException("blockSize");
                    }

                    if (SectorSize != 512)
                    {
                        throw new ArgumentOutOfRangeException("sectorSize");
                    }
                }
                else // VHDx and AVHDx
                {
                    if (blockSize != 0)
                    {
                        // VHDX block size must be a power of two from 1 MiB to 256 MiB; for
                        // example 1048576 & 1048575 is 0, so it passes. 0 is still allowed and
                        // means the size is unknown.
                        if (blockSize < 1048576 || blockSize > 268435456 || (blockSize & (blockSize - 1)) != 0)
                        {
                            throw new ArgumentOutOfRangeException("blockSize");
                        }
                    }

                    // A sector size of 0 is rejected here even though a block size of 0 is
                    // accepted.
                    if (SectorSize != 512 && SectorSize != 4096)
                    {
                        throw new ArgumentOutOfRangeException("sectorSize");
                    }
                }
            }

            ActiveAreas = activeAreas;
            Cbt = cbt;
            IsFullCopy = isFullCopy;
            // Checked only after the fields above have been assigned; the throw still stops
            // construction, so the half-filled object is never returned.
            if (changeRanges == null)
            {
                throw new ArgumentNullException("changeRanges");
            }
            ChangeRanges = changeRanges;
            VhdGuidIdentifier = vhdGuidIdentifier;
        }

        /// <summary>
        /// Non-disk form: the block and sector sizes are always 0, and VhdGuidIdentifier stays
        /// Guid.Empty.
        /// </summary>
        public ReplicationFileDescriptor(string fileIdentifier, string sourceFilePath, long size, bool activeAreas,
            bool cbt, bool isFullCopy, SortedList<long, long> changeRanges)
        {
            if (size < 0)
            {
                throw new ArgumentOutOfRangeException("size");
            }

            FileIdentifier = fileIdentifier ?? throw new ArgumentNullException("fileIdentifier");
            SourceFilePath = sourceFilePath ?? throw new ArgumentNullException("sourceFilePath");
            Size = size;
            ActiveAreas = activeAreas;
            Cbt = cbt;
            IsFullCopy = isFullCopy;
            BlockSize = 0;
            SectorSize = 0;
            ChangeRanges = changeRanges ?? throw new ArgumentNullException("changeRanges");
        }

        public ReplicationFileDescriptor()
        {
        }

        /// <summary>
        /// File type identifier. <see cref="Lannoto.Base.Utilities.SourceFileTypes.SourceFileTypes"/> could be used to extract the type.
        /// </summary>
        [DataMember]
        public string FileIdentifier { get; set; }

        /// <summary>
        /// Source file name relative path
        /// </summary>
        [DataMember]
        public string SourceFilePath { get; set; }

        /// <summary>
        /// Source file size in bytes
        /// </summary>
        [DataMember]
        public long Size { get; set; }

        /// <summary>
        /// If the file is a Hyper-V vhd(x), what is the block size (or MinimumBlockSize in case of a fixed VHD)
        /// </summary>
        [DataMember]
        public int BlockSize { get; set; }

        /// <summary>
        /// if the file is a Hyper-V vhd(x), what is the sector size (or MinimumBlockSize in case of a fixed VHD)
        /// </summary>
        [DataMember]
        public int SectorSize { get; set; }

        /// <summary>
        /// (useful for VSS file areas)
        /// </summary>
        [DataMember]
        public bool ActiveAreas { get; set; }

        /// <summary>
        /// Change block tracking available for the file
        /// </summary>
        [DataMember]
        public bool Cbt { get; set; }

        /// <summary>
        /// Whether the file is a full copy
        /// </summary>
        [DataMember]
        public bool IsFullCopy { get; set; }

        /// <summary>
        /// Nothing in this class constrains the key/value meaning of each pair, beyond the order
        /// given by SortedList.
        /// </summary>
        [DataMember]
        public SortedList<long, long> ChangeRanges { get; set; }

        [DataMember]
        public Guid VhdGuidIdentifier { get; set; }

        /// <summary>
        /// ChangeRanges is left out so the output stays short.
        /// </summary>
        public override string ToString()
        {
            var sb = new System.Text.StringBuilder() ;

            sb.AppendLine("ReplicationFileDescriptor");
            sb.AppendLine("FileIdentifier:   " + this.FileIdentifier);
            sb.AppendLine("SourceFilePath:   " + this.SourceFilePath);
            sb.AppendLine($"Size:             {this.Size}");
            sb.AppendLine($"BlockSize:        {this.BlockSize}");
            sb.AppendLine($"SectorSize:       {this.SectorSize}");
            sb.AppendLine($"ActiveAreas:      {this.ActiveAreas}");
            sb.AppendLine($"Cbt:              {this.Cbt}");
            sb.AppendLine($"IsFullCopy:       {this.IsFullCopy}");
            sb.AppendLine($"VhdGuidIdentifier:{this.VhdGuidIdentifier}");

            return sb.ToString() ;
        }

        /// <summary>
        /// Same fields as ToString; ChangeRanges is not rendered.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props["FileIdentifier"] = this.FileIdentifier;
            props["SourceFilePath"] = this.SourceFilePath;
            props["Size"] = this.Size;
            props["BlockSize"] = this.BlockSize;
            props["SectorSize"] = this.SectorSize;
            props["ActiveAreas"] = this.ActiveAreas;
            props["Cbt"] = this.Cbt;
            props["IsFullCopy"] = this.IsFullCopy;
            props["VhdGuidIdentifier"] = this.VhdGuidIdentifier;
        }
    }
}
