/*
 * Reads a Hyper-V virtual machine configuration XML file into cached fields and writes changes
 * back through a ParseXml document. The full constructor loads the file and then runs the get
 * functions in a fixed order, because later ones read fields that earlier ones set. The snapshot
 * data root and the parent id feed snapshot loading, and drives, snapshots, VSV and BIN feed the
 * combined lists. Each listed snapshot is loaded as its own HyperVConfig from the snapshot data
 * root. Public getters return the cached values, while setters only change the loaded document
 * until saveConfig is called.
 */
using System.Collections.Generic;
using System.IO;
using Lannoto.Contracts.Data.HyperV;
using Lannoto.Contracts.Interfaces.HyperV;
using Lannoto.Providers.HyperV.HyperVConfigParser;

namespace Lannoto.Providers.HyperV
{
    /// <summary>
    /// Class that handles parsing a hyper-v config XML file.
    /// 
    /// Used to encapsulate the actual XML reading, allowing this library to react upon MS changes in the underlaying XML structure
    /// </summary>
    public class HyperVConfig : IHyperVConfig
    {
        #region knowitems



        /// <summary>
        /// XPath queries used by the get functions; the setters address the same nodes with dotted
        /// paths passed to SetNodeValue instead.
        /// </summary>
        private const string GUID = "//properties/global_id";
        private const string NAME = "//properties/name";
        private const string NOTES = "//properties/notes";
        private const string PARENTID = "//properties/parent_instance_id";
        private const string LASTPOWEREDONTIME = "//properties/last_powered_on_time";
        private const string LASTPOWEREDOFFTIME = "//properties/last_powered_off_time";
        /// <summary>
        /// Matches every pathname element two levels below any element, so drive paths from all
        /// controllers are collected in one query, empty ones included.
        /// </summary>
        private const string DRIVES = "//*/*/pathname";
        private const string SNAPSHOTSDATAROOT = "//global_settings/snapshots/data_root";
        private const string SNAPSHOTSCOUNT = "//global_settings/snapshots/list/size";
        private const string SNAPSHOTSGUID = "//global_settings/snapshots/list/*/guid";
        private const string VSVLOCATION = "//savedstate/vsvlocation";
        private const string BINLOCATION = "//savedstate/memlocation";
        private const string DISKMERGEPENDING = "//global_settings/disk_merge_pending";

        #endregion

        #region Constants
        // Unnamed Id(s) of the controllers
        private const string _IdeController = "_83f8638b-8dca-4152-9eda-2ca8b33039b4_";
        private const string _ScsiController = "_8f0d2762-0b00-4e04-af4f-19010527cb93_";
        #endregion

        #region data to read

        // vm's full path
        private string _vmPath;
        /// <summary>
        /// Snapshots of this VM built by getSnapshots; stays empty when the size node is zero or
        /// the parent-id check below does not pass.
        /// </summary>
        private List<Snapshot> _snapshots;

        // VM's properties
        private string _guid;
        private string _name;
        private string _notes;
        private string _parentId;
        /// <summary>
        /// Path of the config file after resolving a reparse point; equals _vmPath when the file is
        /// not one.
        /// </summary>
        private string _configFile;

        // paths
        private string _snapshotsDataRoot;
        private List<Drive> _drives;
        /// <summary>
        /// This VM's drives followed by the drives of every snapshot, with duplicates kept.
        /// </summary>
        private List<Drive> _snapshotDrives;
        private string _vsv;
        private string _bin;

        // List of all file paths in this VM
        private List<Drive> _backupPaths;

        #endregion

        // XMLParser object
        ParseXml _pX;
        /// <summary>
        /// Parsed from the disk_merge_pending node; set by each constructor that loads a file.
        /// </summary>
        private bool _diskMergePending;

