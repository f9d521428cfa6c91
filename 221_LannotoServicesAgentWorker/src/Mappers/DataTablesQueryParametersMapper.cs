/*
 * Turns a flat list of name/value pairs, named in the DataTables server-side request style, into a
 * `DataTableQueryParameters`. Scalar settings are read first; missing names fall back to 0, "" or
 * false. Then, for each column index below the parsed column count, the suffixed per-column
 * entries are appended to the matching lists. The column count must be parsed before the loop,
 * because it bounds it.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class DataTablesQueryParametersMapper
    {
        /// <summary>
        /// Names ending in an underscore are prefixes joined to a column index, for example
        /// `Sortable` with 2 gives "bSortable_2".
        /// </summary>
        public const string DisplayStart = "iDisplayStart";
        public const string DisplayLength = "iDisplayLength";
        public const string Columns = "iColumns";
        public const string Search = "sSearch";
        public const string EscapeRegex = "bEscapeRegex";
        public const string SortingCols = "iSortingCols";
        public const string Echo = "sEcho";
        public const string Sortable = "bSortable_";
        public const string Searchable = "bSearchable_";
        public const string SearchCol = "sSearch_";
        public const string EscapeRegexCol = "bEscapeRegex_";
        public const string SortCol = "iSortCol_";
        public const string SortDir = "sSortDir_";

        /// <summary>
        /// `ref` lets the method replace a null argument with a new instance the caller then sees.
        /// With duplicate names, `First` takes the earliest pair. A present value that is not a
        /// valid number or boolean makes `int.Parse` or `bool.Parse` throw `FormatException`.
        /// </summary>
        public static void Map(ref DataTableQueryParameters queryParameters, List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null)
            {
                queryParameters = new DataTableQueryParameters();
            }

            // Each key is searched twice: `FirstOrDefault` checks presence, then `First` fetches
            // the value.
            queryParameters.IDisplayStart = optionItems.FirstOrDefault(x => x.Name == DisplayStart) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == DisplayStart).Value);

            queryParameters.IDisplayLength = optionItems.FirstOrDefault(x => x.Name == DisplayLength) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == DisplayLength).Value);
            queryParameters.IColumns = optionItems.FirstOrDefault(x => x.Name == Columns) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == Columns).Value);
            queryParameters.SSearch = optionItems.FirstOrDefault(x => x.Name == Search) == null
                ? ""
                : optionItems.First(x => x.Name == Search).Value;
            queryParameters.BEscapeRegex = (optionItems.FirstOrDefault(x => x.Name == EscapeRegex) != null)
                ? bool.Parse(optionItems.First(x => x.Name == EscapeRegex).Value)
                : false;
            queryParameters.ISortingCols = optionItems.FirstOrDefault(x => x.Name == SortingCols) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == SortingCols).Value);
            queryParameters.SEcho = optionItems.FirstOrDefault(x => x.Name == Echo) == null
                ? ""
                : optionItems.First(x => x.Name == Echo).Value;

            // Per-column entries are keyed by `i` below `IColumns`, not by `ISortingCols`, and
            // names at or above that count are ignored. Values are appended to the lists, so
            // anything already in a passed-in instance stays at the front.
            for (var i = 0; i < queryParameters.IColumns; i++)
            {
                // A missing entry is skipped without a placeholder, so list positions can drift
                // from column indexes. For example, with `iColumns` 3 and only "bSortable_0" and
                // "bSortable_2" present, `BSortable` gets two items, and item 1 belongs to column
                // 2.
                if ((optionItems.FirstOrDefault(x => x.Name == (string.Format("{0}{1}", Sortable, i)))) != null)
                {
                    queryParameters.BSortable.Add(
                        bool.Parse(optionItems.First(x => x.Name == (string.Format("{0}{1}", Sortable, i))).Value));
                }

                if ((optionItems.FirstOrDefault(x => x.Name == (string.Format("{0}{1}", Searchable, i)))) != null)
                {
                    queryParameters.BSearchable.Add(
                        bool.Parse(optionItems.First(x => x.Name == (string.Format("{0}{1}", Searchable, i))).Value));
                }

                if ((optionItems.FirstOrDefault(x => x.Name == ((string.Format("{0}{1}", SearchCol, i))))) != null)
                {
                    queryParameters.SSearchColumns.Add(
                        optionItems.First(x => x.Name == ((string.Format("{0}{1}", SearchCol, i)))).Value);
                }

                if ((optionItems.FirstOrDefault(x => x.Name == ((string.Format("{0}{1}", EscapeRegexCol, i))))) != null)
                {
                    queryParameters.BEscapeRegexColumns.Add(
                        bool.Parse(optionItems.First(x => x.Name == (string.Format("{0}{1}", EscapeRegexCol, i))).Value));
                }

                // Sort column and sort direction are collected independently, so their lists line
                // up only when both names are present for the same indexes.
                if ((optionItems.FirstOrDefault(x => x.Name == ((string.Format("{0}{1}", SortCol, i))))) != null)
                {
                    queryParameters.ISortCol.Add(
                        int.Parse(optionItems.First(x => x.Name == ((string.Format("{0}{1}", SortCol, i)))).Value));
                }

                if ((optionItems.FirstOrDefault(x => x.Name == ((string.Format("{0}{1}", SortDir, i))))) != null)
                {
                    queryParameters.SSortDir.Add(
                        optionItems.First(x => x.Name == ((string.Format("{0}{1}", SortDir, i)))).Value);
                }
            }
        }
    }
}
