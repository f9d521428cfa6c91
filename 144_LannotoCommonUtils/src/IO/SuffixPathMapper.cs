/*
 * Maps a path by appending a fixed suffix with no separator handling, so LockMapper turns data.db
 * into data.db.lock.
 */
namespace Lannoto.Common.Utils.IO
{
    public class SuffixPathMapper : IPathMapper
    {
        public const string LockFileSuffix = ".lock";

        public static SuffixPathMapper LockMapper = new SuffixPathMapper( LockFileSuffix );

        public readonly string Suffix;

        public SuffixPathMapper(string suffix)
        {
            Suffix = suffix;
        }

        public string MapPath(string path)
        {
            return path + Suffix;
        }
    }
}
