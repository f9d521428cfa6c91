/*
 * Queries WMI for every logical disk, turns each into a LogicalDrive, and renders them as one
 * localized text report. GetHDLResults calls GetLogicalDrives, which fills a fresh list and
 * signals failure through its bool result and an out exception instead of throwing. On success
 * each drive becomes a block of formatted lines, and network drives are also resolved to a UNC
 * path through Pathing.GetUNCPath. On failure the report holds the exception's message and stack
 * trace, and those of any inner exception.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using System.Text;
using Lannoto.Resources.Strings;

namespace Lannoto.ErrorReporter
{
    public static class HardDiskLister
    {
        /// <summary>
        /// Returns true when an exception was caught and false on success. DriveCollection is
        /// replaced with a new list, so whatever the caller passed in is dropped.
        /// </summary>
        private static bool GetLogicalDrives(ref List<LogicalDrive> DriveCollection, out System.Exception Ex)
        {
            // Ex is preset to a plain exception so the out value is never null, even on success.
            Ex = new System.Exception();
            try
            {
                DriveCollection = new List<LogicalDrive>();

                List<string> listDeviceIDs = new List<string>();

                ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_LogicalDisk");
                foreach (ManagementObject drive in searcher.Get())
                {
                    LogicalDrive LD = new LogicalDrive();
                    // Each WMI property is copied only when present, so an absent value leaves the
                    // matching LogicalDrive property null instead of throwing on ToString.
                    if (drive["Description"] != null) LD.Description = drive["Description"].ToString();
                    if (drive["DeviceID"] != null) LD.DeviceID = drive["DeviceID"].ToString();
                    if (drive["FileSystem"] != null) LD.FileSystem = drive["FileSystem"].ToString();
                    if (drive["FreeSpace"] != null) LD.FreeSpace = drive["FreeSpace"].ToString();
                    if (drive["DriveType"] != null) LD.DriveType = drive["DriveType"].ToString();
                    if (drive["Name"] != null) LD.Name = drive["Name"].ToString();
                    if (drive["Size"] != null) LD.Size = drive["Size"].ToString();
                    if (drive["VolumeName"] != null) LD.VolumeName = drive["VolumeName"].ToString();
                    if (drive["VolumeSerialNumber"] != null) LD.VolumeSerialNumber = drive["VolumeSerialNumber"].ToString();

                    // Drives are kept once per DeviceID: a later disk reporting the same ID is
                    // dropped, and so is a second null ID.
                    if (!listDeviceIDs.Contains(LD.DeviceID))
                    {
                        listDeviceIDs.Add(LD.DeviceID);
                        DriveCollection.Add(LD);
                    }
                }
                return false;
            }
            catch (System.Exception ex)
            {
                Ex = ex;
                return true;
            }
        }

        public static string GetHDLResults()
        {
            StringBuilder LDSB = new StringBuilder();
            List<LogicalDrive> DriveCollection = new List<LogicalDrive>();
            System.Exception Ex;
            
            if (!GetLogicalDrives(ref DriveCollection, out Ex))
            {
                foreach (LogicalDrive LD in DriveCollection)
                {
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_Description, LD.Description));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_DeviceID, LD.DeviceID));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_FileSystem, LD.FileSystem));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_FreeSpace, LD.FreeSpace));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_Drive_Type, LD.DriveType));

                    // Custom Handling for UNC Path
                    if(LD.DriveType == "4")
                    {
                        // WMI DriveType 4 marks a network drive, and these are the only drives for
                        // which a UNC path is looked up.
                        System.Exception Ex2;
                        string UNCPath = Pathing.GetUNCPath(LD, out Ex2);
                        LDSB.AppendLine(string.Format(ErrorReporterResources.str_UNC_Path1, UNCPath));
                        // GetUNCPath returns the literal text "Exception" on failure, so that
                        // value triggers printing Ex2's details under the line already showing it.
                        if (UNCPath == "Exception")
                        {
                            LDSB.AppendLine(Ex2.Message + "\n");
                            LDSB.AppendLine(Ex2.StackTrace + "\n");
                        }
                    }

                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_Name3, LD.Name));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_Size, LD.Size));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_VolumeName, LD.VolumeName));
                    LDSB.AppendLine(string.Format(ErrorReporterResources.str_VolumeSerialNumber, LD.VolumeSerialNumber));

                    // Blank lines separate drive blocks but are not added after the last one; the
                    // reference comparison works because each list entry is a distinct object.
                    if(LD != DriveCollection[DriveCollection.Count-1])
                        LDSB.AppendLine("\n\n\n\n");
                }
            }
            else
            {
                // On failure nothing from a partly filled drive list is printed, only the error
                // text and the localized closing request.
                LDSB.AppendLine(ErrorReporterResources.str_Error_while_retrieving_drive_list);
                LDSB.AppendLine(Ex.Message + "\n");
                LDSB.AppendLine(Ex.StackTrace + "\n");
                if (Ex.InnerException != null)
                {
                    LDSB.AppendLine(Ex.InnerException.Message + "\n");
                    LDSB.AppendLine(Ex.InnerException.StackTrace + "\n");
                }
                LDSB.AppendLine(ErrorReporterResources.str_Please_send_the_above_text_to_support_at_lannoto);
            }
            return LDSB.ToString();
        }
    }
}
