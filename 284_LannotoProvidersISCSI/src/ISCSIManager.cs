using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Management.Automation;
using System.Diagnostics;
using System.Text;

using ISCSI.Server;
using DiskAccessLibrary;

using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Providers.Powershell;
using Lannoto.Common.Tracing;
using System.IO;
using System.Globalization;

namespace Lannoto.Providers.ISCSI
{
    public class ISCSIManager
    {
        private readonly ISCSIServer iscsiSrv;
        private readonly string iscsiIqn;
        private readonly int iscsiPort;

        public const string uniqueId = "VellarelInstantBoot";

        private Guid targetGuid;

        private List<ISCSIDiskConnection> targetDisks;

        private bool disposed;

        public ISCSIManager(List<ISCSIDiskConnection> disks, string iqn, int port)
        {
            // The guid is created per instance and appended to the IQN, so each manager gets its
            // own node address. GetIscsiTargets and ConfirmSession filter on that address, and
            // disks are matched by it through their UniqueId.
            targetGuid = Guid.NewGuid();

            iscsiIqn = $"{iqn}:{targetGuid}";
            iscsiPort = port;

            targetDisks = disks;

            var targets = new List<ISCSITarget>();

            // The LUN a disk gets on the target is its index in this list. RetrieveDisks relies on
            // this when it indexes targetDisks by the LUN decoded from the disk's UniqueId, so the
            // list order must not change after construction.
            var diskImages = targetDisks.Select(conn => conn.onePassImage).Cast<Disk>().ToList();

            var newTarget = new ISCSITarget(iscsiIqn, diskImages);
            // The target stamps its disks' identity with this guid and prefix. VerifyISCSIDisk
            // later decodes them to find which Windows disk is which.
            newTarget.lannotoGuid = targetGuid;
            newTarget.lannotoPrefix = uniqueId;

            targets.Add(newTarget);

            Log($"ISCSIServer Target: {iscsiIqn} Port: {iscsiPort} Disk Count: {disks.Count}");

            iscsiSrv = new ISCSIServer();

            iscsiSrv.AddTargets(targets);
        }

        protected void Log(string text, Exception ex = null, [CallerMemberName] string memberName = null)
        {
            if (ex == null)
            {
                Tracer.Info(text, this, memberName);
            }
            else
            {
                Tracer.Error(text, ex, this, memberName);
            }

            if (Environment.UserInteractive)
            {
                Console.WriteLine(text);
            }
        }

        /// <summary> Start Server :) </summary>
        public void StartServer()
        {
            Tracer.Info("Starting ISCSI Server", this);

            try
            {
                iscsiSrv.Start(iscsiPort);
            }
            catch (Exception exc)
            {
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_006", exc);
            }
        }

        /// <summary>Start the ISCSI Client</summary>
        public void StartClient()
        {
            Tracer.Info("Starting ISCSI Client", this);

            try
            {
                // The order is required: the portal must exist before Windows can discover the
                // target, the target must be connected before a session exists, and disks only
                // appear once the session is up.
                AddTargetPortal();

                ConnectTarget();

                ConfirmSession();

                RetrieveDisks();
            }
            catch (Exception exc)
            {
                throw new Exception("Start Client Exception", exc);
            }
        }
        private void AddTargetPortal()
        {
            var existingPortal = GetTargetPortal();

            // An existing portal for the same address and port is treated as a leftover from
            // another run and fails the start rather than being reused.
            if (existingPortal != null)
            {
                Log("An identical target portal configuration already exists");
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_008");
            }

            PowershellCommandBuilder
                .CreateCommand("New-IscsiTargetPortal")
                    .AddParameter("TargetPortalAddress", "127.0.0.1")
                    .AddParameter("TargetPortalPortNumber", iscsiPort)
                .WithError("ALTERR_INSTANTBOOT_HYPERV_009")
                .ExecuteWithoutOutput();

            existingPortal = GetTargetPortal();

            if (existingPortal == null)
            {
                Log("Target portal was not found. It was not added properly");
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_011");
            }
        }

