/*
 * Fills an ArchivedOperationsQueryParameters from the name/value option items sent with a data
 * table request. The shared base mapper runs first over the same items. Each named option is then
 * looked up, and its comma-separated value is split into host, column and operation-type lists,
 * while the time bounds are copied as strings. Every named option must be present, because each
 * lookup uses First, which throws when no item matches.
 */
namespace Lannoto.UI.Service.Mappers
{
    using System.Collections.Generic;
    using System.Linq;

    using Lannoto.Contracts.Data.HostManagement;

    public static class ArchivedOperationsQueryParametersMapper
    {
        public const string SelectedHosts = "selectedHosts";

        public const string UnselectedHosts = "unselectedHosts";

        public const string ColumnMapping = "columnMapping";

        public const string timeStartedFrom = "timeStartedFrom";

        public const string timeStartedTo = "timeStartedTo";

        public const string operationTypes = "operationTypes";

        /// <summary>
        /// Marker that can appear among the selected hosts; it sets IncludeOldRecords and is
        /// filtered out of both host lists.
        /// </summary>
        public const string IncludeOldRecordsString = "Include_Old";

        public static void Map(
            ref ArchivedOperationsQueryParameters queryParameters, List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null)
            {
                queryParameters = new ArchivedOperationsQueryParameters();
            }

            DataTableQueryParameters baseQueryParametes = queryParameters;
            DataTablesQueryParametersMapper.Map(ref baseQueryParametes, optionItems);
            // The base mapper may swap the object through ref; if the result is not the archived
            // type, the as cast yields null and mapping stops.
            queryParameters = baseQueryParametes as ArchivedOperationsQueryParameters;

            if (queryParameters == null)
            {
                return;
            }

            queryParameters.IncludeUnspecifiedHostRecords = true;
            // A null value gives an empty array, so the flag is false; "a,Include_Old" gives true
            // and hosts ["a"].
            string[] options = optionItems.First(x => x.Name == SelectedHosts).Value?.Split(',') ?? new string[0];
            queryParameters.IncludeOldRecords = options.Any(s => s == IncludeOldRecordsString);
            queryParameters.SSelectedHosts = !string.IsNullOrEmpty(optionItems.First(x => x.Name == SelectedHosts).Value) 
                ? optionItems.First(x => x.Name == SelectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList() 
                : new List<string>();

            queryParameters.UnSelectedHosts = !string.IsNullOrEmpty(optionItems.First(x => x.Name == UnselectedHosts).Value)
                ? optionItems.First(x => x.Name == UnselectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList() 
                : new List<string>();

            queryParameters.ColumnMapping = string.IsNullOrEmpty(optionItems.First(x => x.Name == ColumnMapping).Value)
                ? new List<string>()
                : optionItems.First(x => x.Name == ColumnMapping).Value.Split(',').ToList();

            // Each entry must parse as an int; "1,x" throws FormatException, leaving earlier
            // fields already set.
            queryParameters.OperationTypes = !string.IsNullOrEmpty(optionItems.First(x => x.Name == operationTypes).Value)
                ? optionItems.First(x => x.Name == operationTypes).Value.Split(',').Select(int.Parse).ToList()
                : new List<int>();

            queryParameters.TimeStartedFrom = optionItems.First(x => x.Name == timeStartedFrom).Value;
            queryParameters.TimeStartedTo = optionItems.First(x => x.Name == timeStartedTo).Value;
        }
    }
}
