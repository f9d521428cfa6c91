/*
 * Serializable currency lookup entry that adds a display symbol to the inherited lookup fields.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.PublicApi.Entity
{
    [DataContract]
    public class CurrencyBrief : LookupBrief
    {
        [DataMember]
        public string Symbol { get; set; }
    }
}
