/*
 * Describes a saved search owned by an account within an entity, with its label, sharing flag,
 * template and view types, filter string, last run time and cached result count.
 */
using System;
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.SavedSearches
{
    using WelleRix.Contracts.Dto.Enums.Common;

    public class SavedSearchBrief
    {
        [DataMember]
        public string Id { get; set; }

        [DataMember]
        public string EntityId { get; set; }

        [DataMember]
        public string AccountId { get; set; }

        [DataMember]
        public string Label { get; set; }

        [DataMember]
        public bool SharedWithEntity { get; set; }

        [DataMember]
        public SavedSearchTemplateType TemplateType { get; set; }

        [DataMember]
        public SavedSearchViewType ViewType { get; set; }
        
        /// <summary>
        /// Non-nullable, so when it is left unset it holds DateTime.MinValue rather than null.
        /// </summary>
        [DataMember]
        public DateTime LastRun { get; set; }

        [DataMember]
        public string Filter { get; set; }

        [DataMember]
        public int CountCache { get; set; }
    }
}
