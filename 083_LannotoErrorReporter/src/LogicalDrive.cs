/*
 * Carries one Win32_LogicalDisk row as strings. HardDiskLister fills it property by property and
 * passes it to Pathing.GetUNCPath, which reads only DeviceID.
 */
using System.IO;
using System.Management;

namespace Lannoto.ErrorReporter
{
    public class LogicalDrive
    {
        /// <summary>
        /// Every field holds the WMI value's ToString text, so FreeSpace and Size are byte counts
        /// written as text and DriveType is compared as the string "4". A field stays null when WMI
        /// returned no value.
        /// </summary>
        string description;
        string deviceID;
        string driveType;
        string fileSystem;
        string freeSpace;
        string name;
        string size;
        string volumeName;
        string volumeSerialNumber;

        public string Description
        {
            get { return description; }
            set { description = value; }
        }

        /// <summary>
        /// DeviceID is the key HardDiskLister uses to drop duplicate disks.
        /// </summary>
        public string DeviceID
        {
            get { return deviceID; }
            set { deviceID = value; }
        }

        public string FileSystem
        {
            get { return fileSystem; }
            set { fileSystem = value; }
        }
        
        public string FreeSpace
        {
            get { return freeSpace; }
            set { freeSpace = value; }
        }

        public string Name
        {
            get { return name; }
            set { name = value; }
        }

        public string DriveType
        {
            get { return driveType; }
            set { driveType = value; }
        }
        
        public string Size
        {
            get { return size; }
            set { size = value; }
        }

        public string VolumeName
        {
            get { return volumeName; }
            set { volumeName = value; }
        }

        public string VolumeSerialNumber
        {
            get { return volumeSerialNumber; }
            set { volumeSerialNumber = value; }
        }

        public LogicalDrive() {}
    }
}
