/*
 * Builds an ArchivedOperationsQueryParameters from a list of named DataTables option items. The
 * shared DataTables mapper fills the base fields first. The named items are then read into host
 * lists, column mapping, operation type ids and start-time bounds, and an "Include_Old" token
 * among the selected hosts is turned into a flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Worker.Mappers {
    public static class ArchivedOperationsQueryParametersMapper{
        public const string SelectedHosts = "selectedHosts";
        public const string UnselectedHosts = "unselectedHosts";
        public const string ColumnMapping = "columnMapping";
        public const string timeStartedFrom = "timeStartedFrom";
        public const string timeStartedTo = "timeStartedTo";
        public const string operationTypes = "operationTypes";
        public const string IncludeOldRecordsString = "Include_Old";

        /// <summary>
        /// The ref parameter lets a null argument be replaced by a new instance that the caller
        /// receives. Every named item must be present, because First throws
        /// InvalidOperationException when no item matches.
        /// </summary>
        public static void Map(ref ArchivedOperationsQueryParameters queryParameters,
            List<DataTablesParametersItem> optionItems) {
            if (queryParameters == null) { queryParameters = new ArchivedOperationsQueryParameters(); }

            DataTableQueryParameters basequeryParameters = queryParameters;

            DataTablesQueryParametersMapper.Map(ref basequeryParameters, optionItems);

            // The base mapper may reassign its ref argument, so the result is cast back to the
            // derived type, and mapping stops if it is no longer one.
            queryParameters = basequeryParameters as ArchivedOperationsQueryParameters;
            if (queryParameters == null) { return; }

            queryParameters.IncludeUnspecifiedHostRecords = true;
            // For example, "a,Include_Old,b" sets IncludeOldRecords to true, and SSelectedHosts
            // becomes [a, b].
            queryParameters.IncludeOldRecords = optionItems.First(x => x.Name == SelectedHosts).Value?.Split(',').Any(s => s == IncludeOldRecordsString) == true;
            queryParameters.SSelectedHosts = string.IsNullOrEmpty(optionItems.First(x => x.Name == SelectedHosts).Value)
                ? new List<String>()
                : optionItems.First(x => x.Name == SelectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            queryParameters.UnSelectedHosts = string.IsNullOrEmpty(optionItems.First(x => x.Name == UnselectedHosts).Value)
                ? new List<String>()
                : optionItems.First(x => x.Name == UnselectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            queryParameters.ColumnMapping = string.IsNullOrEmpty(optionItems.First(x => x.Name == ColumnMapping).Value)
                ? new List<String>()
                : optionItems.First(x => x.Name == ColumnMapping).Value.Split(',').ToList();
            // int.Parse throws FormatException for any non-numeric entry, such as "1,x".
            queryParameters.OperationTypes = string.IsNullOrEmpty(optionItems.First(x => x.Name == operationTypes).Value)
                ? new List<int>()
                : optionItems.First(x => x.Name == operationTypes).Value.Split(',').Select(int.Parse).ToList();
            // The time bounds are copied as raw strings without parsing.
            queryParameters.TimeStartedFrom = optionItems.First(x => x.Name == timeStartedFrom).Value;
            queryParameters.TimeStartedTo = optionItems.First(x => x.Name == timeStartedTo).Value;
        }
    }
}
