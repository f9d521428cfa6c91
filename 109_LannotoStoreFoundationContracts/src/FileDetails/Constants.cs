/*
 * Holds the tracking file format version number, set to 2.
 */
namespace Lannoto.Store.Foundation.Contracts.FileDetails
{
    public static class Constants
    {
        public const int TrackingFileFormatVersion = 2;
    }
}
