/*
 * Host operating system kinds numbered 10 to 16, rising with each later server release so that
 * numeric comparison orders them; every member except WindowsClient carries EnumMember.
 */
using System.Runtime.Serialization;

namespace Lannoto.PhysicalBackup.Contracts.Data
{
    public enum HostOperatingSystemTypes
    {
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
        WindowsServerBuild1709 = 16
    }
}
