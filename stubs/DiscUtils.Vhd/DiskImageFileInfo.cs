// Stands in for DiscUtils.Vhd.dll: what the header of a VHD image file tells.
using System.Collections.Generic;

namespace DiscUtils.Vhd
{
    public sealed class DiskImageFileInfo
    {
        internal DiskImageFileInfo()
        {
        }

        public IList<string> DynamicParentLocators { get; internal set; }
    }
}
