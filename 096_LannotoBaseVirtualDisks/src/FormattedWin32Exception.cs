/*
 * Win32Exception subclass whose four constructors forward directly to the matching base
 * constructors, including the one taking a Win32 error code that VhdStream.Flush uses.
 */
using System;
using System.ComponentModel;

namespace Lannoto.Base.VirtualDisks
{
    public class FormattedWin32Exception : Win32Exception
    {
        public FormattedWin32Exception(System.String message, Exception innerException)
            : base(message, innerException)
        {
        }

        public FormattedWin32Exception(System.String message)
            : base(message)
        {
        }

        public FormattedWin32Exception()
        {
        }

        public FormattedWin32Exception(Int32 error)
            : base(error)
        {
        }
    }
}
