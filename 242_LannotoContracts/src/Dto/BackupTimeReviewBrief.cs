/*
 * Pairs a backup time with a label and a primary or secondary flag, and sorts such entries by
 * time.
 */
namespace Lannoto.Contracts.Dto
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

    public int CompareTo(BackupTimeReviewBrief obj)
    {
      if (this.Time != obj.Time)
      {
        return this.Time.CompareTo(obj.Time);
      }

      // Entries with the same Time fall back to Secondary, where false sorts before true, so the
      // primary entry comes first.
      return this.Secondary.CompareTo(obj.Secondary);
    }
  }
}
