/*
 * Turns a list of named option items from a data-table request into an ErrorHistoryQueryParameters
 * object. The shared table options go to DataTablesQueryParametersMapper first. The host, column,
 * operation-type and time filters are then read from items looked up by fixed names.
 * Comma-separated values become lists, and the Include_Old marker in the selected hosts becomes a
 * flag instead of a host.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.UI.Service.Mappers
{
    public static class ErrorHistoryQueryParametersMapper
    {
        public const string SelectedHosts = "selectedHosts";
        public const string UnselectedHosts = "unselectedHosts";
        public const string ColumnMapping = "columnMapping";
        public const string timeStartedFrom = "timeStartedFrom";
        public const string timeStartedTo = "timeStartedTo";
        public const string operationTypes = "operationTypes";

        public const string IncludeOldRecordsString = "Include_Old";


        /// <summary>
        /// The ref parameter lets a caller pass null and get a new object back. Every named item
        /// must be in optionItems, because First throws InvalidOperationException when no item
        /// matches.
        /// </summary>
        public static void Map(ref ErrorHistoryQueryParameters queryParameters, List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null) queryParameters = new ErrorHistoryQueryParameters();

            DataTableQueryParameters dataTableQueryParameters = queryParameters;
            DataTablesQueryParametersMapper.Map(ref dataTableQueryParameters, optionItems);
            // The as cast gives null if the shared mapper swapped in an object of another type;
            // the caller's reference then ends up null and the method returns.
            queryParameters = dataTableQueryParameters as ErrorHistoryQueryParameters;

            if (queryParameters == null) return;

            queryParameters.IncludeUnspecifiedHostRecords = true;

            //special treatments
            var selectedHosts = optionItems.First(x => x.Name == SelectedHosts).Value?.Split(',') ?? new string[0];

            // Example: "h1,Include_Old,h2" sets IncludeOldRecords to true and SSelectedHosts to
            // [h1, h2].
            queryParameters.IncludeOldRecords = selectedHosts.Any(s => s == IncludeOldRecordsString);

            queryParameters.SSelectedHosts = string.IsNullOrEmpty(optionItems.First(x => x.Name == SelectedHosts).Value) ?
                new List<string>() :
                optionItems.First(x => x.Name == SelectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();

            queryParameters.UnSelectedHosts = string.IsNullOrEmpty(optionItems.First(x => x.Name == UnselectedHosts).Value) ?
                new List<string>() :
                optionItems.First(x => x.Name == UnselectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();

            queryParameters.ColumnMapping = string.IsNullOrEmpty(optionItems.First(x => x.Name == ColumnMapping).Value) ?
                new List<string>() :
                optionItems.First(x => x.Name == ColumnMapping).Value.Split(',').ToList();

            queryParameters.OperationTypes = string.IsNullOrEmpty(optionItems.First(x => x.Name == operationTypes).Value) ?
                new List<int>() :
                optionItems.First(x => x.Name == operationTypes).Value.Split(',').Select(int.Parse).ToList();

            // The time bounds are copied over as they are, with no parsing or range check.
            queryParameters.TimeStartedFrom = optionItems.First(x => x.Name == timeStartedFrom).Value;

            queryParameters.TimeStartedTo = optionItems.First(x => x.Name == timeStartedTo).Value;
        }
    }
}
