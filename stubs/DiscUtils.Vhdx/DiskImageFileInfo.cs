// Stands in for DiscUtils.Vhdx.dll: what the header of a VHDX image file tells.
using System.Collections.Generic;

namespace DiscUtils.Vhdx
{
    public sealed class DiskImageFileInfo
    {
        internal DiskImageFileInfo()
        {
        }

        public IDictionary<string, string> ParentLocatorEntries { get; internal set; }
    }
}