        /// <summary> Find existing Targetportal, if one exists </summary>
        private PSObject GetTargetPortal()
        {
            var targetPortals = PowershellCommandBuilder
                .CreateCommand("Get-IscsiTargetPortal")
                .WithError("ALTERR_INSTANTBOOT_HYPERV_007")
                .Execute();

            foreach (PSObject targetPortal in targetPortals)
            {
                var address = ((string) targetPortal.Members["TargetPortalAddress"].Value).Trim();
                // The portal port comes back as a ushort, so it is unboxed as ushort; unboxing it
                // as int would throw.
                var portNumber = (ushort) targetPortal.Members["TargetPortalPortNumber"].Value;

                // Only the loopback portal on this instance's port counts as ours. The address
                // comparison is case-insensitive only for "localhost".
                if ("127.0.0.1".Equals(address) || "localhost".Equals(address.ToLowerInvariant()))
                {
                    if (iscsiPort == portNumber)
                    {
                        return targetPortal;
                    }
                }
            }

            return null;
        }

        private void ConnectTarget()
        {
            // Discovery through the new portal is asynchronous, so the target may take a while to
            // appear. The code polls once a second for up to 30 seconds, then fails.
            var deadline = new Deadline(TimeSpan.FromSeconds(30));
            var iscsiTargets = GetIscsiTargets();

            //Correctly updating to parallel targets depends first on if this command can be run multiple times on the windows
            //end, and if multiple targets would be aware of the unique portals for each target. I wouldn't assume this would
            //be the case, without testing.
            //This should be the only change to enable multiple targets - and it should still be a 1:1 mapping of targets <> disks

            while (iscsiTargets.Length != 1)
            {
                Log("Waiting for IscsiTarget to be created.");
                if (!deadline.SleepAtMost(TimeSpan.FromSeconds(1)))
                {
                    Log("Deadline expired when attempting Connect-IscsiTarget");
                    throw new Exception("ALTERR_INSTANTBOOT_HYPERV_013");
                }

                iscsiTargets = GetIscsiTargets();
            }

            // A target that is already connected means another session owns it, so the code fails
            // instead of sharing it.
            bool connectedCheck = (bool) iscsiTargets[0].Members["IsConnected"].Value;
            if (connectedCheck)
            {
                Log("Only one iscsi target was found but it was already connected");
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_014");
            }

            //obeservation: connecting to multiple targets is done as connection 1 tx -> Set up disks on windows
            //                                                          connection 2 tx -> Set up disks on windows 
            // You cannot specify the question "Is this next disk part of the other disk" and have the windows OS determine the correct order
            // Enumerating target->disk correspondence seems critical - we can only do so if there is even 1 disk response during instance boot.
            // yet - we can't correspondences from disk to targets. i.e. we can't determine the exact target which failed, if one target does
            // manage to attach properly via windows. we may determine the correct errored out target, through a disk being found with the given
            // prefix guid and lun - though this is just a hack. A real fix would yield target ownership over disks.

            //There might be a smarter way to go about this via retreiving UniqueIds, but is it worth the investment?


            PowershellCommandBuilder
                .CreateCommand("Connect-IscsiTarget")
                    .AddParameter("IsPersistent", false)
                .WithError("ALTERR_INSTANTBOOT_HYPERV_015")
                .ExecuteWithInput(iscsiTargets);

            iscsiTargets = GetIscsiTargets();

            if (iscsiTargets.Length != 1)
            {
                Log("Could not retrieve iscsi target");
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_016");
            }

            if (!(bool) iscsiTargets[0].Members["IsConnected"].Value)
            {
                Log("Iscsi target did not connect");
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_017");
            }
        }

