/*
 * Describes an event log query: the log to read (the System log by default, addressed as a log
 * name), a root node, an optional start date and a set of filters. Each filter matches an event
 * ID, a provider by name or GUID, an optional level and a grouping number.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

namespace Lannoto.Contracts.Data.HostManagement
{
  public class EventLogQueryParameters
  {
    public const string SystemEventLog = "System";
    public const string DefaultRootNode = "System";

    public string LogPath = SystemEventLog;
    public PathType PathType = PathType.LogName;

    public IEnumerable<EventFilter> EventFilters;
    public string RootNode = DefaultRootNode;
    public DateTime? DateFrom;

    public enum Levels
    {
      Critical,
      Error,
      Warning,
      Information,
      Verbose
    }

    public class EventFilter
    {
      public uint EventId;
      public string ProviderName;
      public Guid? ProviderGuid;
      public Levels? Level;
      public int Grouping;
    }
  }
}
