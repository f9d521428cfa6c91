/*
 * Holds a list of disk numbers and a corrupted-block count and writes both into a property
 * dictionary for tracing.
 */
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;

namespace Lannoto.WindowsAgent.Contracts
{
    public class CorruptBlocksOverrideDetails : IRenderableAsProperties
    {
        public List<int> DiskNumbers { get; set; }
        public int NumCorruptedBlocks { get; set; }

        /// <summary>
        /// Uses Add, so passing a dictionary that already holds either key throws.
        /// </summary>
        public void RenderTo(IDictionary<string, object> props)
        {
            props.Add(nameof(DiskNumbers), DiskNumbers);
            props.Add(nameof(NumCorruptedBlocks), NumCorruptedBlocks);
        }
    }
}
