/*
 * Groups maintenance metric keys under an optional total key and holds the labels used for the
 * total, the discrepancy and the group itself.
 */
using System.Collections.Generic;

namespace Lannoto.Store.Contracts.Operations.Maintenance
{
    public class MaintenanceMetricGroup
    {
        public readonly MaintenanceMetricKey? TotalKey;
        public readonly IEnumerable<MaintenanceMetricKey> MemberKeys;
        public string _groupLabel;

        private MaintenanceMetricGroup(MaintenanceMetricKey? totalKey, IEnumerable<MaintenanceMetricKey> memberKeys)
        {
            TotalKey = totalKey;
            MemberKeys = memberKeys;
        }

        public MaintenanceMetricGroup(MaintenanceMetricKey totalKey, IEnumerable<MaintenanceMetricKey> memberKeys)
            : this((MaintenanceMetricKey?)totalKey, memberKeys)
        {
        }

        public MaintenanceMetricGroup(IEnumerable<MaintenanceMetricKey> memberKeys)
            : this((MaintenanceMetricKey?)null, memberKeys)
        {
        }

        /// <summary>
        /// A params overload, so member keys can be listed inline; passing null as the total gives
        /// a group without a total key.
        /// </summary>
        public MaintenanceMetricGroup(MaintenanceMetricKey? totalKey, params MaintenanceMetricKey[] memberKeys)
            : this(totalKey, (IEnumerable<MaintenanceMetricKey>)memberKeys)
        {
        }

        public string DiscrepancyLabel = "Other";

        public string TotalLabel = "Total";

        public string GroupLabel
        {
            // Falls back in order to an explicit label, the total key's text, then
            // DefaultGroupLabel; with no label and no total key, the result is Timings.
            get { return _groupLabel ?? TotalKey?.ToString() ?? DefaultGroupLabel; }
            set { _groupLabel = value; }
        }

        public string DefaultGroupLabel = "Timings";
    }
}
