/*
 * Holds one Address value shared process-wide through a static property.
 */
namespace Lannoto.Providers.Deduplication.Service
{
    public static class DedupServiceConnectionDetails
    {
        public static string Address { get; set; }
    }
}
