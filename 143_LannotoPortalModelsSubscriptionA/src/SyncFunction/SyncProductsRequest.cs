/*
 * Describes one product mapping for sync: product ids, a CbId, SKU, classification, edition as an
 * int, a top-up flag, a description and a price list.
 */
using System.Collections.Generic;

namespace Lannoto.PortalModels.SubscriptionApi.SyncFunction
{
    public class SyncProductsRequest
    {
        public int ProductMappingId { get; set; }
        public int ProductId { get; set; }
        /// <summary>
        /// Null when no related product id is given.
        /// </summary>
        public int? RelatedProductId { get; set; }
        public int CbId { get; set; }
        public string SKU { get; set; }
        public string Classification { get; set; }
        public int Edition { get; set; }
        public bool IsTopUp { get; set; }
        public string ExtendedDescription { get; set; }
        public List<SyncProducts_Price> ProductPriceList { get; set; }
    }

    /// <summary>
    /// Each price row pairs an amount with a currency code and a quantity; decimal keeps amounts
    /// exact in base ten.
    /// </summary>
    public class SyncProducts_Price
    {
        public decimal Price { get; set; }
        public string CurrencyCode { get; set; }
        public int Quantity { get; set; }
    }
}
