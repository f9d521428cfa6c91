/*
 * A labeled point in time with a secondary flag, declared comparable to others of its type so
 * lists of them can be sorted.
 */
using System;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public partial class BackupTimeReviewBrief :
        IComparable<BackupTimeReviewBrief>
    {
        public DateTime Time { get; set; }
        public string Label { get; set; }
        public bool Secondary { get; set; }
    }
}
