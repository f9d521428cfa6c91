/*
 * Converts sort requests from the WelleRix history DTOs into the contract ColumnSorting used by
 * the result store. The UI column name is renamed to the matching column name from the
 * Schema.Results definitions. The list method maps item by item through ToColumnSorting, which in
 * turn calls the private name translation.
 */
using System.Collections.Generic;
using static Lannoto.PhysicalBackup.Providers.ResultStore.Helpers.Schema;

namespace Lannoto.PhysicalBackup.Providers.CmcClient.Mappers
{
    public static class ColumnSortingMapper
    {
        /// <summary>
        /// Several UI names share one store column: ErrorTime and TimeStarted both sort by the
        /// operation time stamp, and Severity and JobResult both sort by the result. An
        /// unrecognised name, or null, returns null, so the caller gets a sorting entry with no
        /// column name rather than an error.
        /// </summary>
        private static string ToApsbColumnName(this string columnName)
        {
            if (columnName == null)
            {
                return null;
            }

            switch (columnName)
            {
                case "ErrorTime":
                case "TimeStarted":
                    return Results.OperationTimeStamp.Name;
                case "OperationType":
                case "JobOperationType":
                    return Results.OperationType.Name;
                case "TotalDuration":
                    return Results.Duration.Name;
                case "Severity":
                case "JobResult":
                    return Results.Result.Name;
                case "OriginalSizeProcessed":
                    return Results.ChangedBytes.Name;
                default:
                    return null;
            }
        }

        public static Contracts.Data.ColumnSorting ToColumnSorting(
            this WelleRix.Contracts.Dto.History.ColumnSorting columnSorting)
        {
            if (columnSorting == null)
            {
                return null;
            }
            return new Contracts.Data.ColumnSorting
            {
                SortAsc = columnSorting.SortAsc,
                ColumnName = columnSorting.ColumnName.ToApsbColumnName()
            };
        }

        /// <summary>
        /// A null list returns null. Otherwise the result has the same length and order as the
        /// input, and a null element becomes a null entry because ToColumnSorting returns null for
        /// it.
        /// </summary>
        public static List<Contracts.Data.ColumnSorting> ToColumnSortingList(
            this List<WelleRix.Contracts.Dto.History.ColumnSorting> columnSortingList)
        {
            if (columnSortingList == null)
            {
                return null;
            }
            List<Contracts.Data.ColumnSorting> columnSortingMappedList = new List<Contracts.Data.ColumnSorting>();
            foreach (var columnSorting in columnSortingList)
            {
                columnSortingMappedList.Add(columnSorting.ToColumnSorting());
            }
            return columnSortingMappedList;
        }
    }
}
