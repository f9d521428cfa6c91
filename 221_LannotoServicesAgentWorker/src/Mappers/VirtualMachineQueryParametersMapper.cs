/*
 * Fills VirtualMachineQueryParameters from a list of named table options. It first lets
 * DataTablesQueryParametersMapper set the shared table fields, then reads the VM-specific
 * isPrimary, columnMapping, selectedHosts and otherFilters items. Names are matched
 * case-sensitively.
 */
using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;

namespace Lannoto.Services.Agent.Worker.Mappers
{
    public static class VirtualMachineQueryParametersMapper
    {
        public const string ColumnMapping = "columnMapping";
        public const string IsPrimary = "isPrimary";
        public const string SelectedHosts = "selectedHosts";
        public const string OtherFilters = "otherFilters"; 

        /// <summary>
        /// Mapper from List of DataTablesParametersItem to VirtualMachineQueryParameters
        /// Add some other key parameters
        /// </summary>
        public static void Map(
            ref VirtualMachineQueryParameters queryParameters,
            List<DataTablesParametersItem> optionItems)
        {
            // A null argument is replaced with a new instance, and the caller receives it through
            // the ref parameter.
            if (queryParameters == null)
            {
                queryParameters = new VirtualMachineQueryParameters();
            }

            var queryParametersData = queryParameters as DataTableQueryParameters;

            DataTablesQueryParametersMapper.Map(ref queryParametersData, optionItems);

            // If the base mapper leaves an object that isn't a VirtualMachineQueryParameters, the
            // cast yields null, the method returns early, and the caller is left with null.
            queryParameters = queryParametersData as VirtualMachineQueryParameters;

            if (queryParameters == null) return;

            // A missing isPrimary item leaves the existing value untouched.
            if (optionItems.FirstOrDefault(x => x.Name == IsPrimary) != null)
            {
                // An empty value means true; otherwise bool.Parse accepts only "true" or "false"
                // in any case and throws on other text.
                queryParameters.IsPrimary = string.IsNullOrEmpty(optionItems.First(x => x.Name == IsPrimary).Value) ||
                                            bool.Parse(optionItems.First(x => x.Name == IsPrimary).Value);
            }

            // The columnMapping item must be present, because First throws otherwise. An empty
            // value gives an empty list, and "a,b" gives ["a","b"], with no trimming, so "a, b"
            // yields " b".
            queryParameters.ColumnMapping = string.IsNullOrEmpty(optionItems
                    .First(x => x.Name == ColumnMapping).Value)
                ? new List<string>()
                : optionItems
                    .First(x => x.Name == ColumnMapping).Value
                    .Split(',').ToList();

            // selectedHosts and otherFilters follow the same rule: each must exist, and an empty
            // value maps to an empty list, while any other value is split on commas.
            queryParameters.SSelectedHosts = string.IsNullOrEmpty(optionItems
                    .First(x => x.Name == SelectedHosts).Value)
                ? new List<string>()
                : optionItems
                    .First(x => x.Name == SelectedHosts).Value
                    .Split(',').ToList();

            queryParameters.SOtherFilters = string.IsNullOrEmpty(optionItems
                .First(x => x.Name == OtherFilters).Value)
                ? new List<string>()
                : optionItems
                    .First(x => x.Name == OtherFilters).Value
                    .Split(',').ToList();
        }
    }
}
