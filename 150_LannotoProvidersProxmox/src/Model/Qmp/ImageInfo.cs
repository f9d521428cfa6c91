using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Lannoto.Common.Core;
using Lannoto.Providers.CoreStuff.Model;

namespace Lannoto.Providers.Proxmox.Model.Qmp {
    /// <summary>
    /// Complex type describing data obtained by using qemu-img info utility.
    /// </summary>
    public sealed class ImageInfo : JsonModelObject {
        /// <summary>
        /// Filename.
        /// </summary>
        [JsonPropertyName("filename")]
        public string Filename { get; set; }
        /// <summary>
        /// Format.
        /// </summary>
        [JsonPropertyName("format")]
        public string Format { get; set; }
        /// <summary>
        /// Virtual size.
        /// </summary>
        [JsonPropertyName("virtual-size")]
        public long VirtualSize { get; set; }
        /// <summary>
        /// Actual size.
        /// </summary>
        [JsonPropertyName("actual-size")]
        public long? ActualSize { get; set; }
        /// <summary>
        /// Backing filename.
        /// </summary>
        [JsonPropertyName("backing-filename")]
        public string BackingFilename { get; set; }
        /// <summary>
        /// Backing filename format.
        /// </summary>
        [JsonPropertyName("backing-filename-format")]
        public string BackingFilenameFormat { get; set; }
        /// <summary>
        /// Backing image.
        /// </summary>
        [JsonPropertyName("backing-image")]
        public ImageInfo BackingImage { get; set; }
        /// <summary>
        /// Cluster size.
        /// </summary>
        [JsonPropertyName("cluster-size")]
        public long? ClusterSize { get; set; }
        /// <summary>
        /// Compressed.
        /// </summary>
        [JsonPropertyName("compressed")]
        public bool? Compressed { get; set; }
        /// <summary>
        /// Dirty flag.
        /// </summary>
        [JsonPropertyName("dirty-flag")]
        public bool? DirtyFlag { get; set; }
        /// <summary>
        /// Encrypted.
        /// </summary>
        [JsonPropertyName("encrypted")]
        public bool? Encrypted { get; set; }
        /// <summary>
        /// Specific information.
        /// </summary>
        [JsonPropertyName("format-specific")]
        public ImageInfoSpecific FormatSpecific { get; set; }
        /// <summary>
        /// Full backing filename.
        /// </summary>
        [JsonPropertyName("full-backing-filename")]
        public string FullBackingFilename { get; set; }
        /// <summary>
        /// Snapshots.
        /// </summary>
        [JsonPropertyName("snapshots")]
        public SnapshotInfo[] Snapshots { get; set; }
        /// <summary>
        /// Without making a copy.
        /// </summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // Filename, Format and VirtualSize are always written, even when null or zero, so
            // every rendering carries these keys; the remaining members go through AddOptional.
            props["Filename"] = Filename;
            props["Format"] = Format;
            props["VirtualSize"] = VirtualSize;
            props.AddOptional("DirtyFlag", DirtyFlag);
            props.AddOptional("ActualSize", ActualSize);
            props.AddOptional("ClusterSize", ClusterSize);
            props.AddOptional("Encrypted", Encrypted);
            props.AddOptional("Compressed", Compressed);
            props.AddOptional("BackingFilename", BackingFilename);
            props.AddOptional("FullBackingFilename", FullBackingFilename);
            props.AddOptional("BackingFilenameFormat", BackingFilenameFormat);
            // Snapshots and FormatSpecific are stored as the objects themselves, not flattened, so
            // later changes to them show up in the rendered map.
            props.AddOptional("Snapshots", Snapshots);
            props.AddOptional("FormatSpecific", FormatSpecific);
            // BackingImage is an ImageInfo of its own, so a backing chain renders as nested
            // objects, one level for each backing file.
            props.AddOptional("BackingImage", BackingImage);
            // The base call comes last; any key the base writes into props would overwrite a
            // same-named key set above.
            base.RenderTo(props);
        }
    }

    /// <summary>
    /// Only the type discriminator is modelled; any other members of the "format-specific" object
    /// are not read into this class.
    /// </summary>
    public sealed class ImageInfoSpecific : JsonModelObject {
        /// <summary>
        /// Type.
        /// </summary>
        [JsonPropertyName("type")]
        public ImageInfoSpecificKind Type { get; set; }
        /// <summary>Without making a copy.</summary>
        public override void RenderTo(IDictionary<string, object> props) {
            props["Type"] = Type;
            base.RenderTo(props);
        }
    }

    /// <summary>
    /// Capabilities to negotiate with the server.
    /// </summary>
    public sealed class QMPCapabilities : JsonModelObject {
        /// <summary>
        /// An array of QMPCapability (improves readability of JSON capabilities).
        /// </summary>
        [JsonPropertyName("enable")]
        public QMPCapability[] Enable { get; set; }
        /// <summary>Without making a copy.</summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // Enable is added through AddOptional, so a null array is handled by that helper
            // instead of being written as a key with no value.
            props.AddOptional("Enable", this.Enable);
            base.RenderTo(props);
        }
    }

    /// <summary>
    /// Information about a single VM snapshot.
    /// </summary>
    public sealed class SnapshotInfo : JsonModelObject {
        /// <summary>
        /// Date in nanoseconds since 1970-01-01 if available.
        /// </summary>
        [JsonPropertyName("date-nsec")]
        public long DateNsec { get; set; }
        /// <summary>
        /// Date in seconds since 1970-01-01 if available.
        /// </summary>
        [JsonPropertyName("date-sec")]
        public long DateSec { get; set; }
        /// <summary>
        /// Unique snapshot ID.
        /// </summary>
        [JsonPropertyName("id")]
        public string Id { get; set; }
        /// <summary>
        /// Name of the snapshot.
        /// </summary>
        [JsonPropertyName("name")]
        public string Name { get; set; }
        /// <summary>
        /// VM clock relative to boot in nanoseconds.
        /// </summary>
        [JsonPropertyName("vm-clock-nsec")]
        public long VmClockNsec { get; set; }
        /// <summary>
        /// VM clock relative to boot in seconds.
        /// </summary>
        [JsonPropertyName("vm-clock-sec")]
        public long VmClockSec { get; set; }
        /// <summary>
        /// Size of the VM state in bytes. 0 if no VM state is saved.
        /// </summary>
        [JsonPropertyName("vm-state-size")]
        public long VmStateSize { get; set; }
        /// <summary>
        /// Executed instructions. Only provided if replay is enabled.
        /// </summary>
        [JsonPropertyName("icount")]
        public long? Icount { get; set; }
        /// <summary>Without making a copy.</summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // All seven non-nullable fields are always written; a value missing from the JSON
            // deserializes to 0, and the map shows that 0, not an absent key.
            props["Id"] = Id;
            props["Name"] = Name;
            props["VmStateSize"] = VmStateSize;
            props["DateSec"] = DateSec;
            props["DateNsec"] = DateNsec;
            props["VmClockSec"] = VmClockSec;
            props["VmClockNsec"] = VmClockNsec;
            // Icount is the only optional member, because the field is present only when replay is
            // enabled.
            props.AddOptional("Icount", Icount);
            base.RenderTo(props);
        }
    }

    /// <summary>
    /// Information about the QEMU version.
    /// </summary>
    public sealed class VersionInfo : JsonModelObject {
        /// <summary>
        /// Package version.
        /// </summary>
        [JsonPropertyName("package")]
        public string Package { get; set; }
        /// <summary>
        /// Version of the package.
        /// </summary>
        [JsonPropertyName("qemu")]
        public VersionTriple Qemu { get; set; }

        /// <summary>Without making a copy.</summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // Qemu holds the VersionTriple object itself, so how it appears in the output depends
            // on how that object is formatted, for example through ToString as "7.2.0".
            props["Qemu"] = Qemu;
            props["Package"] = Package;
            base.RenderTo(props);
        }
    }

    /// <summary>
    /// A three-part version number.
    /// </summary>
    public sealed class VersionTriple : JsonModelObject {
        /// <summary>
        /// Major version.
        /// </summary>
        [JsonPropertyName("major")]
        public long Major { get; set; }
        /// <summary>
        /// Micro version.
        /// </summary>
        [JsonPropertyName("micro")]
        public long Micro { get; set; }
        /// <summary>
        /// Minor version.
        /// </summary>
        [JsonPropertyName("minor")]
        public long Minor { get; set; }
        /// <summary>Without making a copy.</summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // Keys are written in Major, Minor, Micro order, unlike the declaration order, so they
            // read the way a version number does.
            props["Major"] = Major;
            props["Minor"] = Minor;
            props["Micro"] = Micro;
            base.RenderTo(props);
        }


        /// <summary>
        /// Converts Major/Minor/Micro into normal version type.
        /// </summary>
        public Version Version { get { return checked(new Version((int)Major, (int)Minor, (int)Micro)); } }

        /// <summary>
        /// String projection.
        /// </summary>
        public override string ToString() { return Version.ToString(); }
    }

    /// <summary>Support for object kind "JSON VoidType object."</summary>
    public sealed class VoidType : JsonModelObject {
        /// <summary>Without making a copy.</summary>
        public override void RenderTo(IDictionary<string, object> props) {
            // This class has no members of its own; it stands for an empty JSON result and renders
            // only what the base adds.
            base.RenderTo(props);
        }
    }
}
