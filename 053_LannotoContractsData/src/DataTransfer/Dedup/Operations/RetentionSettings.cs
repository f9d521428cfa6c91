/*
 * Holds a retention policy made of a continuous-data-protection window, a count of backup days and
 * archive settings. It also exposes these values as named properties for tracing. The CDP window
 * is serialized as a TimeSpan and read and written in whole hours through CdpHoursToKeep. A backup
 * day count of zero is reported by RetentionDaysToKeep as the computed maximum.
 */
using System;
using System.Runtime.Serialization;

using Lannoto.Contracts.Data.DataTransfer.Dedup.Versions;
using System.Collections.Generic;
using Lannoto.Common.Tracing.Formatters;
using Lannoto.Contracts.Data.Config;


namespace Lannoto.Contracts.Data.DataTransfer.Dedup.Operations
{
  [DataContract]
  public class RetentionSettings : PolicySettings, IRenderableAsProperties
  {
    [DataMember] public TimeSpan CdpDurationToKeep;

    /// <summary>
    /// Days since 1900-01-01, computed when the type is first used. It stands in for "keep
    /// everything" when BackupDaysToKeep is 0.
    /// </summary>
    private static readonly int _maxDays = DateTime.UtcNow.Subtract(new DateTime(1900, 1, 1, 0, 0, 0, DateTimeKind.Utc)).Days;

    private int _cdpHoursToKeep = 0;
    private int _backupDaysToKeep = 0;

    public int CdpHoursToKeep
    {
      get
      {
        // The cast truncates, so a window of 90 minutes reads as 1 hour.
        return (int)this.CdpDurationToKeep.TotalHours;
      }
      set
      {
        if (value < 0 || value > TimeSpan.MaxValue.TotalHours)
        {
          throw new ArgumentOutOfRangeException(nameof(value), "Value must be 0, positive, and within TimeSpan.MaxValue.");
        }

        // The window is set from whole hours, so CdpHoursToKeep returns exactly the value that was
        // written.
        this.CdpDurationToKeep = TimeSpan.FromHours(value);
        _cdpHoursToKeep = value;
      }
    }

    /// <summary>
    /// Because the value is a DataMember property, deserialization goes through this setter, and a
    /// negative count is rejected.
    /// </summary>
    [DataMember]
    public int BackupDaysToKeep
    {
      get
      {
        return _backupDaysToKeep;
      }
      set
      {
        if (value < 0)
        {
          throw new ArgumentOutOfRangeException(nameof(value), "Value must be 0 or positive.");
        }

        _backupDaysToKeep = value;
      }
    }

    public int RetentionDaysToKeep
    {
      get
      {
        if (_backupDaysToKeep != 0)
        {
          return _backupDaysToKeep;
        }
        else
        {
          return _maxDays;
        }
      }
    }

    [DataMember]
    public Archive Archive { get; set; }

    /// <summary>
    /// RenderTo reports the effective RetentionDaysToKeep next to the raw BackupDaysToKeep. For a
    /// Dictionary, any of these names already present makes Add throw.
    /// </summary>
    public void RenderTo(IDictionary<string, object> props)
    {
      props.Add(nameof(CdpHoursToKeep), CdpHoursToKeep);
      props.Add(nameof(BackupDaysToKeep), BackupDaysToKeep);
      props.Add(nameof(RetentionDaysToKeep), RetentionDaysToKeep);
      props.Add(nameof(this.Archive), this.Archive);
    }
  }
}