        /// <summary> Disconnect the given target, so we can get rid of it. </summary>
        private void DisconnectTarget()
        {
            PSObject[] iscsiTargets = GetIscsiTargets();

            if (iscsiTargets.Length != 1)
            {
                throw new Exception("Zero/Multiple ISCSITargets found!");
            }

            if (!(bool) iscsiTargets[0].Members["IsConnected"].Value)
            {
                throw new Exception("ISCSITarget already disconnected");
            }

            PowershellCommandBuilder
                .CreateCommand("Disconnect-IscsiTarget")
                    .AddParameter("Confirm", false)
                .ExecuteWithInput(iscsiTargets);

            iscsiTargets = GetIscsiTargets();

            // This indexes the re-queried array without checking its length, so a target that
            // vanished after disconnect throws here. Dispose logs that as a failure.
            if ((bool) iscsiTargets[0].Members["IsConnected"].Value)
            {
                throw new Exception("Disconnect unsuccessful");
            }
        }

        private PSObject[] GetIscsiTargets()
        {
            return PowershellCommandBuilder
                .CreateCommand("Get-IscsiTarget")
                .WithError("ALTERR_INSTANTBOOT_HYPERV_012")
                .Execute()
                .Where(x => iscsiIqn.Equals((string) x.Members["NodeAddress"].Value))
                .ToArray();
        }

        private void ConfirmSession()
        {
            PSObject[] iscsiSessions = PowershellCommandBuilder
                .CreateCommand("Get-IscsiSession")
                .WithError("ALTERR_INSTANTBOOT_HYPERV_018")
                .Execute()
                .Where(x => iscsiIqn.Equals((string) x.Members["TargetNodeAddress"].Value))
                .ToArray();

            // Exactly one session must exist for this IQN. None means the connect did not take,
            // and more than one would make the disk mapping ambiguous.
            if (iscsiSessions.Length != 1)
            {
                Log($"Did not find exactly one iscsi session. Found {iscsiSessions.Length} instead.");
                throw new Exception("ALTERR_INSTANTBOOT_HYPERV_019");
            }
        }

        private void RetrieveDisks()
        {
            Log("Retrieving windows disks associated with the iscsi session");
            //somehow, find the disks
            DateTime startTime = DateTime.UtcNow;

            long attempt = 0;

            int foundCount = 0;
            do
            {
                Log($"Attempt {++attempt}");
                if (attempt > 1)
                {
                    // The first query runs at once and later ones wait 30 seconds. With the
                    // 5-minute limit checked after each pass, that allows roughly ten attempts,
                    // and a pass can finish just past the limit.
                    Thread.Sleep(30000);
                }

                var windowsDisks = PowershellCommandBuilder
                                               .CreateCommand("Get-PhysicalDisk")
                                               .WithError("ALTERR_INSTANTBOOT_HYPERV_057")
                                                .Execute();
                //it has been found in prior handling fo this error code that if some disks
                //"Time out" while other disks return successfully, we can consider the multipath failure
                //a success. If none of the paths have returned a disk - that would be a confirmed failure

                //Previous disk filtering couldn't ensure if the state of a Windows PSObject carried a present-day iSCSI disk
                if (windowsDisks.Count >= targetDisks.Count)
                {
                    // The count restarts on each pass, so only disks seen in the same
                    // Get-PhysicalDisk result count toward completion.
                    foundCount = 0;
                    foreach (var physicalDisk in windowsDisks)
                    {
                        int thisDeviceNumber, thisTargetLun;
                        string invalidReason;

                        if (ISCSIDiskConnection.VerifyISCSIDisk(physicalDisk, targetGuid, out thisDeviceNumber, out thisTargetLun, out invalidReason))
                        {
                            Log($"Found disk {thisTargetLun}: Device number: {thisDeviceNumber}");
                            ++foundCount;
                            // The decoded LUN indexes targetDisks directly. A LUN outside
                            // 0..Count-1 would throw out of the loop and end StartClient with an
                            // exception.
                            var recipient = targetDisks[thisTargetLun];
                            recipient.deviceNumber = thisDeviceNumber;
                            recipient.targetLun = thisTargetLun;
                        }
                        else
                        {
                            Log("Invalid iSCSI Disk: "+invalidReason);
                        }
                    }
                }
            } while (foundCount < targetDisks.Count && (DateTime.UtcNow - startTime) < TimeSpan.FromMinutes(5));
        }

