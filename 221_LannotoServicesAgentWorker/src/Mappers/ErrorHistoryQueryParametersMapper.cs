/*
 * Fills an error-history query from named DataTables option items: the shared DataTables mapper
 * sets the base fields, then comma-separated host, column and operation-type values become lists.
 * Every lookup uses First, so each named item must be present or InvalidOperationException is
 * thrown.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class ErrorHistoryQueryParametersMapper
    {
        public const string SelectedHosts = "selectedHosts";
        public const string UnselectedHosts = "unselectedHosts";
        public const string ColumnMapping = "columnMapping";
        public const string timeStartedFrom = "timeStartedFrom";
        public const string timeStartedTo = "timeStartedTo";
        public const string operationTypes = "operationTypes";

        /// <summary>
        /// Marker token mixed into the selected-hosts value; it turns on old records and is
        /// stripped from both host lists.
        /// </summary>
        public const string IncludeOldRecordsString = "Include_Old";

        public static void Map(ref ErrorHistoryQueryParameters queryParameters, List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null)
            {
                queryParameters = new ErrorHistoryQueryParameters();
            }

            // The base mapper takes its ref parameter as the base type, so a local of that type is
            // passed and the result cast back.
            DataTableQueryParameters workingDataTableQueryParams = queryParameters;
            DataTablesQueryParametersMapper.Map(ref workingDataTableQueryParams, optionItems);
            queryParameters = workingDataTableQueryParams as ErrorHistoryQueryParameters;

            // Returns early when the base mapper left an object that is not an
            // ErrorHistoryQueryParameters.
            if (queryParameters == null)
            {
                return;
            }

            queryParameters.IncludeUnspecifiedHostRecords = true;
            // For example "h1,Include_Old" gives true here and ["h1"] as selected hosts; a null
            // value gives false.
            queryParameters.IncludeOldRecords = optionItems.First((x) => x.Name == SelectedHosts).Value?.Split(',').Any(s => s == IncludeOldRecordsString) == true;
            queryParameters.SSelectedHosts = string.IsNullOrEmpty(optionItems.First((x) => x.Name == SelectedHosts).Value) ? new List<string>() : optionItems.First((x) => x.Name == SelectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            queryParameters.UnSelectedHosts = string.IsNullOrEmpty(optionItems.First((x) => x.Name == UnselectedHosts).Value) ? new List<string>() : optionItems.First((x) => x.Name == UnselectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            queryParameters.ColumnMapping = string.IsNullOrEmpty(optionItems.First((x) => x.Name == ColumnMapping).Value) ? new List<string>() : optionItems.First((x) => x.Name == ColumnMapping).Value.Split(',').ToList();
            // Each token must parse as an integer, or int.Parse throws FormatException.
            queryParameters.OperationTypes = string.IsNullOrEmpty(optionItems.First((x) => x.Name == operationTypes).Value) ? new List<int>() : optionItems.First((x) => x.Name == operationTypes).Value.Split(',').Select(int.Parse).ToList();
            queryParameters.TimeStartedFrom = optionItems.First((x) => x.Name == timeStartedFrom).Value;
            queryParameters.TimeStartedTo = optionItems.First((x) => x.Name == timeStartedTo).Value;
        }
    }
}
