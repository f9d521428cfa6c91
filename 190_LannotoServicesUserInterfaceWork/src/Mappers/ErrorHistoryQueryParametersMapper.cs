/*
 * Fills an ErrorHistoryQueryParameters from a list of named DataTables option items. The object
 * first passes through the shared DataTablesQueryParametersMapper, and then the host, column,
 * operation-type and start-time items are read into the error-history fields. The parameter is
 * taken by ref, so a null from the caller becomes a new object and the caller receives whatever
 * the base mapping leaves.
 */
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ErrorHistoryQueryParametersMapper
    {        
        /// <summary>
        /// Map looks up each named item with First, so every one must be present in the list or
        /// InvalidOperationException is thrown.
        /// </summary>
        public const string SelectedHosts = "selectedHosts";
        public const string UnselectedHosts = "unselectedHosts";
        public const string ColumnMapping = "columnMapping";
        public const string timeStartedFrom = "timeStartedFrom";
        public const string timeStartedTo = "timeStartedTo";
        public const string operationTypes = "operationTypes";
        public const string IncludeOldRecordsString = "Include_Old";

        public static void Map(ref ErrorHistoryQueryParameters queryParameters,
            System.Collections.Generic.List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null)
            {
                queryParameters = new ErrorHistoryQueryParameters();
            }

            // The base mapper takes a ref to DataTableQueryParameters, so the object goes through
            // a local of that type and is cast back; if another type comes back, the cast gives
            // null and the caller's reference ends up null.
            DataTableQueryParameters qp = queryParameters;
            DataTablesQueryParametersMapper.Map(ref qp, optionItems);
            queryParameters = qp as ErrorHistoryQueryParameters;

            if (queryParameters == null)
            {
                return;                
            }            

            queryParameters.IncludeUnspecifiedHostRecords = true;
            // For a selectedHosts value of "h1,Include_Old,h2", IncludeOldRecords becomes true and
            // SSelectedHosts below becomes [h1, h2]; a null value gives false through the == true
            // comparison.
            queryParameters.IncludeOldRecords = optionItems.First(x => x.Name == SelectedHosts).Value?.Split(',').Any(s => s == IncludeOldRecordsString) == true;
            // Remove the magic value
            queryParameters.SSelectedHosts = string.IsNullOrEmpty(optionItems.First(x => x.Name == SelectedHosts).Value) ? new System.Collections.Generic.List<string>() : optionItems.First(x => x.Name == SelectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            // Remove the magic value
            queryParameters.UnSelectedHosts = string.IsNullOrEmpty(optionItems.First(x => x.Name == UnselectedHosts).Value) ? new System.Collections.Generic.List<string>() : optionItems.First(x => x.Name == UnselectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            queryParameters.ColumnMapping = string.IsNullOrEmpty(optionItems.First(x => x.Name == ColumnMapping).Value) ? new System.Collections.Generic.List<string>() : optionItems.First(x => x.Name == ColumnMapping).Value.Split(',').ToList();
            // Each comma-separated token goes through int.Parse, so a non-numeric or empty token
            // throws FormatException; a null or empty value gives an empty list.
            queryParameters.OperationTypes = string.IsNullOrEmpty(optionItems.First(x => x.Name == operationTypes).Value) ? new System.Collections.Generic.List<int>() : optionItems.First(x => x.Name == operationTypes).Value.Split(',').Select(int.Parse).ToList();
            queryParameters.TimeStartedFrom = optionItems.First(x => x.Name == timeStartedFrom).Value;
            queryParameters.TimeStartedTo = optionItems.First(x => x.Name == timeStartedTo).Value;
        }
    }    
}