        /// <summary> Controls the COLD/OFFLINE state of a given windows disk. Must Dispose() to Cold and reattach to Online </summary>
        public void SwitchDisks(bool online)
        {
            string status = online ? "online" : "offline";
            Log("Turning Disks " + status);

            foreach (var thisDisk in targetDisks)
            {
                // diskpart reads its commands from stdin, one per line: select the disk by its OS
                // device number, then change its state. A disk still at -1 produces an invalid
                // select.
                string[] diskUpDown = {
                    $"select disk {thisDisk.deviceNumber}", 
                    $"{status} disk"
                 };

                var commandResults = PowershellCommandBuilder
               .CreateCommand("diskpart")
               .ExecuteWithInput(diskUpDown);

                StringBuilder sbResult = new StringBuilder();

                // The output is gathered but not checked, so diskpart errors do not raise here.
                foreach (PSObject current in commandResults)
                {
                    sbResult.Append(current);
                }
            }
        }

        /// <summary> Set all the disks to ReadOnly - copying </summary>
        public void SetDisksReadOnly(bool readOnly)
        {
            string newMode = readOnly ? "Read Only" : "Read/Write";
            
            Log("Setting disk to " + newMode);

            foreach (var dk in targetDisks)
            {
                PowershellCommandBuilder.CreateCommand("Set-Disk")
                    .AddParameter("Number", dk.deviceNumber)
                    .AddParameter("IsReadOnly", readOnly)
                    .WithError("ALTERR_ISCSIMANAGER_001")
                    .ExecuteWithoutOutput();
            }
        }

        /// <summary> Allocate a drive letter to the disks. This is possible only when the disk is online - </summary>
        public List<string> GetDriveLetters(out string exceptionMessage)
        {
            Log("Retrieving Drive letters");
            				       
			List<string> letterSet = new List<string>();
            
            bool unmountingException = false;

            foreach (var thisDisk in targetDisks)
            {
                var partitions = PowershellCommandBuilder.CreateCommand("Get-Partition")
                                                          .AddParameter("DiskNumber", thisDisk.deviceNumber)
                                                          .Execute();

                // A disk with no partitions stops the whole call, even if earlier disks already
                // produced letters.
                if (partitions.Count == 0)
                {
                    throw new Exception("ALTERR_DISKMOUNTRESTORE_006");
                }

                Log($"Retrieved {partitions.Count()} partition(s) for disk {thisDisk.deviceNumber}");

                //if exception occurs - assume allocation failure, for now
                foreach (var partition in partitions)
                {
                    try
                    {
                        string letter = ExtractDriveLetter(partition);

                        letterSet.Add(letter);
                    }
                    catch (Exception ex)
                    {
                        // elaborate that this is the last partition.
                        string addendum = ".";
                        Log("Partition failed to mount: " + ex.Message+ addendum);
                        unmountingException = true;
                    }
                }
            }

            // When at least one letter was assigned, a partial failure is reported through
            // exceptionMessage rather than thrown.
            if (unmountingException)
            {
                exceptionMessage = "ALTERR_DISKMOUNTRESTORE_007";
                if (letterSet.Count == 0)
                {
                    throw new Exception("ALTERR_DISKMOUNTRESTORE_006");
                }
            }
            else
            {
                exceptionMessage = null;
            }

            return letterSet;
        }

        private void ValidatePartition(PSObject partition)
        {
            var volumes = PowershellCommandBuilder.CreateCommand("Get-Volume")
                                                       .ExecuteWithInput(partition);

            // If volumes is null, the null-conditional makes this comparison false, and the
            // indexing below then throws.
            if (volumes?.Count == 0)
            {
                throw new Exception("Partition doesn't contain a mountable volume.");
            }

            PSObject volumeSet = volumes[0];

            string filesystem = volumeSet.Members["FileSystem"].Value?.ToString() ?? "Unknown";
            string size = volumeSet.Members["Size"].Value?.ToString() ?? "Unknown";

            Log("Partition has volume of size " + size + " with filesystem " + filesystem + ".");
        }

