/*
 * Fills an archived-operations query from a list of named DataTables option items. The general
 * DataTables mapper handles the shared fields first, then the extra filters are parsed. Each
 * filter arrives as a comma-separated string keyed by one of the constants below. The host lists
 * drop the old-records marker token, which sets a flag instead. The parameters object is passed by
 * ref, so a null input is replaced and the caller sees the filled instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Services.UserInterface.Worker.Helpers;

namespace Lannoto.Services.UserInterface.Worker.Mappers
{
    public static class ArchivedOperationsQueryParametersMapper
    {
        /// <summary>
        /// Every key named in the constants must be present in optionItems, since First throws
        /// InvalidOperationException when no item matches.
        /// </summary>
        public static void Map(ref ArchivedOperationsQueryParameters queryParameters, List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null)
            {
                queryParameters = new ArchivedOperationsQueryParameters();
            }

            // The base mapper takes its argument by ref as the base type, so a local of that type
            // is needed. Casting back with as yields null if the base mapper puts another type
            // there, and the method then returns early.
            DataTableQueryParameters dataTableQueryParameters = queryParameters;
            DataTablesQueryParametersMapper.Map(ref dataTableQueryParameters, optionItems);
            queryParameters = dataTableQueryParameters as ArchivedOperationsQueryParameters;

            if (!(queryParameters is ArchivedOperationsQueryParameters aoqParameters))
            {
                return;
            }

            aoqParameters.IncludeUnspecifiedHostRecords = true;
            // Example: a selectedHosts value of "h1,Include_Old" sets IncludeOldRecords to true
            // and SSelectedHosts to [h1], while a null value gives false.
            aoqParameters.IncludeOldRecords = optionItems.First(x => x.Name == SelectedHosts).Value?.Split(',').Any(s => s == IncludeOldRecordsString) == true;
            aoqParameters.SSelectedHosts =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == SelectedHosts).Value)
                    ? new List<string>()
                    : optionItems.First(x => x.Name == SelectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            aoqParameters.UnSelectedHosts =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == UnselectedHosts).Value)
                    ? new List<string>()
                    : optionItems.First(x => x.Name == UnselectedHosts).Value.Split(',').Where(s => s != IncludeOldRecordsString).ToList();
            aoqParameters.ColumnMapping =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == ColumnMapping).Value)
                    ? new List<string>()
                    : optionItems.First(x => x.Name == ColumnMapping).Value.Split(',').ToList();
            // Each token goes through int.Parse, so "1,3" gives [1, 3], while a non-numeric token
            // throws FormatException.
            aoqParameters.OperationTypes =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == operationTypes).Value)
                    ? new List<int>()
                    : optionItems.First(x => x.Name == operationTypes).Value.Split(',').Select(int.Parse).ToList();
            aoqParameters.TimeStartedFrom = optionItems.First(x => x.Name == timeStartedFrom).Value;
            aoqParameters.TimeStartedTo = optionItems.First(x => x.Name == timeStartedTo).Value;
        }

        public const string SelectedHosts = "selectedHosts";
        public const string UnselectedHosts = "unselectedHosts";
        public const string ColumnMapping = "columnMapping";
        public const string timeStartedFrom = "timeStartedFrom";
        public const string timeStartedTo = "timeStartedTo";
        public const string operationTypes = "operationTypes";
        public const string IncludeOldRecordsString = @"Include_Old";
    }
}
