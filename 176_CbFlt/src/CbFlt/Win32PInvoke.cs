using System;

namespace CbFlt
{
    /// <summary>
    /// Win32 structures that CbFlt3.dll takes in their native layout.
    /// </summary>
    public static class Win32PInvoke
    {
        /// <summary>
        /// SECURITY_ATTRIBUTES of CreateFile.
        /// </summary>
        public struct _SECURITY_ATTRIBUTES
        {
            public uint nLength;
            public IntPtr lpSecurityDescriptor;
            public int bInheritHandle;
        }
    }
}
