/*
 * Converts a database Order to store Sorting. Descending and Ascending map directly; any other
 * value throws NotSupportedException.
 */
using System;
using Lannoto.Contracts.Data.Database.Enums;
using Lannoto.Store.Contracts.Data.Enums;

namespace Lannoto.Providers.SblStore.Mappers
{
    public static class OrderMapper
    {
        public static Sorting ToSorting(this Order order)
        {
            switch (order)
            {
                case Order.Descending:
                    return Sorting.Descending;
                case Order.Ascending:
                    return Sorting.Ascending;
                default:
                    throw new NotSupportedException($"Order {order} not supproted");
            }
        }
    }
}