        #region ctors
        /// <summary>
        /// Loads everything: identity, snapshots, drives, saved-state paths and backup paths.
        /// Throws FileNotFoundException when the path does not exist and FileLoadException when
        /// Load returns zero or less.
        /// </summary>
        public HyperVConfig(string configFilePath)
        {
            if (File.Exists(configFilePath))
            {
                _pX = new ParseXml(configFilePath);
                if (_pX.Load() > 0)
                {
                    _vmPath = configFilePath;

                    // read data from xml
                    getConfigFilePath();
                    getGuid();
                    getName();
                    getNotes();
                    GetDiskMergePending();
                    getParentId();
                    // Must run before getSnapshots, which builds each snapshot file path from this
                    // root; getParentId above must also run first, because getSnapshots checks it.
                    getSnapshotsDataRoot();
                    getSnapshots();
                    getDrives();
                    // Copies _drives and walks _snapshots, so getDrives and getSnapshots must both
                    // have run.
                    getSnapshotDrives();
                    getVSV();
                    getBIN();
                    // Runs last because it gathers the config path, drives, VSV, BIN and every
                    // snapshot's paths; called earlier, it would iterate a null _snapshots and
                    // throw.
                    getBackupPaths();
                }
                else
                {
                    throw new FileLoadException("Could not load file '" + configFilePath + "'");
                }
            }
            else
            {
                throw new FileNotFoundException("File '" + configFilePath + "' not found");
            }
        }

        /// <summary>
        /// Lighter load that reads identity, parent id and drives only. Snapshots, snapshot drives,
        /// VSV, BIN and backup paths stay null, and the snapshot data root is never set.
        /// </summary>
        public HyperVConfig(string configFilePath, HyperVConfigUsageType reason)
        {
            if (File.Exists(configFilePath))
            {
                _pX = new ParseXml(configFilePath);
                if (_pX.Load() > 0)
                {
                    _vmPath = configFilePath;

                    // read data from xml
                    getConfigFilePath();
                    getGuid();
                    getName();
                    getNotes();
                    GetDiskMergePending();
                    getParentId();
                    getDrives();
                }
                else
                {
                    throw new FileLoadException("Could not load file '" + configFilePath + "'");
                }
            }
            else
            {
                throw new FileNotFoundException("File '" + configFilePath + "' not found");
            }
        }

        /// <summary>
        /// Reads only the config path, identity, notes and the disk merge flag; parent id, drives
        /// and all derived lists stay null.
        /// </summary>
        public HyperVConfig(string configFilePath, bool NameOnly)
        {
            if (File.Exists(configFilePath))
            {
                _pX = new ParseXml(configFilePath);
                if (_pX.Load() > 0)
                {
                    _vmPath = configFilePath;

                    // read data from xml
                    getConfigFilePath();
                    getGuid();
                    getName();
                    getNotes();
                    GetDiskMergePending();
                }
                else
                {
                    throw new FileLoadException("Could not load file '" + configFilePath + "'");
                }
            }
            else
            {
                throw new FileNotFoundException("File '" + configFilePath + "' not found");
            }
        }

        /// <summary>
        /// Builds an object from the given values without reading any file, so no document is
        /// loaded and only Name and Guid hold values.
        /// </summary>
        public HyperVConfig(string Name, string Guid)
        {
            _name = Name;
            _guid = Guid;
        }
        #endregion

        #region XMLgetFunctions
        void getGuid()
        {
            _guid = _pX.GetSingleNodeValue_byXpath(GUID);
        }

        void getName()
        {
            _name = _pX.GetSingleNodeValue_byXpath(NAME);
        }

        void getNotes()
        {
            _notes = _pX.GetSingleNodeValue_byXpath(NOTES);
        }

        void getParentId()
        {
            _parentId = _pX.GetSingleNodeValue_byXpath(PARENTID);
        }

