/*
 * Defines enums for QMP message fields whose wire form is a lowercase, often hyphenated string.
 * JsonStringEnumConverter together with JsonStringEnumMemberName makes System.Text.Json write and
 * read the given text instead of the member name or number. For example, BitmapSyncMode.OnSuccess
 * becomes on-success and NewImageMode.AbsolutePaths becomes absolute-paths. A string that is not
 * listed makes deserialization fail.
 */
using System.Text.Json.Serialization;

namespace Lannoto.Providers.Proxmox.Model.Qmp
{
    #region Reply

    /// <summary>
    /// Members are numbered in declaration order from 0, so an unset field of this type holds
    /// OnSuccess and is written as on-success.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BitmapSyncMode
    {
        [JsonStringEnumMemberName("on-success")]
        OnSuccess,
        [JsonStringEnumMemberName("never")]
        Never,
        [JsonStringEnumMemberName("always")]
        Always
    }

    /// <summary>
    /// An unset BlockdevOnError is Report, the first member, and serializes as report.
    /// </summary>
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BlockdevOnError
    {
        [JsonStringEnumMemberName("report")]
        Report,
        [JsonStringEnumMemberName("ignore")]
        Ignore,
        [JsonStringEnumMemberName("enospc")]
        Enospc,
        [JsonStringEnumMemberName("stop")]
        Stop,
        [JsonStringEnumMemberName("auto")]
        Auto
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum MirrorSyncMode
    {
        [JsonStringEnumMemberName("top")]
        Top,
        [JsonStringEnumMemberName("full")]
        Full,
        [JsonStringEnumMemberName("none")]
        None,
        [JsonStringEnumMemberName("incremental")]
        Incremental,
        [JsonStringEnumMemberName("bitmap")]
        Bitmap
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BlockdevDetectZeroesOptions
    {
        [JsonStringEnumMemberName("off")]
        Off,
        [JsonStringEnumMemberName("on")]
        On,
        [JsonStringEnumMemberName("unmap")]
        Unmap
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum NewImageMode
    {
        [JsonStringEnumMemberName("existing")]
        Existing,
        [JsonStringEnumMemberName("absolute-paths")]
        AbsolutePaths
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum BlockDeviceIoStatus
    {
        [JsonStringEnumMemberName("ok")]
        Ok,
        [JsonStringEnumMemberName("failed")]
        Failed,
        [JsonStringEnumMemberName("nospace")]
        Nospace
    }

    [JsonConverter(typeof(JsonStringEnumConverter))]
    public enum ImageInfoSpecificKind
    {
        [JsonStringEnumMemberName("qcow2")]
        Qcow2,
        [JsonStringEnumMemberName("vmdk")]
        Vmdk,
        [JsonStringEnumMemberName("luks")]
        Luks,
        [JsonStringEnumMemberName("rbd")]
        Rbd,
        [JsonStringEnumMemberName("file")]
        File
    }

    #endregion Reply


}
