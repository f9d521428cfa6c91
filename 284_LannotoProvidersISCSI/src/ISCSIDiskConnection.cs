using System;
using System.IO;
using System.Linq;
using System.Text;
using DiscUtils;
using DiskAccessLibrary;
using Lannoto.Base.Streams;
using Lannoto.Common.Tracing;
using Lannoto.Contracts.Interfaces.FileLevelRestore;
using System.Management.Automation;

namespace Lannoto.Providers.ISCSI
{
    /// <summary> Small class to encapsulate a virtual disk parsing connection. Used for opening local files for mounting to the iScsi target, and for FLR </summary>
    public class ISCSIDiskConnection : IDisposable
    {
        public System.IO.Stream virtualDiskStream = null;
        public Lannoto.Base.Streams.DifferencingStream differencingStream = null;
        public DiskAccessLibrary.DiskImage onePassImage = null;
        public string fileName = null;

        // lun identifier to detect if this is the disk that verifyguid validated
        public int targetLun = -1;

        // device number assigned by the operating system, allowing windows storage formatting commands to message this disk
        public int deviceNumber = -1;

        // disk id for FLR
        public string FLRDiskID = null;

        // flr vdp
        public IFileLevelRestoreProvider provider = null;

        // disk used for restoration
        public DiscUtils.VirtualDisk restoreVirtualDisk = null;

        /// <summary>
        /// Verify our uniqueidentifier for this disk
        /// </summary>
        
        public static bool VerifyISCSIDisk(PSObject disk, Guid verifyGuid, out int deviceNumber, out int targetLun, out string invalidReason)
        {
            deviceNumber = -1;
            targetLun = -1;
            invalidReason = "";

            try
            {
                // A missing UniqueId or DeviceId member or value throws here. The catch below
                // turns that into a false result with a reason instead of stopping the disk scan.
                var uniqueID = disk.Members["UniqueId"].Value.ToString();
                Guid targetGuid = Guid.Empty;

                if (!VerifyISCSIDisk(uniqueID, out targetGuid, out targetLun))
                {
                    invalidReason = $"Physical Disk Unique Id invalid - {uniqueID})";
                    return false;
                }

                // A disk with a valid prefix but another session's guid is left alone, because
                // each ISCSIManager instance marks its target with a fresh guid.
                if (targetGuid.CompareTo(verifyGuid) != 0)
                {
                    invalidReason = $"Guid ({targetGuid}) doesn't match ({verifyGuid})";
                    return false;
                }

                if (!Int32.TryParse(disk.Members["DeviceId"].Value.ToString(), out deviceNumber))
                {
                    invalidReason = $"Couldn't retrieve DeviceId";
                    return false;
                }
            }
            catch (Exception exc )
            {
                invalidReason = "Exception encountered " + exc.Message;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Breakdown our uniqueidentifier to verify correctness
        /// </summary>
        private static bool VerifyISCSIDisk(string encodedUniqueID, out Guid targetGuid, out int diskLun)
        {
            targetGuid = Guid.Empty;
            diskLun = -1;
            // The disk's UniqueId is a hex string of UTF-8 bytes that must decode to exactly three
            // '#'-separated fields: the uniqueId prefix, the target guid and the LUN. Anything
            // else is rejected.
            string uniqueID = Encoding.UTF8.GetString(StringToByteArray(encodedUniqueID));
            var parts = uniqueID.Split(new char[] { '#' });

            // The prefix must match ISCSIManager.uniqueId exactly, which keeps disks from other
            // iSCSI targets on the machine from being claimed.
            if (parts.Count() != 3 || !parts[0].Equals(ISCSIManager.uniqueId))
            {
                return false;
            }

            //second element is the guid
            Guid thisGuid = Guid.Empty;
            if (!Guid.TryParse(parts[1], out thisGuid))
            {
                return false;
            }


            //third element is lun number
            int lun = -1;
            if (!Int32.TryParse(parts[2], out lun))
            {
                return false;
            }

            targetGuid = thisGuid;
            diskLun = lun;
            return true;
        }

        /// <summary> Helper function to get byte array from a hex string. </summary>
        private static byte[] StringToByteArray(string hex)
        {
            // Two hex characters make one byte, so "4142" gives two bytes. An odd trailing
            // character is ignored, and a non-hex pair makes Convert.ToByte throw, which the
            // public overload catches and reports as invalid.
            int hexStringLength = hex.Length / 2;
            byte[] b = new byte[hexStringLength];
            using (var sr = new StringReader(hex))
            {
                for (int i = 0; i < hexStringLength; i++)
                {
                    b[i] = Convert.ToByte(new string(new char[2] { (char)sr.Read(), (char)sr.Read() }), 16);
                }
            }
            return b;
        }

        /// <summary>
        /// Close streams and dispose disks
        /// </summary>
        public void Dispose()
        {
            // The differencing stream is disposed before the underlying virtual disk stream. The
            // FLR provider handle is closed only when a disk id was assigned.
            differencingStream?.Dispose();
            virtualDiskStream?.Dispose();
            restoreVirtualDisk?.Dispose();

            if (FLRDiskID != null)
            {
                provider?.CloseVirtualDisk(FLRDiskID);
            }
        }
    }
}
