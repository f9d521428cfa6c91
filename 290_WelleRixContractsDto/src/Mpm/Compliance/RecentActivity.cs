/*
 * Immutable snapshot of recent compliance activity. It holds three site counts as int and five
 * activity counts as long, all set once by the constructor.
 */
using System.Runtime.Serialization;

namespace WelleRix.Contracts.Dto.Mpm.Compliance
{
    [DataContract]
    [System.Serializable]
    public class RecentActivity
    {
        /// <summary>
        /// The parameters are positional and several share a type, so a swapped argument still
        /// compiles and is stored unchanged. Callers must pass them in exactly this order.
        /// </summary>
        public RecentActivity(
            int compliantSiteCount,
            int warningSiteCount,
            int nonCompliantSiteCount,
            long autoRemediated,
            long manuallyRemediated,
            long approved,
            long warning,
            long nonCompliant)
        {
            CompliantSiteCount = compliantSiteCount;
            WarningSiteCount = warningSiteCount;
            NonCompliantSiteCount = nonCompliantSiteCount;
            AutoRemediated = autoRemediated;
            ManuallyRemediated = manuallyRemediated;
            Approved = approved;
            Warning = warning;
            NonCompliant = nonCompliant;
        }

        [DataMember]
        public int CompliantSiteCount { get; }

        [DataMember]
        public int WarningSiteCount { get; }

        [DataMember]
        public int NonCompliantSiteCount { get; }

        /// <summary>
        /// The counts are long from here on, so totals above int.MaxValue fit.
        /// </summary>
        [DataMember]
        public long AutoRemediated { get; }

        [DataMember]
        public long ManuallyRemediated { get; }

        [DataMember]
        public long Approved { get; }

        [DataMember]
        public long Warning { get; }

        [DataMember]
        public long NonCompliant { get; }
    }
}
