using System.IO;

namespace Lannoto.Store.Contracts
{
    /// <summary>
    /// Pairs a stored file path with the stream its restored contents go into.
    /// </summary>
    public class RestoreFileInformation
    {
        /// <summary>
        /// The path of the file we are restoring.
        /// </summary>
        public string SourcePath;

        /// <summary>
        /// The stream we are restoring the file to.
        /// </summary>
        public Stream Destination;
    }
}
