/*
 * One key-value option of a saved search filter, with the unit its value is given in.
 */
namespace WelleRix.Contracts.Dto.PublicApi.SavedSearches
{
    using WelleRix.Contracts.Dto.Enums.Common;

    public class SavedSearchOption
    {
        public string Key { get; set; }

        public string Value { get; set; }

        public SavedSearchOptionUnit Unit { get; set; }

    }
}