        private void AssignDriveLetter(PSObject partition)
        {
            // This is most likely required due to the separate nature of disks attached(possibly read-only disks).
            // The Powershell command below will assign a drive letter to a filesystem that doesn't have a drive letter, if possible.
            // note that the power shell here seems to always return null - even when we were successful in attaching a driveletter.
            PowershellCommandBuilder
               .CreateCommand("Add-PartitionAccessPath")
                   .AddParameter("AssignDriveLetter")
               .ExecuteWithInput(partition);
        }

        private string ExtractDriveLetter(PSObject partition)
        {
            var diskNumber = partition.Members["DiskNumber"].Value.ToString();
            var partitionNumber = partition.Members["PartitionNumber"].Value.ToString();
            var gptType = partition.Members["GptType"].Value?.ToString();
            var mbrType = partition.Members["MbrType"].Value?.ToString();

            Log("Disk " + diskNumber + " Partition " + partitionNumber + " has type " + (gptType ?? mbrType) + ".");

            string letter;
            if (GetDriveLetter(partition, out letter))
            {
                Log("Windows assigned " + letter + ":");
                return letter;
            }

            // This path runs only when Windows did not auto-assign a letter. The volume is logged
            // first, then a letter is requested, then the partition is read again because the
            // assign command returns nothing.
            ValidatePartition(partition);

            AssignDriveLetter(partition);

            //retrieve the partition state again
            Log("Retrieving Windows assigned drive letter attempt #2.");

            var partition2 = PowershellCommandBuilder.CreateCommand("Get-Partition").ExecuteWithInput(partition);

            if (partition2?.Count != 1)
            {
                throw new Exception("Couldn't retrieve partition after letter assignment.");
            }

            partition = partition2[0];

            if (!GetDriveLetter(partition, out letter))
            {
                throw new Exception("Failed to assign drive letter.");
            }

            Log("Attempt #2 Windows assigned " + letter + ":");

            return letter; 
        }

        private bool GetDriveLetter(PSObject partition, out string letter)
        {
            letter = partition.Members["DriveLetter"].Value.ToString();

            // An unassigned DriveLetter comes back as the NUL character, not as an empty value, so
            // both cases count as "no letter".
            return !(string.IsNullOrEmpty(letter) || letter.Equals("\0"));
        }

        public void RemoveDriveLetters()
        {
            foreach (var thisDisk in targetDisks)
            {
                var partitions = PowershellCommandBuilder.CreateCommand("Get-Partition")
                                                           .AddParameter("DiskNumber", thisDisk.deviceNumber)
                                                           .Execute();
                if (partitions.Count() == 0)
                {
                    // This returns rather than continues, so one disk with no partitions leaves
                    // the letters on all later disks in place.
                    return;
                }

                foreach (var partition in partitions)
                {
                    var dl = partition.Members["DriveLetter"].Value.ToString();

                    if (string.IsNullOrEmpty(dl) || dl.Equals("\0"))
                    {
                        continue;
                    }

                    var partitionNumber = partition.Members["PartitionNumber"].Value.ToString();
                    int outVal;
                    // A partition number that fails to parse leaves outVal at 0.
                    Int32.TryParse(partitionNumber, out outVal);

                    PowershellCommandBuilder.CreateCommand("Remove-PartitionAccessPath")
                                            .AddParameter("DiskNumber", thisDisk.deviceNumber)
                                            .AddParameter("PartitionNumber", outVal)
                                            .AddParameter("AccessPath", $"{dl}:")
                                            .ExecuteWithoutOutput();
                }
            }
        }

        /// <summary> This function is very costly. </summary>
        private char GetNextAvailableDriveLetter()
        {
            List<int> unusedLetters = new List<int>();
            for (int i = 0; i < 26; i++)
            {
                // 0x41 is 'A', so the list holds the 26 codes for 'A' through 'Z'. Each drive
                // root's first character removes its letter. If all 26 are taken, indexing [0]
                // throws and the catch returns 'X'.
                unusedLetters.Add(i + 0x41);
            }
            try
            {
                DriveInfo[] drives = DriveInfo.GetDrives();

                foreach (DriveInfo d in drives)
                {
                    unusedLetters.Remove(d.Name[0]);
                }
                return (char)unusedLetters[0];
            }
            catch (Exception)
            {
                // This accomplishes the task and allows the driveletters to be properly serviced on the target for mounting
                // this code should stay until further notice. in the event a bad drive letter accidentally gets assigned to a
                // future partition, we would have a page stating explicitly what drive we believe the machine should get.

                return 'X';
            }
        }
        
