/*
 * Turns a list of named string parameters from a DataTables-style request into a
 * DataTableQueryParameters object. The scalar settings are read first, and the column count read
 * among them then limits a loop that looks up per-column keys formed by adding the column index to
 * a prefix. Each value is looked up by exact name, and the first match wins when a name repeats.
 */
using System.Collections.Generic;
using System.Linq;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    using Lannoto.Contracts.Data.HostManagement;

    public static class DataTablesQueryParametersMapper
    {
        public const string DisplayStart = "iDisplayStart";
        public const string DisplayLength = "iDisplayLength";
        public const string Columns = "iColumns";
        public const string Search = "sSearch";
        public const string EscapeRegex = "bEscapeRegex";
        public const string SortingCols = "iSortingCols";
        public const string Echo = "sEcho";
        /// <summary>
        /// The constants ending in an underscore are prefixes: column index 0 gives names such as
        /// "bSortable_0" or "iSortCol_0".
        /// </summary>
        public const string Sortable = "bSortable_";
        public const string Searchable = "bSearchable_";
        public const string SearchCol = "sSearch_";
        public const string EscapeRegexCol = "bEscapeRegex_";
        public const string SortCol = "iSortCol_";
        public const string SortDir = "sSortDir_";

        /// <summary>
        /// The parameter is ref so that a null argument can be replaced with a new instance the
        /// caller then sees; a non-null argument is filled in place.
        /// </summary>
        public static void Map(ref DataTableQueryParameters queryParameters, List<DataTablesParametersItem> optionItems)
        {

            if (queryParameters == null) queryParameters = new DataTableQueryParameters();

            // A missing scalar key falls back to 0, an empty string or false; a key that is
            // present but not a valid number or boolean makes Parse throw, and Map stops there.
            queryParameters.IDisplayStart = optionItems.FirstOrDefault(
                x => x.Name == DisplayStart) == null
                ? (int?)0 : int.Parse(optionItems.First(
                    x => x.Name == DisplayStart).Value);

            queryParameters.IDisplayLength = optionItems.FirstOrDefault(
                x => x.Name == DisplayLength) == null
                ? (int?)0 : int.Parse(optionItems.First(
                    x => x.Name == DisplayLength).Value);

            queryParameters.IColumns = optionItems.FirstOrDefault(
                x => x.Name == Columns) == null
                ? 0 : int.Parse(optionItems.First(
                    x => x.Name == Columns).Value);

            queryParameters.SSearch = optionItems.FirstOrDefault(
                x => x.Name == Search) == null
                ? "" : optionItems.First(
                    x => x.Name == Search).Value;

            queryParameters.BEscapeRegex = optionItems.FirstOrDefault(
                x => x.Name == EscapeRegex) != null && bool.Parse(optionItems.First(
                    x => x.Name == EscapeRegex).Value);

            queryParameters.ISortingCols = optionItems.FirstOrDefault(
                x => x.Name == SortingCols) == null
                ? 0 : int.Parse(optionItems.First(
                    x => x.Name == SortingCols).Value);

            queryParameters.SEcho = optionItems.FirstOrDefault(
                x => x.Name == Echo) == null ? "" : optionItems.First(
                    x => x.Name == Echo).Value;

            // The loop runs once per column from 0 to IColumns minus one, so a missing or zero
            // iColumns skips all per-column values.
            for (var index = 0; index < queryParameters.IColumns; index++)
            {
                // Each per-column list is appended to only when its key is present, so a list
                // index need not equal the column index: with iColumns 3 and only bSortable_0 and
                // bSortable_2 sent, BSortable gains two entries and the second belongs to column
                // 2. Entries are added after whatever the lists already hold.
                if (optionItems.FirstOrDefault(
                    x => x.Name == $"{Sortable}{index}") != null)
                {
                    queryParameters.BSortable.Add(bool.Parse(optionItems.First(
                        x => x.Name == $"{Sortable}{index}").Value));
                }

                if (optionItems.FirstOrDefault(
                    x => x.Name == $"{Searchable}{index}") != null)
                {
                    queryParameters.BSearchable.Add(bool.Parse(optionItems.First(
                        x => x.Name == $"{Searchable}{index}").Value));
                }

                if (optionItems.FirstOrDefault(
                    x => x.Name == $"{SearchCol}{index}") != null)
                {
                    queryParameters.SSearchColumns.Add(optionItems.First(
                        x => x.Name == $"{SearchCol}{index}").Value);
                }

                if (optionItems.FirstOrDefault(
                    x => x.Name == $"{EscapeRegexCol}{index}") != null)
                {
                    queryParameters.BEscapeRegexColumns.Add(bool.Parse(optionItems.First(
                        x => x.Name == $"{EscapeRegexCol}{index}").Value));
                }

                if (optionItems.FirstOrDefault(
                    x => x.Name == $"{SortCol}{index}") != null)
                {
                    queryParameters.ISortCol.Add(int.Parse(optionItems.First(
                        x => x.Name == $"{SortCol}{index}").Value));
                }

                if (optionItems.FirstOrDefault(
                    x => x.Name == $"{SortDir}{index}") != null)
                {
                    queryParameters.SSortDir.Add(optionItems.First(
                        x => x.Name == $"{SortDir}{index}").Value);
                }
            }
        }

    }
}
