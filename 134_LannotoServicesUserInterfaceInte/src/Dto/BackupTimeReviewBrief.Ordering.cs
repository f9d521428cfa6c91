using System;

namespace Lannoto.Services.UserInterface.Interface.Dto
{
    public partial class BackupTimeReviewBrief
    {
        public BackupTimeReviewBrief(DateTime time, string label, bool secondary = false)
        {
            Time = time;
            Label = label;
            Secondary = secondary;
        }

        /// <summary>
        /// Orders by time; at the same time the primary run sorts before the secondary one.
        /// </summary>
        public int CompareTo(BackupTimeReviewBrief obj)
        {
            if (Time != obj.Time)
            {
                return Time.CompareTo(obj.Time);
            }

            return Secondary.CompareTo(obj.Secondary);
        }
    }
}
