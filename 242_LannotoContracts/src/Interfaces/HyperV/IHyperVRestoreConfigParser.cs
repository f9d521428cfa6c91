using Lannoto.Contracts.Interfaces.Logging;
using System.Collections.Generic;

namespace Lannoto.Contracts.Interfaces.HyperV
{
    /// <summary>
    /// Each method here takes a folder, not a file, and works on the .xml config file inside it.
    /// </summary>
    public interface IHyperVRestoreConfigParser
    {
        /// <summary>
        /// Gets the SnapshotDataRoot from the config file in the restoreFolder path.
        /// </summary>
        /// <param name="restoreFolder">The absolute path to the folder containing the .xml config file.</param>
        void GetSnapshotDataRoot(string restoreFolder, ILogProvider logger);

        /// <summary>
        /// Replaces the saved powered on time in the configuration file
        /// under the restoreFolder with the current local time.
        /// </summary>
        /// <param name="restoreFolder">The absolute path to the folder containing the .xml config file.</param>
        void ReplacePoweredOnTime(string restoreFolder, ILogProvider logger);

        /// <summary>
        /// Renames all files referenced from config file and updates file to match renames
        /// </summary>
        /// <param name="restoreFolder">The absolute path to the folder containing the .xml config file.</param>
        /// <param name="beforeAfterList">A list defining the mapping of the original filenames before the rename and their corresponding filenames after the rename</param>
        void RestoreAs(string restoreFolder, List<string[]> beforeAfterList, bool disableNetworkAdapters, ILogProvider logger);
    }
}
