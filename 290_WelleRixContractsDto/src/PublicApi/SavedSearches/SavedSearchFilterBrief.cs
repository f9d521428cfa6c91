/*
 * Groups the options of a saved search under one filter type.
 */
using System.Collections.Generic;

namespace WelleRix.Contracts.Dto.PublicApi.SavedSearches
{
    public class SavedSearchFilterBrief
    {
        public FilterType FilterType { get; set; }

        public List<SavedSearchOption> Option { get; set; }
    }
}
