/*
 * Builds a plain-text summary of the Hyper-V virtual machine configuration XML files under the
 * machine's ProgramData folder. For each file it parses a HyperVConfig and writes the machine's
 * identity, drives and snapshot data root. It then opens each listed snapshot's own configuration
 * file when that file exists and writes its details and child snapshot GUIDs. Errors never escape:
 * a failing file adds its message and the loop moves on, and a failure to reach the folder adds
 * its message and ends the scan.
 */
using System;
using System.IO;
using System.Text;

using Lannoto.Contracts.Data.HyperV;
using Lannoto.Providers.HyperV;
using Lannoto.Providers.HyperV.HyperVConfigParser;
using Lannoto.Resources.Strings;

namespace Lannoto.ErrorReporter {
    /// <summary>
    /// Provides an easy means of collecting information about the existing Hyper-V virtual machines.
    /// </summary>
    public static class VMInfo {

        public static String GetVMInfo() {
            StringBuilder sb = new StringBuilder();
            try {

                // If PROGRAMDATA is not set, Path.Combine throws, and the outer catch leaves only
                // that message in the result.
                string vmPath = Path.Combine(Environment.GetEnvironmentVariable("PROGRAMDATA"), @"Microsoft\Windows\Hyper-V\Virtual Machines\");
                foreach (string vmFile in Directory.GetFiles(vmPath, "*.xml")) {
                    try {
                        // The search pattern alone can also return names with longer extensions,
                        // so the suffix is checked again before a file is described.
                        if (!vmFile.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) continue; // only info on XML files

                        sb.AppendLine("___________________________________");
                        sb.AppendLine(String.Format(ErrorReporterResources.str_VM2, vmFile));

                        HyperVConfig config = new HyperVConfig(vmFile);
                        sb.AppendLine(String.Format(ErrorReporterResources.str_Guid, config.Guid));
                        sb.AppendLine(String.Format(ErrorReporterResources.str_Name1, config.Name));
                        sb.AppendLine(String.Format(ErrorReporterResources.str_Notes, config.Notes));
                        sb.AppendLine(String.Format(ErrorReporterResources.str_Parent, config.ParentId));

                        // Snapshot drives print flush left while the machine's own drives are
                        // indented by one tab, which keeps the two lists apart in the text.
                        foreach (Drive d in config.SnapshotDrives) {
                            sb.AppendLine(String.Format("{0}:\t{1}", d.DriveType, d.DrivePath));
                        }

                        foreach (Drive d in config.Drives) {
                            sb.AppendLine(String.Format("\t{0}:\t{1}", d.DriveType, d.DrivePath));
                        }

                        String snapshotRoot = config.SnapShotsDataRoot;
                        sb.AppendLine(String.Format(ErrorReporterResources.str_Snapshots_Data_Root, snapshotRoot));
                        // The counter rises for every snapshot, even one whose file is missing, so
                        // the Snapshots heading appears only when the first snapshot's file
                        // exists. With snapshot A missing and B present, B is listed without a
                        // heading.
                        int snapshotCount = 0;
                        foreach (Snapshot s in config.Snapshots) {
                            snapshotCount++;

                            /*
                                Keep in mind that checkpoints that have had their "Device Remove" invoked would no longer have their XMLs but would be on the VHD/VHDX files so we
                                are clear on the possiblity there could be a number of snapshots in the GUID's section yet the XMLs may not show all of them because some were removed
                            */
                            if (File.Exists(s.ConfigFilePath)) {
                                HyperVConfig snapshot_config = new HyperVConfig(s.ConfigFilePath);
                                if (snapshotCount == 1) {
                                    sb.AppendLine(ErrorReporterResources.str_Snapshots);
                                }
                                sb.AppendLine("\t" + s.GUID);
                                sb.AppendLine(String.Format(ErrorReporterResources.str_Name2, snapshot_config.Name));
                                sb.AppendLine(String.Format(ErrorReporterResources.str_Notes1, snapshot_config.Notes));
                                sb.AppendLine(String.Format(ErrorReporterResources.str_ParentID, snapshot_config.ParentId));
                                sb.AppendLine(String.Format(ErrorReporterResources.str_Data_Root, snapshot_config.SnapShotsDataRoot));
                                foreach (Drive d in snapshot_config.Drives) {
                                    sb.AppendLine(String.Format("\t\t{0}:\t{1}", d.DriveType, d.DrivePath));
                                }
                                foreach (Snapshot ss in snapshot_config.Snapshots) {
                                    sb.AppendLine(String.Format("\t\t\t{0}", ss.GUID));
                                }
                                sb.AppendLine("");
                            } else {
                                // The message names the snapshot data root, not the missing file
                                // path.
                                sb.AppendLine(String.Format(ErrorReporterResources.str_Path_in_Snapshots_Root_Path_does_not_exist, snapshotRoot));
                            }
                        }
                    } catch (System.Exception e) {
                        // Only the message is kept, without the stack trace, and the next file is
                        // processed.
                        sb.AppendLine(e.Message);
                    }
                }
            } catch (System.Exception e) {
                sb.AppendLine(e.Message);
            }
            return sb.ToString();
        }
    }
}
