namespace Lannoto.Providers.HyperCbt.Helpers
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Reflection;
  using Contracts.Data.CBT;
  using Contracts.Interfaces.Logging;

  /// <summary>
  /// Contains functions to parse the changed blocks within a CBT changeset
  /// </summary>
  public class ChangeSetDataParser
  {
    /// <summary>
    /// Returns all of the raw tracked data within a CBT changeset file
    /// </summary>
    /// <param name="changeSetFilename">The full path to the changeset file</param>
    /// <param name="logProvider">Logging object</param>
    public static void GetRawTrackedData(string changeSetFilename, ILogProvider logProvider, out List<KeyValuePair<long, long>> changeSetData)
    {
      logProvider.Trace(MethodBase.GetCurrentMethod().Name, ">>>>>");
      logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Reading data for changeset file " + changeSetFilename);
      changeSetData = new List<KeyValuePair<long, long>>();
      int entryCounter = 0;
      // Each line must be "offset|length|type"; a line with fewer than three parts or non-numeric
      // numbers throws and aborts the whole read.
      using (StreamReader sr = new StreamReader(changeSetFilename))
      {
        while (sr.Peek() >= 0)
        {
          string entry = sr.ReadLine();
          if (entry != null)
          {
            string[] entryParts = entry.Split('|');
            // The entry is added before its type is checked, so EOF and size-allocation
            // notification lines are kept in the list like ordinary changes.
            KeyValuePair<long, long> currentEntry = new KeyValuePair<long, long>(Convert.ToInt64(entryParts[0]), Convert.ToInt64(entryParts[1]));
            changeSetData.Add(currentEntry);
            entryCounter++;

            if (entryParts[2].Equals(CbtRecord.NotifyType.Eof.ToString()))
            {
              logProvider.Trace(MethodBase.GetCurrentMethod().Name, "EOF notification detected: " + changeSetFilename);
              logProvider.Trace(MethodBase.GetCurrentMethod().Name, "EOF notification value: " + currentEntry.Key + "|" + currentEntry.Value);
            }
            else if (entryParts[2].Equals(CbtRecord.NotifyType.SizeAlloc.ToString()))
            {
              logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SizeAlloc notification detected: " + changeSetFilename);
              logProvider.Trace(MethodBase.GetCurrentMethod().Name, "SizeAlloc notification value: " + currentEntry.Key + "|" + currentEntry.Value);
            }
          }
        }

        logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Reading file " + changeSetFilename + " Total entries: " + Convert.ToString(entryCounter));
      }

      logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Total entries for changeset file " + changeSetFilename + ": " + Convert.ToString(entryCounter));
      logProvider.Trace(MethodBase.GetCurrentMethod().Name, "<<<<<");
    }

    /// <summary>
    /// Returns all of the changed blocks within a CBT changeset file
    /// </summary>
    /// <param name="changeSetFilename">The full path to the changeset file</param>
    /// <param name="logProvider">Logging object</param>
    public static void GetChangeSetChangedBlocks(string changeSetFilename, ILogProvider logProvider, out List<long> changedBlocks)
    {
      logProvider.Trace(MethodBase.GetCurrentMethod().Name, ">>>>>");

      changedBlocks = new List<long>();

      List<KeyValuePair<long, long>> rawChangeSetData;
      GetRawTrackedData(changeSetFilename, logProvider, out rawChangeSetData);
      if (rawChangeSetData != null && rawChangeSetData.Count > 0)
      {
        foreach (KeyValuePair<long, long> entry in rawChangeSetData)
        {
          long offset = entry.Key;
          long length = entry.Value;

          // we need to round down to the nearest 128k for offset and 128k for length
          long offsetRounded = (offset / (128 * 1024)) * (128 * 1024);
          // The end block holds the last changed byte. Example: offset 100000, length 200000 gives
          // start 0 and last byte 299999, i.e. blocks 0, 131072 and 262144.
          long endAddressRounded = ((offset + length - 1) / (128 * 1024)) * (128 * 1024);

          // Loop through to add all the blocks
          long currentAddress = offsetRounded;
          // A zero length makes the end lower than the offset; at offset 0 it gives -1 and no
          // block is added, elsewhere the start block can still be added. The same block may be
          // added again by overlapping entries.
          while (currentAddress <= endAddressRounded)
          {
            changedBlocks.Add(currentAddress);
            currentAddress += (128 * 1024);
          }
        }
      }

      logProvider.Trace(MethodBase.GetCurrentMethod().Name, "Total number of changed blocks: " + changedBlocks.Count);
      logProvider.Trace(MethodBase.GetCurrentMethod().Name, "<<<<<");
    }
  }
}
