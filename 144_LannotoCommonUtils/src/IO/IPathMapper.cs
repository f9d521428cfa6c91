namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Maps paths between different file system contexts
    /// </summary>
    public interface IPathMapper
    {
        /// <summary>
        /// Maps an input path string relative to this context
        /// </summary>
        /// <param name="path">An input path to map</param>
        /// <returns>The equivalent of the input path mapped to this context</returns>
        string MapPath(string path);
    }
}
