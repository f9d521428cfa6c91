// Stands in for DiscUtils.Vhd.dll: what a VHD file's footer and dynamic header say about it.
using System.Collections.Generic;

namespace DiscUtils.Vhd
{
    public sealed class FileInfo
    {
        internal FileInfo(IList<string> dynamicParentLocators)
        {
            DynamicParentLocators = dynamicParentLocators;
        }

        /// <summary>
        /// The parent paths of a differencing disk, from its Windows relative (W2ru) and absolute
        /// (W2ku) parent locators, in header order; empty for any other disk.
        /// </summary>
        public IList<string> DynamicParentLocators { get; }
    }
}