        void getSnapshotsDataRoot()
        {
            _snapshotsDataRoot = _pX.GetSingleNodeValue_byXpath(SNAPSHOTSDATAROOT);
            // Falls back when the node is empty or names a missing directory. Two path segments
            // are cut from the config path: for example, C:\VMs\Virtual Machines\a.xml gives
            // C:\VMs\, which becomes C:\VMs\Snapshots\ after the suffix below. The path needs at
            // least two backslashes, or Substring throws.
            if (_snapshotsDataRoot.Length == 0 || !Directory.Exists(_snapshotsDataRoot))
            {
                //looks like there's no snapshot directory specified in the config file, recreate it manually
                string ParentDir = _vmPath.Substring(0, _vmPath.LastIndexOf(@"\"));
                ParentDir = ParentDir.Substring(0, ParentDir.LastIndexOf(@"\"));
                _snapshotsDataRoot = ParentDir + @"\";
            }
            // Appends the Snapshots folder with exactly one separator, so both D:\Data and
            // D:\Data\ become D:\Data\Snapshots\.
            if (_snapshotsDataRoot.EndsWith(@"\"))
                _snapshotsDataRoot += @"Snapshots\";
            else
                _snapshotsDataRoot += @"\Snapshots\";

        }

        void getConfigFilePath()
        {
            // A reparse point target, when present, replaces the path, so ConfigFile names the
            // real file behind a link.
            ReparsePoint rp = new ReparsePoint(_vmPath);
            if (rp.Target != null)
                _configFile = rp.Target;
            else
                _configFile = _vmPath;
            rp = null;
        }

        void getSnapshots()
        {
            //build the snapshotlist

            int snashotCount = int.Parse(_pX.GetSingleNodeValue_byXpath(SNAPSHOTSCOUNT));
            // The size node is parsed with int.Parse, so a missing or non-numeric value throws.
            // The count also sets the list capacity and caps how many GUID entries are read below.
            _snapshots = new List<Snapshot>(snashotCount);

            if (snashotCount == 0) //no snapshots => return empty list
            {
                return;
            }

            //there are snapshots -> build the list of Drive items
            if (_parentId != "00000000-0000-0000-0000-000000000000") //skip this VM if it is a Snapshot itself (snapshots don't have snapshots)
            {
                // Snapshot GUIDs come back in document order; the position i is stored as
                // Snapshot.Index, which setSnapshot later uses to address the same list node.
                List<string> tmpSnapshotGuids = _pX.GetNodeValueList_byXpath(SNAPSHOTSGUID);
                for (int i = 0; i < tmpSnapshotGuids.Count; i++)
                {
                    string SnapGUID = tmpSnapshotGuids[i];

                    // Each snapshot file is loaded with the full constructor, so loading recurses
                    // into that file's own snapshot handling and throws if the file is missing.
                    HyperVConfig tmpSnapshot = new HyperVConfig(_snapshotsDataRoot + SnapGUID + @".xml");
                    if (tmpSnapshot.Guid != _guid) //don't include a shapshot, that contained this vm, in general, it's the last one in the list
                    {
                        // Index keeps the raw position i, so after a skipped entry the indices are
                        // not consecutive. The drive list is copied into a new list, but the Drive
                        // items themselves are shared.
                        var snap = new Snapshot
                                    {
                                        Index = i,
                                        GUID = SnapGUID,
                                        ConfigFilePath = tmpSnapshot.ConfigFile,
                                        Drives = new List<Drive>(tmpSnapshot.Drives),
                                        Vsv = tmpSnapshot.VSV,
                                        Bin = tmpSnapshot.BIN

                                    };
                        _snapshots.Add(snap);
                    }
                    tmpSnapshot = null;

                    // Stops after as many entries as the size node gives, even if more GUID nodes
                    // exist.
                    if (i + 1 == snashotCount)
                        break;
                }
            }

        }

        void getVSV()
        {
            // Saved-state file paths; values with no text are left out of the backup paths later.
            _vsv = _pX.GetSingleNodeValue_byXpath(VSVLOCATION);
        }

        void getBIN()
        {
            _bin = _pX.GetSingleNodeValue_byXpath(BINLOCATION);
        }

        void getDrives()
        {
            _drives = new List<Drive>();
            // Values come back in document order, so the order of Drives follows the XML.
            List<string> tmpDriveList = _pX.GetNodeValueList_byXpath(DRIVES);
            foreach (string drive in tmpDriveList)
            {
                // don't add empty drive nodes (happens, when I have an IDE Controller with no drive attached)
                if (drive.Length > 0)
                {
                    _drives.Add(new Drive(drive));
                }
            }
        }

        /// <summary>
        /// Builds the flat list of files for this VM: config, drives, VSV and BIN first, then the
        /// same four groups for each snapshot in list order. Each non-drive path is added as a
        /// Drive built from a label and the path. Null or empty values are skipped, and duplicates
        /// are not removed.
        /// </summary>
        void getBackupPaths()
        {
            _backupPaths = new List<Drive>();

            if (_configFile != null && _configFile.Length > 0)
            {
                _backupPaths.Add(new Drive("CONFIG", _configFile));
            }

            if (_drives != null && _drives.Count > 0)
            {
                _backupPaths.AddRange(_drives);
            }

            if (_vsv != null && _vsv.Length > 0)
            {
                _backupPaths.Add(new Drive("VSV", _vsv));
            }

            if (_bin != null && _bin.Length > 0)
            {
                _backupPaths.Add(new Drive("BIN", _bin));
            }

            foreach (Snapshot sn in _snapshots)
            {
                if (sn.ConfigFilePath != null && sn.ConfigFilePath.Length > 0)
                {
                    _backupPaths.Add(new Drive("CONFIG", sn.ConfigFilePath));
                }

                if (sn.Drives != null && sn.Drives.Count > 0)
                {
                    _backupPaths.AddRange(sn.Drives);
                }

                if (sn.Vsv != null && sn.Vsv.Length > 0)
                {
                    _backupPaths.Add(new Drive("VSV", sn.Vsv));
                }

                if (sn.Bin != null && sn.Bin.Length > 0)
                {
                    _backupPaths.Add(new Drive("BIN", sn.Bin));
                }

            }
        }

        /// <summary>
        /// Starts from a copy of _drives so that appending snapshot drives does not change the
        /// Drives list; snapshot drives follow in snapshot list order.
        /// </summary>
        void getSnapshotDrives()
        {
            // Travers all the snapshots and get all the drives

            _snapshotDrives = new List<Drive>(_drives);
            foreach (Snapshot sn in _snapshots)
            {
                _snapshotDrives.AddRange(sn.Drives);
            }
        }


        void GetDiskMergePending()
        {
            // bool.Parse accepts only "True" or "False" in any case, with surrounding white space
            // allowed, so a missing or other value makes the constructor throw.
            _diskMergePending = bool.Parse(_pX.GetSingleNodeValue_byXpath(DISKMERGEPENDING));
        }
        #endregion

        #region XML Setters


        /// <summary>
        /// Setters write to the parsed document only. The cached fields behind the getters keep
        /// their old values, and nothing reaches disk until saveConfig, except snapshot configs,
        /// which setSnapshot saves itself.
        /// </summary>
        void setGuid(string NewValue)
        {
            _pX.SetNodeValue("properties.global_id", NewValue);
        }

        void setName(string NewValue)
        {
            _pX.SetNodeValue("properties.name", NewValue);
        }

        void setNotes(string NewValue)
        {
            _pX.SetNodeValue("properties.notes", NewValue);
        }

        void setParentId(string NewValue)
        {
            _pX.SetNodeValue("properties.parent_instance_id", NewValue);
        }

        void setSnapShotsDataRoot(string NewValue)
        {
            _pX.SetNodeValue("global_settings.snapshots.data_root", NewValue);
        }

        void setLastPoweredOnTime(System.DateTime NewValue)
        {
            // Stored as a UTC FILETIME, the count of 100-nanosecond intervals since the FILETIME
            // epoch, written as a decimal string; LastPoweredOnDateTime reads this same form back.
            string FileTimeStr = NewValue.ToFileTimeUtc().ToString();
            _pX.SetNodeValue("properties.last_powered_on_time", FileTimeStr);
        }

        void setLastPoweredOffTime(System.DateTime NewValue)
        {
            string FileTimeStr = NewValue.ToFileTimeUtc().ToString();
            _pX.SetNodeValue("properties.last_powered_off_time", FileTimeStr);
        }

        void setVsv(string NewVsvLocation)
        {
            _pX.SetNodeValue("savedstate.vsvlocation", NewVsvLocation);
        }

        void setBin(string NewBinLocation)
        {
            _pX.SetNodeValue("savedstate.memlocation", NewBinLocation);
        }

        /// <summary>
        /// Drive nodes sit under a controller-type element, then controllerN, then driveM. For
        /// example, an IDE drive on controller 0, drive 1 writes _IdeController +
        /// ".controller0.drive1.pathname" and the matching type node.
        /// </summary>
        void setDrive(Drive NewDrive)
        {
            string DriveNode = "";
            switch (NewDrive.ControllerType) //build the xpath bit that points to the proper controller
            {
                case "IDE":
                    DriveNode = _IdeController + "." + "controller" + NewDrive.ControllerNumber + "." + "drive" + NewDrive.DriveNumber;
                    break;
                case "SCSI":
                    DriveNode = _ScsiController + "." + "controller" + NewDrive.ControllerNumber + "." + "drive" + NewDrive.DriveNumber;
                    break;
            }
            _pX.SetNodeValue(DriveNode + "." + "pathname", NewDrive.DrivePath);
            _pX.SetNodeValue(DriveNode + "." + "type", NewDrive.DriveType);
        }

        void setSnapshot(Snapshot NewSnapshot)
        {
            // The node name is "node" plus Index, so Index must be the position assigned by
            // getSnapshots for the write to reach the same entry.
            string SnapshotNode = "global_settings.snapshots.list" + ".node" + NewSnapshot.Index.ToString(); //build the xpath bit that points to the proper snapshot node

            _pX.SetNodeValue(SnapshotNode + "." + "guid", NewSnapshot.GUID);

            // Loads the snapshot file from the cached data root, which only the full constructor
            // sets, and saves that file at once, independent of this object's saveConfig.
            HyperVConfig tmpSnapshot = new HyperVConfig(_snapshotsDataRoot + NewSnapshot.GUID + @".xml");
            if (tmpSnapshot.Guid != _guid) //don't modify the "inner" snapshot
            {
                // Goes through that object's Drives setter, so the drives are written via setDrive
                // into the snapshot's document.
                tmpSnapshot.Drives = NewSnapshot.Drives;
                tmpSnapshot.saveConfig();
            }
            tmpSnapshot = null;
        }

        /// <summary>
        /// Writes each drive in list order; a later drive with the same controller and slot
        /// overwrites an earlier one.
        /// </summary>
        void setDrives(List<Drive> NewDriveList)
        {
            foreach (Drive nd in NewDriveList)
            {
                setDrive(nd);
            }
        }

        /// <summary>
        /// Each entry loads, updates and saves its own snapshot file, so a failure partway leaves
        /// the earlier snapshot files already saved.
        /// </summary>
        void setSnapshots(List<Snapshot> NewSnapshotList)
        {
            foreach (Snapshot ns in NewSnapshotList)
            {
                setSnapshot(ns);
            }
        }
        #endregion

        #region Helper functions

        /// <summary>
        /// Returns the first drive whose path matches by exact, case-sensitive string comparison,
        /// or a new Drive when none matches.
        /// </summary>
        Drive findDrive(string DrivePath)
        {
            Drive RetVal = new Drive();
            foreach (Drive d in _drives)
            {
                if (d.DrivePath == DrivePath)
                {
                    RetVal = d;
                    break;
                }
            }
            return RetVal;
        }

        /// <summary>
        /// Compares the argument against snapshot GUIDs, not names; a value with no match yields a
        /// new Snapshot.
        /// </summary>
        Snapshot findSnapshot(string SnapshotName)
        {
            Snapshot RetVal = new Snapshot();
            foreach (Snapshot s in _snapshots)
            {
                if (s.GUID == SnapshotName)
                {
                    RetVal = s;
                    break;
                }
            }
            return RetVal;
        }

        #endregion

        #region public functions/properties

        public string Guid
        {
            get
            {
                return _guid;
            }
            set
            {
                setGuid(value);
            }
        }

        public string Name
        {
            get
            {
                return _name;
            }
            set
            {
                setName(value);
            }
        }

        public string Notes
        {
            get
            {
                return _notes;
            }
            set
            {
                setNotes(value);
            }
        }

        public string ParentId
        {
            get
            {
                return _parentId;
            }
            set
            {
                setParentId(value);
            }
        }

        public string SnapShotsDataRoot
        {
            get
            {
                return _snapshotsDataRoot;
            }
            set
            {
                setSnapShotsDataRoot(value);
            }
        }

        /// <summary>
        /// Gets or Sets the Drives List
        /// </summary>
        public List<Drive> Drives
        {
            // Returns the internal list itself, so a caller that adds or removes items changes
            // this object's Drives, but not the document or the derived lists.
            get
            {
                return _drives;
            }
            // Assigning writes each drive's path and type to the document; drives missing from the
            // new list keep their existing nodes.
            set
            {
                setDrives(value);
            }
        }

        /// <summary>
        /// Gets or Sets the Snapshots List
        /// </summary>
        public List<Snapshot> Snapshots
        {
            get
            {
                return _snapshots;
            }
            // Assigning rewrites the snapshot GUID nodes and immediately saves each snapshot's own
            // config file.
            set
            {
                setSnapshots(value);
            }
        }

        public string ConfigFile
        {
            get
            {
                return _configFile;
            }
        }

        public string VSV
        {
            get
            {
                return _vsv;
            }
        }

        public string BIN
        {
            get
            {
                return _bin;
            }
        }

        /// <summary>
        /// Filled only by the full constructor; the other constructors leave it null.
        /// </summary>
        public List<Drive> BackupPaths
        {
            get
            {
                return _backupPaths;
            }
        }

        /// <summary>
        /// Gets the SnapshotDrives List
        /// </summary>
        public List<Drive> SnapshotDrives
        {
            // Likewise built only by the full constructor.
            get
            {
                return _snapshotDrives;
            }
        }

        public bool DiskMergePending
        {
            get
            {
                return _diskMergePending;
            }
        }

        /// <summary>
        /// Gets the value of the last_powered_on_time node, in DateTime format
        /// </summary>
        public System.DateTime LastPoweredOnDateTime
        {
            // Unlike the other getters, this reads the document on every call, so it reflects
            // values set since load; any parse or lookup failure returns DateTime.MinValue.
            get
            {
                try
                {
                    return System.DateTime.FromFileTimeUtc(long.Parse(_pX.GetSingleNodeValue_byXpath(LASTPOWEREDONTIME)));
                }
                catch (System.Exception)
                {
                    return System.DateTime.MinValue;
                }
            }
        }


        /// <summary>
        /// Uses GetNodeValue rather than the XPath lookup of the get functions; the path goes
        /// straight to the parser.
        /// </summary>
        public string GetSingleValue(string FullXMLPath)
        {
            return _pX.GetNodeValue(FullXMLPath);
        }

        public void SetSingleValue(string FullXMLPath, string NewValue)
        {
            _pX.SetNodeValue(FullXMLPath, NewValue);
        }

        /// <summary>
        /// Writes pending document changes through the parser; the cached fields are not reloaded
        /// afterwards.
        /// </summary>
        public void saveConfig()
        {
            _pX.Save();
        }

        #endregion

    }

}
