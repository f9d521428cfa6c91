/*
 * Data-contract enum of host operating systems with explicit numbers in three bands: unknowns at 0
 * to 2, Windows at 10 to 16 and vSphere at 50 to 70.
 */
using System.Runtime.Serialization;

namespace Lannoto.Contracts.Data.HostManagement
{
    [DataContract]
    public enum HostOperatingSystemType
    {
        [EnumMember]
        Unknown = 0,
        [EnumMember]
        Unknown1 = 1,
        [EnumMember]
        Unknown2 = 2,
        [EnumMember]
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
        /// <summary>
        /// Each vSphere number repeats the digits of its name, for example VSphere67 = 67, which
        /// leaves gaps such as 56 to 59 unused.
        /// </summary>
        [EnumMember]
        VSphere50 = 50,
        [EnumMember]
        VSphere51 = 51,
        [EnumMember]
        VSphere55 = 55,
        [EnumMember]
        VSphere60 = 60,
        [EnumMember]
        VSphere65 = 65,
        [EnumMember]
        VSphere67 = 67,
        [EnumMember]
        VSphere70 = 70,
    }
}
