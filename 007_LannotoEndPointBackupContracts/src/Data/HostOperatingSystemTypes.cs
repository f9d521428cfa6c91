/*
 * Host operating system kinds with explicit values from ten to sixteen; the enum has no
 * DataContract attribute, and WindowsClient alone lacks EnumMember.
 */
using System.Runtime.Serialization;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public enum HostOperatingSystemTypes
    {
        /// <summary>
        /// Values start at ten, so the default zero matches no member.
        /// </summary>
        WindowsClient = 10,

        [EnumMember]
        UnsupportedWindowsServer = 11,

        [EnumMember]
        WindowsServer2008R2 = 12,

        [EnumMember]
        WindowsServer2012 = 13,

        [EnumMember]
        WindowsServer2012R2 = 14,

        [EnumMember]
        WindowsServer2016 = 15,

        [EnumMember]
        WindowsServerBuild1709 = 16,
    }
}
