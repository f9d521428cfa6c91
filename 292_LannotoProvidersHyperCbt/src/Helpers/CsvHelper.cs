/*
 * Decides whether a disk on a cluster shared volume (CSV) may be getting redirected rather than
 * direct I/O, using two separate checks. Both return true when they find a problem and false
 * otherwise. CheckForRedirectedIoEvent asks the host environment provider for System log events
 * with a given id from a recent time window and parses each event's XML for a volume name.
 * CheckCsvRedirectedSettings runs the Get-ClusterSharedVolumeState cmdlet in a local PowerShell
 * runspace and compares three state properties of the matching volume with the direct values held
 * in the public constants. Neither check keeps any state between calls.
 */
namespace Lannoto.Providers.HyperCbt.Helpers
{
  using System;
  using System.Collections.ObjectModel;
  using System.Diagnostics.Eventing.Reader;
  using System.IO;
  using System.Management.Automation;
  using System.Management.Automation.Runspaces;
  using System.Reflection;
  using System.Xml;
  using Contracts.Interfaces.HostManagement;
  using Contracts.Interfaces.Logging;

  /// <summary>
  /// Contains functions to check settings on CSV volumes to ensure that access is direct and not redirected
  /// </summary>
  public static class CsvHelper
  {
    /// <summary>
    /// StateInfo property name
    /// </summary>
    public const string StateInfoPropName = "StateInfo";

    /// <summary>
    /// Direct setting
    /// </summary>
    public const string StateInfoDirect = "Direct";

    /// <summary>
    /// Setting name
    /// </summary>
    public const string FileSystemRedirectedIOPropName = "FileSystemRedirectedIOReason";

    /// <summary>
    /// Direct setting
    /// </summary>
    public const string FileSystemRedirectedIOReasonDirect = "NotFileSystemRedirected";

    /// <summary>
    /// Setting name
    /// </summary>
    public const string BlockRedirectedIOReasonPropName = "BlockRedirectedIOReason";

    /// <summary>
    /// Direct setting
    /// </summary>
    public const string BlockRedirectedIOReasonDirect = "NotBlockRedirected";

    /// <summary>
    /// Opens a new runspace on each call and closes it after Invoke, so every call pays the
    /// runspace start-up cost. The returned objects carry the volume properties that
    /// CheckCsvRedirectedSettings reads by name.
    /// </summary>
    private static Collection<PSObject> GetClusterSharedVolumeState()
    {
      Runspace runspace = RunspaceFactory.CreateRunspace();
      runspace.Open();

      // PowerShell Standard has no Runspace.CreatePipeline; a PowerShell pipeline on the runspace
      // runs the script the same way.
      PowerShell pipeline = PowerShell.Create();
      pipeline.Runspace = runspace;
      pipeline.AddScript("Get-ClusterSharedVolumeState");

      Collection<PSObject> results = pipeline.Invoke();
      runspace.Close();
      return results;
    }

    /// <summary>
    /// Returns the CSV volume path from a redirected event
    /// </summary>
    /// <param name="ev">Event record</param>
    /// <param name="logProvider">Log provider</param>
    /// <returns>Path of CSV volume</returns>
    private static string GetCsvVolumeFromRedirectEvent(EventRecord ev, ILogProvider logProvider)
    {
      try
      {
        // ToXml renders the event as XML. The scan stops at the first Data element whose Name
        // attribute is VolumeName and takes the node that follows its start tag.
        using (XmlReader reader = XmlReader.Create(new StringReader(ev.ToXml())))
        {
          while (reader.Read())
          {
            if (reader.IsStartElement())
            {
              if (reader.Name == "Data")
              {
                if (reader["Name"] == "VolumeName")
                {
                  // This Read moves to the element's content, and for a text node Value is the
                  // volume name. When the element has no text, Value comes from whatever node
                  // follows, which is typically an empty string that callers treat as unparsable.
                  if (reader.Read())
                  {
                    return reader.Value;
                  }
                }
              }
            }
          }
        }

        logProvider.Trace("EventParser.GetCsvVolumeFromRedirectEvent", "Unable to parse volume name from event");
      }
      catch (Exception e)
      {
        // Errors in rendering or reading the XML are only logged, so every failure path ends in
        // the empty-string return.
        logProvider.Trace("EventParser.GetCsvVolumeFromRedirectEvent", "Exception: " + e.Message);
      }

      // Can't find volume name
      return string.Empty;
    }

