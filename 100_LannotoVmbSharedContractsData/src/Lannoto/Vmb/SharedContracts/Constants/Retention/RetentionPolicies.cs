/*
 * Default retention settings: a policy list, a four-hour CDP span from TimeSpan(4, 0, 0) and
 * weekly, monthly and yearly archive counts. The span and counts are mutable static fields, while
 * the list is built anew on every read, so a caller that edits it changes only its own copy.
 */
using System;
using System.Collections.Generic;

namespace Lannoto.Vmb.SharedContracts.Constants.Retention
{
    public static class RetentionPolicies
    {
        public static List<int> DefaultRetentionPolicies
        {
            get { return new List<int> { 0, 14, 30, 180 }; }
        }

        public static TimeSpan CdpRentetion = new TimeSpan(4, 0, 0);

        public static int ArchiveWeekly = 12;
        public static int ArchiveMonthly = 12;
        public static int ArchiveYearly = 2;
    }
}
