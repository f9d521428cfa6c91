/*
 * Tree node whose lowercase property names are emitted unchanged, so serialized keys match these
 * names.
 */
namespace Lannoto.Contracts.Data.DriveManagement.Rest
{
    public class TreeviewNode
    {
        public string id { get; set; }
        public string type { get; set; }
        public string icon { get; set; }
        public string text { get; set; }
        public string path { get; set; }
        /// <summary>
        /// A flag for whether the node has children, not a list of child nodes.
        /// </summary>
        public bool children { get; set; }
    }
}