    /// <summary>
    /// Helper function to check for events
    /// </summary>
    /// <param name="eventId">Event id</param>
    /// <param name="drivePath">Drive path</param>
    /// <param name="csLifetime">CS lifetime</param>
    /// <param name="safetyBuffer">Safety buffer</param>
    /// <param name="hostEnvironmentProvider">Host environmenmt provider</param>
    /// <param name="logProvider">Log provider</param>
    /// <returns>if function succeeds</returns>
    public static bool CheckForRedirectedIoEvent(string eventId, string drivePath, int csLifetime, int safetyBuffer, IHostEnvironmentProvider hostEnvironmentProvider, ILogProvider logProvider)
    {
      string methodName = MethodBase.GetCurrentMethod().Name;

      // The look-back window is csLifetime + safetyBuffer seconds before now. For example, 3600
      // and 300 select events from the last 3900 seconds, which is 65 minutes.
      DateTime evCheckTime = DateTime.Now - new TimeSpan(0, 0, 0, csLifetime + safetyBuffer);
      logProvider.Trace(methodName, "Checking for occurences of event id " + eventId + " since " + evCheckTime.ToString(@"dd/MM/yyyy HH:mm:ss"));

      var evs = hostEnvironmentProvider.GetSystemLogEvents(eventId, evCheckTime);
      logProvider.Trace(methodName, "Found " + evs.Count + " events");
      if (evs.Count > 0)
      {
        foreach (EventRecord ev in evs)
        {
          string volPath = CsvHelper.GetCsvVolumeFromRedirectEvent(ev, logProvider);
          if (string.IsNullOrEmpty(volPath))
          {
            // An event whose volume name can't be read is counted against this disk. A single
            // unparsable event makes the whole check return true without looking at the remaining
            // events.
            logProvider.Trace(methodName, "Unable to parse volume name in System Event; for safety purposes, assuming redirected event happened on drive " + drivePath);
            logProvider.Trace(methodName, "CheckForCsvRedirectedAccess checks failed (safety precaution)");
            return true;
          }

          logProvider.Trace(methodName, "Checking whether event on volume " + volPath + " affects current disk " + drivePath);
          // A volume matches only when its name occurs inside drivePath after the first character,
          // using an ordinal, case-insensitive comparison. A match at index 0, or no match, moves
          // on to the next event.
          if (drivePath.IndexOf(volPath, StringComparison.OrdinalIgnoreCase) > 0)
          {
            logProvider.Trace(methodName, "CheckForCsvRedirectedAccess checks failed (system event deteced on drive)");
            return true;
          }
        }
      }

      // False means there was no event in the window, or none whose volume name was found inside
      // drivePath.
      return false;
    }

    /// <summary>
    /// Makes sure that CSV volume containing the disk has non-redirected state configured
    /// </summary>
    /// <param name="drivePath">Path of volume desired</param>
    /// <param name="logProvider">Log provider</param>
    /// <returns>if function succeeds</returns>
    public static bool CheckCsvRedirectedSettings(string drivePath, ILogProvider logProvider)
    {
      string methodName = MethodBase.GetCurrentMethod().Name;

      // Exceptions from the runspace or the cmdlet are not caught here and reach the caller.
      Collection<PSObject> results = CsvHelper.GetClusterSharedVolumeState();
      logProvider.Trace(methodName, "GetClusterSharedVolumeState returned " + results.Count + " results");

      foreach (PSObject res in results)
      {
        string volumeFriendlyName = res.Members["VolumeFriendlyName"].Value.ToString();
        // Uses the same containment rule as the event check: a friendly name found at index 0 of
        // drivePath, or not found at all, is treated as a different volume.
        if (drivePath.IndexOf(volumeFriendlyName, StringComparison.OrdinalIgnoreCase) <= 0)
        {
          logProvider.Trace(methodName, "Settings on volume " + volumeFriendlyName + " do not affect current disk " + drivePath);
        }
        else
        {
          logProvider.Trace(methodName, "Settings on volume " + volumeFriendlyName + " affects current disk " + drivePath);
          logProvider.Trace(methodName, "Now checking for settings");

          // The three properties are checked in the order StateInfo, FileSystemRedirectedIOReason,
          // BlockRedirectedIOReason. The first one that differs case-insensitively from its direct
          // value returns true, and any later matching volumes are not examined.
          string setting = res.Members[CsvHelper.StateInfoPropName].Value.ToString();
          if (!string.Equals(setting, CsvHelper.StateInfoDirect, StringComparison.OrdinalIgnoreCase))
          {
            logProvider.Trace(methodName, "StateInfo is " + setting + ": CheckForCsvRedirectedAccess checks failed");
            return true;
          }
          else
          {
            logProvider.Trace(methodName, "StateInfo setting is: " + setting);
          }

          setting = res.Members[CsvHelper.FileSystemRedirectedIOPropName].Value.ToString();
          if (!string.Equals(setting, CsvHelper.FileSystemRedirectedIOReasonDirect, StringComparison.OrdinalIgnoreCase))
          {
            logProvider.Trace(methodName, "FileSystemRedirectedIOReason is " + setting + ": CheckForCsvRedirectedAccess checks failed");
            return true;
          }
          else
          {
            logProvider.Trace(methodName, "FileSystemRedirectedIOReason setting is: " + setting);
          }

          setting = res.Members[CsvHelper.BlockRedirectedIOReasonPropName].Value.ToString();
          if (!string.Equals(setting, CsvHelper.BlockRedirectedIOReasonDirect, StringComparison.OrdinalIgnoreCase))
          {
            logProvider.Trace(methodName, "BlockRedirectedIOReason is " + setting + ": CheckForCsvRedirectedAccess checks failed");
            return true;
          }
          else
          {
            logProvider.Trace(methodName, "BlockRedirectedIOReason setting is: " + setting);
          }
        }
      }

      // False when no returned volume matched drivePath, or when every matching volume reported
      // all three direct values.
      return false;
    }
  }
}
