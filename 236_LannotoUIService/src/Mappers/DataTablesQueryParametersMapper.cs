/*
 * Turns a flat list of name/value option items into a DataTableQueryParameters object. Map first
 * reads the single-valued settings by fixed name: missing numbers become 0, missing text becomes
 * an empty string and a missing escape flag becomes false. It then loops over the columns. For
 * each one it appends values found under the per-column names, which are built from a prefix plus
 * the column index. The caller passes the target by ref, so a null target is replaced by a new
 * instance that the caller receives.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.UI.Service.Mappers {
    using System.Linq;

    using Lannoto.Contracts.Data.HostManagement;

    public static class DataTablesQueryParametersMapper {

        #region Constants

        /// <summary>
        /// Option names are matched exactly, with case sensitivity, against
        /// DataTablesParametersItem.Name.
        /// </summary>
        public const string DisplayStart = "iDisplayStart";

        public const string DisplayLength = "iDisplayLength";

        public const string Columns = "iColumns";

        public const string Search = "sSearch";

        public const string EscapeRegex = "bEscapeRegex";

        public const string SortingCols = "iSortingCols";

        public const string Echo = "sEcho";

        /// <summary>
        /// The per-column prefixes end in an underscore and get the column index appended, so
        /// Sortable with index 2 gives "bSortable_2".
        /// </summary>
        public const string Sortable = "bSortable_";

        public const string Searchable = "bSearchable_";

        public const string SearchCol = "sSearch_";

        public const string EscapeRegexCol = "bEscapeRegex_";

        public const string SortCol = "iSortCol_";

        public const string SortDir = "sSortDir_";

        #endregion

        #region API

        /// <summary>
        ///     Map the OptionItems from the Request into the respective parameters
        /// </summary>
        public static void Map(ref DataTableQueryParameters queryParameters, List<DataTablesParametersItem> optionItems) {
            // Existing list contents on a passed-in instance are not cleared, because the column
            // loop only calls Add.
            if (queryParameters == null) {
                queryParameters = new DataTableQueryParameters();
            }

            // DisplayStart
            queryParameters.IDisplayStart = optionItems.FirstOrDefault(x => x.Name == DisplayStart) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == DisplayStart).Value);

            // DisplayLength
            queryParameters.IDisplayLength = optionItems.FirstOrDefault(x => x.Name == DisplayLength) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == DisplayLength).Value);

            // iColumns
            queryParameters.IColumns = optionItems.FirstOrDefault(x => x.Name == Columns) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == Columns).Value);

            // sSearch
            queryParameters.SSearch = optionItems.FirstOrDefault(x => x.Name == Search) == null
                ? ""
                : optionItems.First(x => x.Name == Search).Value;

            // bEscapeRegex
            queryParameters.BEscapeRegex = optionItems.FirstOrDefault(x => x.Name == EscapeRegex) != null
                                           && bool.Parse(optionItems.First(x => x.Name == EscapeRegex).Value);

            // iSortingCols
            queryParameters.ISortingCols = optionItems.FirstOrDefault(x => x.Name == SortingCols) == null
                ? 0
                : int.Parse(optionItems.First(x => x.Name == SortingCols).Value);

            // sEcho
            queryParameters.SEcho = optionItems.FirstOrDefault(x => x.Name == Echo) == null
                ? ""
                : optionItems.First(x => x.Name == Echo).Value;

            // bSortable_i, bSearchable_i, sSearch_i, bEscapeRegex_i, iSortCol_i, sSortDir_i
            // every column comes with its own option items, so there are never more columns than items
            int columnCount = Math.Min(queryParameters.IColumns, optionItems.Count);
            // The loop bound is the smaller of IColumns and the item count. For example, iColumns
            // = 10 with 4 items loops i = 0..3, and a missing or zero iColumns skips the loop.
            for ( int i = 0; i < columnCount; i++ ) {
                // Each lookup scans the list twice, and with duplicate names the first match wins.
                // A missing per-column item is skipped rather than padded, so a list position
                // equals the column index only when every earlier column supplied that item.
                // bool.Parse throws a FormatException for anything other than true or false.
                if (optionItems.FirstOrDefault(x => x.Name == string.Format("{0}{1}", Sortable, i)) != null) {
                    queryParameters.BSortable.Add(
                        bool.Parse(optionItems.First(x => x.Name == string.Format("{0}{1}", Sortable, i)).Value));
                }

                if (optionItems.FirstOrDefault(x => x.Name == string.Format("{0}{1}", Searchable, i)) != null) {
                    queryParameters.BSearchable.Add(
                        bool.Parse(optionItems.First(x => x.Name == string.Format("{0}{1}", Searchable, i)).Value));
                }

                // Per-column search strings are stored unparsed.
                if (optionItems.FirstOrDefault(x => x.Name == string.Format("{0}{1}", SearchCol, i)) != null) {
                    queryParameters.SSearchColumns.Add(
                        optionItems.First(x => x.Name == string.Format("{0}{1}", SearchCol, i)).Value);
                }

                if (optionItems.FirstOrDefault(x => x.Name == string.Format("{0}{1}", EscapeRegexCol, i)) != null) {
                    queryParameters.BEscapeRegexColumns.Add(
                        bool.Parse(optionItems.First(x => x.Name == string.Format("{0}{1}", EscapeRegexCol, i)).Value));
                }

                // Sort columns are read under the same column bound, not ISortingCols. int.Parse
                // throws on non-numeric or out-of-range text.
                if (optionItems.FirstOrDefault(x => x.Name == string.Format("{0}{1}", SortCol, i)) != null) {
                    queryParameters.ISortCol.Add(
                        int.Parse(optionItems.First(x => x.Name == string.Format("{0}{1}", SortCol, i)).Value));
                }

                // Sort directions are kept as raw strings, with no check on their value.
                if (optionItems.FirstOrDefault(x => x.Name == string.Format("{0}{1}", SortDir, i)) != null) {
                    queryParameters.SSortDir.Add(
                        optionItems.First(x => x.Name == string.Format("{0}{1}", SortDir, i)).Value);
                }
            }
        }

        #endregion
    }
}