        public bool VerifyDisks()
        {
            //if there are any failed disks
            foreach (var thisDisk in targetDisks)
            {
                // The mapping is complete only when every disk got both a device number and a LUN
                // from RetrieveDisks.
                if (thisDisk.deviceNumber == -1 || thisDisk.targetLun == -1)
                {
                    Log("Disk verification failed!");
                    return false;
                }
            }

            Log("Disk Verification ok!");
            return true;
        }
        
        /// <summary> Kick out the current target portal, so new ones can be created and not clash with this one.</summary>
        private void RemoveTargetPortal()
        {
            if (GetTargetPortal() == null)
            {
                // Nothing to remove
                return;
            }

            try
            {
                Process iscsicli = new Process();
                // The Exited handler pulses this same process object. Waiting under the lock
                // blocks until iscsicli exits, which matters because the portal is re-checked
                // right after.
                lock (iscsicli)
                {
                    using (iscsicli)
                    {
                        iscsicli.StartInfo.FileName = "iscsicli";
                        iscsicli.StartInfo.UseShellExecute = true;
                        iscsicli.StartInfo.CreateNoWindow = true;
                        iscsicli.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        iscsicli.StartInfo.Arguments = "RemoveTargetPortal 127.0.0.1 " +
                            iscsiPort.ToString(CultureInfo.InvariantCulture);
                        iscsicli.Exited += (sender, args) =>
                        {
                            // Pulse that we are done on the monitor for the process instance.
                            lock (iscsicli)
                            {
                                Monitor.PulseAll(iscsicli);
                            }
                        };
                        iscsicli.EnableRaisingEvents = true;
                        iscsicli.Start();
                        // Monitor.Wait releases the lock while it waits, which lets the Exited
                        // handler take it and pulse.
                        Monitor.Wait(iscsicli);
                    }
                }
            }
            catch (Exception exc)
            {
                throw new Exception("Exception " + exc.Message + " in iscsicli RemoveTargetPortal");
            }


            if (GetTargetPortal() != null)
            {
                throw new Exception("Remove ISCSITargetPortal didn't work");
            }
        }

        /// <summary> clean up this object properly. </summary>
        public void Dispose()
        {
            //guard for multiple dispose calls
            if (disposed)
            {
                return;
            }
            // A null IQN means construction did not finish, so there is nothing to tear down.
            if (iscsiIqn == null)
            {
                Log("ISCSI IQN is null");
                return;
            }

            Log("Disposing");

            // Teardown is the reverse of setup: disks offline, target disconnect, portal removal,
            // then server stop. Each step has its own catch so one failure does not skip the rest.
            try
            {
                Log("Switching disks to offline");
                SwitchDisks(false);
            }
            catch (Exception exc)
            {
                Log("Failed to Switch disks to offline " + exc.Message);
            }

            try
            {
                Log("Disconnecting Target");
                DisconnectTarget();
            }
            catch (Exception exc)
            {
                Log("Failed to disconnect target " + exc.Message);
            }

            try
            {
                Log("Removing Target Portal");
                RemoveTargetPortal();
            }
            catch (Exception exc)
            {
                Log("Failed to remove target portal " + exc.Message);
            }

            try
            {
                if (iscsiSrv != null)
                {
                    Log("Stopping ISCSI Server");
                    iscsiSrv.Stop();
                }
            }
            catch (Exception exc)
            {
                Log("Failed to stop ISCSI Server " + exc.Message);
            }
            Log("Disposed!");

            // The flag is set only after a full pass, so a Dispose that returned early on a null
            // IQN can run again.
            disposed = true;
        }
    }
}
