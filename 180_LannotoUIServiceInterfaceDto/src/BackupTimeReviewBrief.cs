/*
 * Holds one backup time with its label and a primary-or-secondary flag, and is sortable by time.
 */
namespace Lannoto.UI.Service.Interface.Dto
{
    using System;

    public class BackupTimeReviewBrief : IComparable<BackupTimeReviewBrief>
    {
        public DateTime Time { get; set; }

        public string Label { get; set; }

        public bool Secondary { get; set; }

        public BackupTimeReviewBrief(DateTime time, string label, bool secondary)
        {
            this.Time = time;
            this.Label = label;
            this.Secondary = secondary;
        }

        /// <summary>
        /// Orders by Time first; only equal times fall through to Secondary, where false sorts
        /// before true, so a primary entry at 02:00 precedes a secondary one at 02:00. Expects a
        /// non-null argument.
        /// </summary>
        public int CompareTo(BackupTimeReviewBrief obj)
        {
            if (!this.Time.Equals(obj.Time))
            {
                return this.Time.CompareTo(obj.Time);
            }

            return Secondary.CompareTo(obj.Secondary);
        }
    }
}
