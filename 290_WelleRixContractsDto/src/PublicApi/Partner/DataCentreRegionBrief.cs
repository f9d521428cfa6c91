/*
 * Pairs an entity identifier with the data centre region assigned to it.
 */
using WelleRix.Contracts.Dto.Enums.Common;

namespace WelleRix.Contracts.Dto.PublicApi.Partner
{
    public class DataCentreRegionBrief
    {
        public string EntityId { get; set; }

        public DataCentreRegion DataCentreRegion { get; set; }
    }
}
