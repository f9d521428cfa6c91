using System.IO;
using System.Runtime.CompilerServices;

namespace Lannoto.Store.Foundation.Contracts.IO
{
    /// <summary>
    /// Both methods expect an already normalized path. caller and memberName only identify who
    /// asked for the stream: CallerMemberName fills memberName with the calling member's name, so
    /// leave it out at call sites. In SmartCreateFileStream, expandMargin is measured in bytes.
    /// When the unused space in the file drops to expandMargin or less, the file grows by
    /// expandIncrement. For example, with an increment of 64 MB and a margin of 4 MB, growth
    /// happens once 4 MB or less remains unused.
    /// </summary>
    public interface ISmartStreamFactory
    {
        /// <summary>
        /// Provides a safe way to create a stream, handling failures and providing automated re-tries on certain conditions (like low disk space)
        /// </summary>
        /// <param name="path">File path/name (remember this needs to be already normalized)</param>
        /// <param name="fileMode">Same as in <see cref="System.IO.FileStream"/></param>
        /// <param name="fileAccess">Same as in <see cref="System.IO.FileStream"/></param>
        /// <param name="fileShare">Same as in <see cref="System.IO.FileStream"/></param>
        Stream SmartCreateSafeFileStream(
            string path,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            object caller = null,
            [CallerMemberName] string memberName = null);

        /// <summary>
        /// Provides a mechanism to create smart file streams that are based on a device's dynamic conditions
        /// </summary>
        /// <param name="path">File path/name (remember this needs to be already normalized)</param>
        /// <param name="fileMode">Same as in <see cref="System.IO.FileStream"/></param>
        /// <param name="fileAccess">Same as in <see cref="System.IO.FileStream"/></param>
        /// <param name="fileShare">Same as in <see cref="System.IO.FileStream"/></param>
        /// <param name="fileOptions">Same as in <see cref="System.IO.FileStream"/></param>
        /// <param name="expandIncrement">Size of file expansion increments</param>
        /// <param name="expandMargin">
        /// Once we are approaching file actual current size, this provides a safety margin,
        /// expressed in bytes. AKA We are nearing the current file size when there are
        /// less or equal this amount of bytes of unused content.
        /// </param>
        Stream SmartCreateFileStream(
            string path,
            FileMode fileMode,
            FileAccess fileAccess,
            FileShare fileShare,
            FileOptions fileOptions,
            long expandIncrement,
            long expandMargin,
            object caller = null,
            [CallerMemberName] string memberName = null);
    }
}
