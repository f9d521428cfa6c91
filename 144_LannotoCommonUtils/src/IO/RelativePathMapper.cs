using System.IO;
using System.Linq;

namespace Lannoto.Common.Utils.IO
{
    /// <summary>
    /// Relative path mapper, maps SourceBaseFolder path children to the equivelent relative path in the TargetBaseFolder
    /// <para>If a given path is in the SourceBaseFolder, the path will be mapped as such:
    ///     <example>
    ///     <para>Path: C:\Source\Folder</para>
    ///     <para>SourceBaseFolder: C:\Source</para>
    ///     <para>TargetBaseFolder: C:\Target</para>
    ///     <para>Result: C:\Target\Folder</para>
    ///     </example>
    /// </para>
    /// <para>If a given path is a deeper child of the source base folder, the structure shall be preserved,
    /// <example>
    /// <para>Path: C:\Source\Folder\File.txt</para>
    /// <para>SourceBaseFolder: C:\Source</para>
    /// <para>TargetBaseFolder: C:\Target</para>
    /// <para>Result: C:\Target\Folder\File.txt</para>
    /// </example>
    /// </para>
    /// </summary>
    public class RelativePathMapper : IPathMapper
    {
        /// <summary>
        /// Source base folder
        /// </summary>
        public readonly string SourceBaseFolder;
        /// <summary>
        /// Target base folder
        /// </summary>
        public readonly string TargetBaseFolder;
        /// <summary>
        /// Additional target mappings
        /// </summary>
        public readonly IPathMapper AdditionalTargetPathMapper;

        /// <summary>
        /// Relative path mapper, maps SourceBaseFolder path children to the equivelent relative path in the TargetBaseFolder
        /// <para>If a given path is in the SourceBaseFolder, the path will be mapped as such:
        ///     <example>
        ///     <para>Path: C:\Source\Folder</para>
        ///     <para>SourceBaseFolder: C:\Source</para>
        ///     <para>TargetBaseFolder: C:\Target</para>
        ///     <para>Result: C:\Target\Folder</para>
        ///     </example>
        /// </para>
        /// <para>If a given path is a deeper child of the source base folder, the structure shall be preserved,
        /// <example>
        /// <para>Path: C:\Source\Folder\File.txt</para>
        /// <para>SourceBaseFolder: C:\Source</para>
        /// <para>TargetBaseFolder: C:\Target</para>
        /// <para>Result: C:\Target\Folder\File.txt</para>
        /// </example>
        /// </para>
        /// </summary>
        /// <param name="sourceBaseFolder">Base folder to map from</param>
        /// <param name="targetBaseFolder">Base folder to map to</param>
        /// <param name="additionalTargetPathMapper">An additional mapper to apply</param>
        public RelativePathMapper(string sourceBaseFolder, string targetBaseFolder, IPathMapper additionalTargetPathMapper)
        {
            // Nothing is validated here; both folders are first used when MapPath runs.
            SourceBaseFolder = sourceBaseFolder;
            TargetBaseFolder = targetBaseFolder;
            AdditionalTargetPathMapper = additionalTargetPathMapper;
        }

        /// <summary>
        /// Relative path mapper, maps SourceBaseFolder path children to the equivelent relative path in the TargetBaseFolder
        /// <para>If a given path is in the SourceBaseFolder, the path will be mapped as such:
        ///     <example>
        ///     <para>Path: C:\Source\Folder</para>
        ///     <para>SourceBaseFolder: C:\Source</para>
        ///     <para>TargetBaseFolder: C:\Target</para>
        ///     <para>Result: C:\Target\Folder</para>
        ///     </example>
        /// </para>
        /// <para>If a given path is a deeper child of the source base folder, the structure shall be preserved,
        /// <example>
        /// <para>Path: C:\Source\Folder\File.txt</para>
        /// <para>SourceBaseFolder: C:\Source</para>
        /// <para>TargetBaseFolder: C:\Target</para>
        /// <para>Result: C:\Target\Folder\File.txt</para>
        /// </example>
        /// </para>
        /// </summary>
        /// <param name="sourceBaseFolder">Base folder to map from</param>
        /// <param name="targetBaseFolder">Base folder to map to</param>
        public RelativePathMapper(string sourceBaseFolder, string targetBaseFolder)
            : this(sourceBaseFolder, targetBaseFolder, additionalTargetPathMapper: null)
        {
        }

        /// <summary>
        /// Performs the actual mapping of the path input
        /// </summary>
        /// <param name="path">Path to map</param>
        public string MapPath(string path)
        {
            // Both inputs go through Paths.NormalizePath, so relative paths resolve against the
            // current directory and case is ignored. A path outside SourceBaseFolder yields null,
            // and Path.Combine then throws ArgumentNullException.
            var relative = Paths.MakeRelative(path, SourceBaseFolder);
            // SourceBaseFolder itself, written with a trailing separator, gives an empty relative
            // part. The result is then TargetBaseFolder as given.
            var ret = Path.Combine(TargetBaseFolder, relative);
            // The extra mapper applies to the mapped target. For example, with
            // SuffixPathMapper.LockMapper, C:\Target\Folder\File.txt becomes
            // C:\Target\Folder\File.txt.lock.
            if (AdditionalTargetPathMapper != null) ret = AdditionalTargetPathMapper.MapPath(ret);
            return ret;
        }
    }
}
