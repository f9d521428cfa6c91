using System;
using System.Collections.Generic;

namespace Lannoto.Constants.Retention
{
    public static class RetentionPolicies
    {
        /* CDP RETENTION - probably shouldn't be used for generic things */
        public static TimeSpan CdpRentetion = new TimeSpan(4, 0, 0);

        /// <summary>
        /// Every read returns a new list, so callers may change it without affecting other callers
        /// or later reads.
        /// </summary>
        public static List<Int32> DefaultRetentionPolicies
        {
            get
            {
                return new List<Int32>
                {
                    0,
                    14,
                    30,
                    180,
                };
            }
        }
        /// <summary>
        /// Gets or sets the number of weeks a regular backup history entry is archived
        /// </summary>
        public static int ArchiveWeekly = 12;  // 12 weeks

        /// <summary>
        /// Gets or sets the number of months a regular backup history entry is archived
        /// </summary>
        public static int ArchiveMonthly = 12;

        /// <summary>
        /// Gets or sets the number of years a regular backup history entry is archived
        /// </summary>
        public static int ArchiveYearly = 2;
    }
}
