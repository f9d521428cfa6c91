/*
 * Time and size units for saved-search options, numbered implicitly from 0.
 */
namespace WelleRix.Contracts.Dto.PublicApi.SavedSearches
{
    public enum SavedSearchOptionUnit
    {
        Minutes,
        Hours,
        Days,
        Kilobytes,
        Megabyte,
        Gigabyte,
        Terabyte
    }
}
