/*
 * Query parameters for paged, sortable, searchable tables. DataTableQueryParameters holds the
 * shared paging, search and sort fields, and three subclasses add host, operation type, virtual
 * machine and date filters. The archived operations and error history classes both take their
 * start dates as strings but parse them differently. The archived form is a dash-separated
 * timestamp tagged as local time. The error history form is a day/month/year string read as a
 * whole UTC day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Lannoto.Vmb.SharedContracts;
using Lannoto.Vmb.SharedContracts.DataBehaviors;

namespace Lannoto.Contracts.Data.HostManagement
{
  /// <summary>
  /// The constructor creates every list empty, so a new instance has no null lists. Nothing here
  /// checks the list lengths against IColumns or ISortingCols.
  /// </summary>
  public class DataTableQueryParameters
  {
    public DataTableQueryParameters()
    {
      BSortable = new List<bool>();
      BSearchable = new List<bool>();
      SSearchColumns = new List<string>();
      ISortCol = new List<int>();
      SSortDir = new List<string>();
      BEscapeRegexColumns = new List<bool>();
    }


    public int IDisplayStart { get; set; }
    public int IDisplayLength { get; set; }

    public int IColumns { get; set; }

    public string SSearch { get; set; }

    public bool BEscapeRegex { get; set; }

    public List<bool> BSortable { get; set; }
    public List<bool> BSearchable { get; set; }

    public int ISortingCols { get; set; }

    public string SEcho { get; set; }

    public List<string> SSearchColumns { get; set; }

    public List<int> ISortCol { get; set; }

    public List<string> SSortDir { get; set; }

    public List<bool> BEscapeRegexColumns { get; set; }
  }

  public class ArchivedOperationsQueryParameters : DataTableQueryParameters
  {
    public ArchivedOperationsQueryParameters()
    {
      this.SSelectedHosts = new List<string>();
      this.UnSelectedHosts = new List<string>();
      this.OperationTypes = new List<int>();
      this.ExcludedOperationTypes = new List<int>();
      this.SelectedVirtualMachinesIds = new List<string>();
    }

    public List<string> SSelectedHosts { get; set; }

    /// <summary>
    /// Not created by the constructor, so it stays null until assigned.
    /// </summary>
    public List<string> ColumnMapping { get; set; }

    public List<string> UnSelectedHosts { get; set; }

    public String TimeStartedFrom { get; set; }
    public String TimeStartedTo { get; set; }

    public List<int> OperationTypes { get; set; }

    public bool IncludeOldRecords { get; set; }

    public bool IncludeUnspecifiedHostRecords { get; set; }

    public List<int> ExcludedOperationTypes { get; set; }
    public List<string> SelectedVirtualMachinesIds { get; set; }

    /// <summary>
    /// Reads TimeStartedFrom with the exact invariant pattern year-month-day-hour-minute-second,
    /// separated by dashes, and only tags the result as Local without converting it. Null or empty
    /// gives null, and any other layout makes ParseExact throw FormatException.
    /// </summary>
    public DateTime? TimeStartedFromDateTime
    {
      get
      {
        if (string.IsNullOrEmpty(TimeStartedFrom))
          return null;
        return DateTime.SpecifyKind(
            DateTime.ParseExact(TimeStartedFrom, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
            DateTimeKind.Local);
      }
    }
    /// <summary>
    /// Uses the same parsing as the From property, so both ends of the range share one format and
    /// kind.
    /// </summary>
    public DateTime? TimeStartedToDateTime
    {
      get
      {
        if (string.IsNullOrEmpty(TimeStartedTo))
          return null;
        return DateTime.SpecifyKind(
            DateTime.ParseExact(TimeStartedTo, "yyyy-MM-dd-HH-mm-ss", CultureInfo.InvariantCulture),
            DateTimeKind.Local);
      }
    }

  }

  /// <summary>
  /// Unlike the archived operations parameters, this class has no virtual machine filter, and its
  /// date strings use a day/month/year form.
  /// </summary>
  public class ErrorHistoryQueryParameters : DataTableQueryParameters
  {
    public ErrorHistoryQueryParameters()
    {
      this.SSelectedHosts = new List<string>();
      this.UnSelectedHosts = new List<string>();
      this.OperationTypes = new List<int>();
      this.ExcludedOperationTypes = new List<int>();
    }

    public List<string> SSelectedHosts { get; set; }

    public List<string> ColumnMapping { get; set; }

    public List<string> UnSelectedHosts { get; set; }

    public String TimeStartedFrom { get; set; }
    public String TimeStartedTo { get; set; }

    public List<int> OperationTypes { get; set; }

    public List<int> ExcludedOperationTypes { get; set; }

    public bool IncludeOldRecords { get; set; }

    public bool IncludeUnspecifiedHostRecords { get; set; }

    /// <summary>
    /// Splits on '/' and reads index 0 as the day, 1 as the month and 2 as the year, giving
    /// midnight UTC of that day. Fewer than three parts throws IndexOutOfRangeException,
    /// non-numeric parts throw FormatException, and an impossible day or month throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    public DateTime? TimeStartedFromDateTime
    {
      get
      {
        if (string.IsNullOrEmpty(TimeStartedFrom))
          return null;
        var splittedDate = TimeStartedFrom.Split('/');
        var month = int.Parse(splittedDate[1]);
        var day = int.Parse(splittedDate[0]);
        var year = int.Parse(splittedDate[2]);
        return new DateTime(year, month, day, 0, 0, 0, 0, DateTimeKind.Utc);
      }
    }
    /// <summary>
    /// Parses like the From property but ends at 23:59:59 UTC with milliseconds left at zero, so a
    /// range bounded by the same day covers that day up to its last whole second.
    /// </summary>
    public DateTime? TimeStartedToDateTime
    {
      get
      {
        if (string.IsNullOrEmpty(TimeStartedTo))
          return null;
        var splittedDate = TimeStartedTo.Split('/');
        var month = int.Parse(splittedDate[1]);
        var day = int.Parse(splittedDate[0]);
        var year = int.Parse(splittedDate[2]);
        return new DateTime(year, month, day, 23, 59, 59, DateTimeKind.Utc);
      }
    }
  }

  /// <summary>
  /// IsPrimary defaults to true; ColumnMapping, unlike the two filter lists, is left null by the
  /// constructor.
  /// </summary>
  public class VirtualMachineQueryParameters : DataTableQueryParameters
  {
    public VirtualMachineQueryParameters()
    {
      IsPrimary = true;
      this.SSelectedHosts = new List<string>();
      this.SOtherFilters = new List<string>();
    }

    public bool IsPrimary { get; set; }
    public List<string> ColumnMapping { get; set; }
    public List<string> SSelectedHosts { get; set; }
    public List<string> SOtherFilters { get; set; }
  }
}
