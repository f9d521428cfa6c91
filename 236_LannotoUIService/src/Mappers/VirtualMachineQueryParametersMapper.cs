/*
 * Fills a VirtualMachineQueryParameters from the name/value option list sent with a DataTables
 * request. DataTablesQueryParametersMapper.Map fills the shared fields first through the base
 * type. The virtual-machine-specific options are then read by the names held in the four
 * constants.
 */
#region

using System.Collections.Generic;
using System.Linq;
using Lannoto.Contracts.Data.HostManagement;
using Lannoto.Contracts.Interfaces.Logging;

#endregion

namespace Lannoto.UI.Service.Mappers
{

    public static class VirtualMachineQueryParametersMapper
    {
        public const string ColumnMapping = "columnMapping";

        public const string IsPrimary = "isPrimary";

        public const string SelectedHosts = "selectedHosts";

        public const string OtherFilters = "otherFilters";

        /// <summary>
        /// queryParameters is passed by ref, so a null argument is replaced with a new instance
        /// that the caller receives. If the base mapper hands back an object that is not a
        /// VirtualMachineQueryParameters, the cast yields null, the method returns early and the
        /// caller's reference becomes null.
        /// </summary>
        public static void Map(
            ref VirtualMachineQueryParameters queryParameters,
            List<DataTablesParametersItem> optionItems)
        {
            if (queryParameters == null)
            {
                queryParameters = new VirtualMachineQueryParameters();
            }
            DataTableQueryParameters dataTabQueryParameters = queryParameters;
            DataTablesQueryParametersMapper.Map(ref dataTabQueryParameters, optionItems);
            queryParameters = dataTabQueryParameters as VirtualMachineQueryParameters;
            if (queryParameters == null)
            {
                return;
            }
            // IsPrimary is set only when the option is present. An empty value means true;
            // otherwise bool.Parse applies, so "false" gives false and a non-boolean value throws
            // FormatException.
            if (optionItems.FirstOrDefault(x => x.Name == IsPrimary) != null)
            {
                queryParameters.IsPrimary =
                    string.IsNullOrEmpty(optionItems.First(x => x.Name == IsPrimary).Value)
                    || bool.Parse(optionItems.First(x => x.Name == IsPrimary).Value);
            }
            // The three list options use First, which throws InvalidOperationException when the
            // option is absent. Values are split on commas without trimming: "a,b" gives two
            // entries, "a,,b" keeps an empty middle entry and an empty value gives an empty list.
            queryParameters.ColumnMapping =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == ColumnMapping).Value)
                    ? new List<string>()
                    : optionItems
                        .First(x => x.Name == ColumnMapping).Value
                        .Split(',')
                        .ToList();

            queryParameters.SSelectedHosts =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == SelectedHosts).Value)
                    ? new List<string>()
                    : optionItems
                        .First(x => x.Name == SelectedHosts).Value
                        .Split(',')
                        .ToList();

            queryParameters.SOtherFilters =
                string.IsNullOrEmpty(optionItems.First(x => x.Name == OtherFilters).Value)
                    ? new List<string>()
                    : optionItems
                        .First(x => x.Name == OtherFilters).Value
                        .Split(',')
                        .ToList();
        }
    }
}
