using System;

namespace CbFlt
{
    /// <summary>
    /// The Win32 SECURITY_INFORMATION bits: which parts of a security descriptor are set.
    /// </summary>
    [Flags]
    public enum SecurityInformationType : uint
    {
        OwnerSecurityInformation = 0x00000001,
        GroupSecurityInformation = 0x00000002,
        DaclSecurityInformation = 0x00000004,
        SaclSecurityInformation = 0x00000008
    }
}
