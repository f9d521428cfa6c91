/*
 * Reads a Hyper-V virtual machine XML configuration through ParseXml and caches its identity
 * fields, disk paths, saved-state file locations and snapshot list. It can also write changes back
 * to that document. The constructors that take a path check that the file exists and loads, then
 * run a chain of private get methods; their order matters because later steps read fields set by
 * earlier ones. Snapshot details come from loading each snapshot's own configuration file from the
 * snapshots data root as a further HyperVConfig. Setters pass values to ParseXml by dotted node
 * path and leave the cached fields as they were, so saveConfig must be called to persist them.
 */
namespace Lannoto.Providers.HyperV.HyperVConfigParser
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;

    using Lannoto.Contracts.Data.HyperV;
    using Lannoto.Contracts.Interfaces.HyperV;

    public class HyperVConfig : IHyperVConfig
    {
        #region XPATH const
        /// <summary>
        /// The read constants are XPath expressions starting with "//", so each matches its element
        /// anywhere in the document. The write methods use dotted node paths instead.
        /// </summary>
        private const string GUID = "//properties/global_id";
        private const string NAME = "//properties/name";
        private const string NOTES = "//properties/notes";
        private const string PARENTID = "//properties/parent_instance_id";
        private const string LASTPOWEREDONTIME = "//properties/last_powered_on_time";
        private const string LASTPOWEREDOFFTIME = "//properties/last_powered_off_time";
        /// <summary>
        /// Matches every pathname element that is a grandchild of any element, so drive paths under
        /// any controller node are collected by one query.
        /// </summary>
        private const string DRIVES = "//*/*/pathname";
        private const string SNAPSHOTSDATAROOT = "//global_settings/snapshots/data_root";
        private const string SNAPSHOTSCOUNT = "//global_settings/snapshots/list/size";
        /// <summary>
        /// The wildcard matches each per-snapshot entry under list, whatever its element name.
        /// </summary>
        private const string SNAPSHOTSGUID = "//global_settings/snapshots/list/*/guid";
        private const string VSVLOCATION = "//savedstate/vsvlocation";
        private const string BINLOCATION = "//savedstate/memlocation";
        #endregion XPATH const

        #region Pathname const
        /// <summary>
        /// These two prefixes are the same literals setDrive uses to build IDE and SCSI drive node
        /// paths.
        /// </summary>
        private const string _IdeController = "_83f8638b-8dca-4152-9eda-2ca8b33039b4_";
        private const string _ScsiController = "_8f0d2762-0b00-4e04-af4f-19010527cb93_";
        #endregion Pathname const

        #region Globals
        /// <summary>
        /// Holds the path exactly as passed in. _configFile holds the path after reparse-point
        /// resolution, and only _configFile goes into BackupPaths.
        /// </summary>
        private string _vmPath;
        private List<Snapshot> _snapshots;
        private string _guid;
        private string _name;
        private string _notes;
        private string _parentId;
        private string _configFile;
        private string _snapshotsDataRoot;
        private List<Drive> _drives;
        private List<Drive> _snapshotDrives;
        private string _vsv;
        private string _bin;
        private List<Drive> _backupPaths;
        private ParseXml _pX;
        #endregion Globals

        #region Constructors
        public HyperVConfig(string configFilePath)
        {
            if (!File.Exists(configFilePath))
            {
                throw new FileNotFoundException("File '" + configFilePath + "' not found");
            }

            // Load must return at least 1 for the document to count as loaded; anything lower
            // becomes a FileLoadException.
            _pX = new ParseXml(configFilePath);
            if (_pX.Load() < 1)
            {
                throw new FileLoadException("Could not load file '" + configFilePath + "'");
            }

            _vmPath = configFilePath;

            // Order is required: getSnapshots reads _guid, _parentId and _snapshotsDataRoot;
            // getSnapshotDrives needs _drives and _snapshots; getBackupPaths needs _configFile,
            // _drives, _vsv, _bin and _snapshots.
            getConfigFilePath();
            getGuid();
            getName();
            getNotes();
            getParentId();
            getSnapshotsDataRoot();
            getSnapshots();
            getDrives();
            getSnapshotDrives();
            getVSV();
            getBIN();
            getBackupPaths();
        }

        /// <summary>
        /// Loads identity fields and drives only, so Snapshots, SnapshotDrives, BackupPaths, VSV,
        /// BIN and SnapShotsDataRoot stay null on this instance.
        /// </summary>
        public HyperVConfig(string configFilePath, HyperVConfigUsageType reason)
        {
            if (!File.Exists(configFilePath))
            {
                throw new FileNotFoundException("File '" + configFilePath + "' not found");
            }

            _pX = new ParseXml(configFilePath);
            if (_pX.Load() < 1)
            {
                throw new FileLoadException("Could not load file '" + configFilePath + "'");
            }

            _vmPath = configFilePath;

            getConfigFilePath();
            getGuid();
            getName();
            getNotes();
            getParentId();
            getDrives();
        }

        //Creates a basic config object suitable for recreating VMs
        public HyperVConfig(string configFilePath, bool NameOnly)
        {
            if (!File.Exists(configFilePath))
            {
                throw new FileNotFoundException("File '" + configFilePath + "' not found");
            }

            _pX = new ParseXml(configFilePath);
            if (_pX.Load() < 1)
            {
                throw new FileLoadException("Could not load file '" + configFilePath + "'");
            }

            // After this constructor, Drives is null as well as every field that the full
            // constructor fills after Notes.
            _vmPath = configFilePath;

            getConfigFilePath();
            getGuid();
            getName();
            getNotes();
        }

        //Creates a suitable object for restoring VMs
        public HyperVConfig(string Name, string Guid)
        {
            // No XML document is loaded here, so only Name and Guid hold values and every member
            // that goes through _pX has no document behind it.
            _name = Name;
            _guid = Guid;
        }
        #endregion Constructors  

        #region getXml functions
        private void getGuid()
        {
            _guid = _pX.GetSingleNodeValue_byXpath(GUID);
        }

        private void getName()
        {
            _name = _pX.GetSingleNodeValue_byXpath(NAME);
        }

        private void getNotes()
        {
            _notes = _pX.GetSingleNodeValue_byXpath(NOTES);
        }

        private void getParentId()
        {
            _parentId = _pX.GetSingleNodeValue_byXpath(PARENTID);
        }

        private void getSnapshotsDataRoot()
        {
            _snapshotsDataRoot = _pX.GetSingleNodeValue_byXpath(SNAPSHOTSDATAROOT);
            // Falls back when the configured root is empty or does not exist on disk. Example:
            // _vmPath C:\VMs\Virtual Machines\a.xml cuts to C:\VMs\Virtual Machines, then to
            // C:\VMs, giving C:\VMs\ and finally C:\VMs\Snapshots\.
            if (_snapshotsDataRoot.Length == 0 || !Directory.Exists(_snapshotsDataRoot))
            {
                // LastIndexOf returns -1 when no backslash is left, and Substring then throws
                // ArgumentOutOfRangeException, so the fallback needs a path with at least two
                // backslashes.
                var vmRoot = _vmPath.Substring(0, _vmPath.LastIndexOf(@"\"));
                vmRoot = vmRoot.Substring(0, vmRoot.LastIndexOf(@"\"));
                _snapshotsDataRoot = vmRoot + @"\";
            }
            // Appends exactly one separator, so a configured D:\Data and D:\Data\ both become
            // D:\Data\Snapshots\.
            if (_snapshotsDataRoot.EndsWith(@"\"))
                _snapshotsDataRoot += @"Snapshots\";
            else
                _snapshotsDataRoot += @"\Snapshots\";
        }

        private void getConfigFilePath()
        {
            // When ReparsePoint reports a Target for the path, that target is used as the config
            // file; otherwise the path as given is kept.
            var tmpReparse = new ReparsePoint(_vmPath);
            if(tmpReparse.Target != null)
            {
                _configFile = tmpReparse.Target;
            }
            else
            {
                _configFile = _vmPath;
            }
            tmpReparse = null;
        }

        private void getSnapshots()
        {
            // int.Parse throws if the size node text is not an integer. The count is also used as
            // the list capacity and as the maximum number of GUID entries visited.
            int snapshotCount = int.Parse(_pX.GetSingleNodeValue_byXpath(SNAPSHOTSCOUNT));
            _snapshots = new List<Snapshot>(snapshotCount);

            if (snapshotCount == 0)
                return;

            if (_parentId != "00000000-0000-0000-0000-000000000000")
            {
                int tmpIndex = 0;
                List<string> tmpGuids = _pX.GetNodeValueList_byXpath(SNAPSHOTSGUID);
                foreach (string snapshotGuid in tmpGuids)
                {
                    // Uses the full constructor, so each snapshot file must exist and load, and
                    // its own snapshots are parsed in turn before its Drives, VSV and BIN are
                    // copied.
                    HyperVConfig tmpHvC = new HyperVConfig(_snapshotsDataRoot + snapshotGuid + ".xml");
                    // Entries whose configuration carries this VM's own global_id are skipped, but
                    // tmpIndex still advances, so Index records the position in the GUID list
                    // rather than the position in _snapshots.
                    if (tmpHvC.Guid != _guid)
                    {
                        Snapshot Snapshot = new Snapshot()
                        {
                            Index = tmpIndex,
                            GUID = snapshotGuid,
                            ConfigFilePath = tmpHvC.ConfigFile,
                            Drives = new List<Drive>(tmpHvC.Drives),
                            Vsv = tmpHvC.VSV,
                            Bin = tmpHvC.BIN
                        };

                        _snapshots.Add(Snapshot);
                    }
                    tmpHvC = null;
                    tmpIndex++;
                    // Stops after snapshotCount GUIDs have been visited, even if the XML lists
                    // more entries than its size node states.
                    if (tmpIndex == snapshotCount)
                        return;
                }
            }
        }

        private void getVSV()
        {
            _vsv = _pX.GetSingleNodeValue_byXpath(VSVLOCATION);
        }

        private void getBIN()
        {
            _bin = _pX.GetSingleNodeValue_byXpath(BINLOCATION);
        }

        private void getDrives()
        {
            _drives = new List<Drive>();
            List<string> tmpDriveList = _pX.GetNodeValueList_byXpath(DRIVES);

            foreach (string drivePath in tmpDriveList)
            {
                // Empty pathname nodes are skipped, so controller slots with no attached file
                // produce no Drive.
                if (drivePath.Length > 0)
                {                    
                    _drives.Add(new Drive(drivePath));
                }
            }
        }

        private void getBackupPaths()
        {
            // Builds a fresh list on each call in the order CONFIG, drives, VSV, BIN for the VM,
            // then the same order for each snapshot. Null or empty paths are skipped, and no
            // duplicate check is made across the VM and its snapshots.
            _backupPaths = new List<Drive>();

            if (_configFile != null && _configFile.Length > 0)
                _backupPaths.Add(new Drive("CONFIG", _configFile));

            if (_drives != null && _drives.Count > 0)
                _backupPaths.AddRange(_drives);

            if (_vsv != null && _vsv.Length > 0)
                _backupPaths.Add(new Drive("VSV", _vsv));

            if (_bin != null && _bin.Length > 0)
                _backupPaths.Add(new Drive("BIN", _bin));

            foreach (Snapshot snap in _snapshots)
            {
                if (snap.ConfigFilePath != null && snap.ConfigFilePath.Length > 0)
                    _backupPaths.Add(new Drive("CONFIG", snap.ConfigFilePath));

                if (snap.Drives != null && snap.Drives.Count > 0)
                    _backupPaths.AddRange(snap.Drives);

                if (snap.Vsv != null && snap.Vsv.Length > 0)
                    _backupPaths.Add(new Drive("VSV", snap.Vsv));

                if (snap.Bin != null && snap.Bin.Length > 0)
                    _backupPaths.Add(new Drive("BIN", snap.Bin));
            }
        }

        private void getSnapshotDrives()
        {
            //The first set of _drives are the actual drives. Those that our snapshots are linked to
            _snapshotDrives = new List<Drive>(_drives);
           
            //Now add in the drives from our snapshots xml entries
            foreach (Snapshot snap in _snapshots)
            {
                _snapshotDrives.AddRange(snap.Drives);
            }
        }
        #endregion getxml functions

        #region setXml functions
        private void setGuid(string NewValue)
        {
            _pX.SetNodeValue("properties.global_id", NewValue);
        }

        private void setName(string NewValue)
        {
            _pX.SetNodeValue("properties.name", NewValue);
        }

        private void setNotes(string NewValue)
        {
            _pX.SetNodeValue("properties.notes", NewValue);
        }

        private void setParentId(string NewValue)
        {
            _pX.SetNodeValue("properties.parent_instance_id", NewValue);
        }

        private void setSnapShotsDataRoot(string NewValue)
        {
            _pX.SetNodeValue("global_settings.snapshots.data_root", NewValue);
        }

        private void setLastPoweredOnTime(DateTime NewValue)
        {
            // ToFileTimeUtc gives 100-nanosecond ticks since 1601-01-01 UTC, written as a decimal
            // string. It throws ArgumentOutOfRangeException for dates before 1601.
            string tmpTimeString = NewValue.ToFileTimeUtc().ToString();
            _pX.SetNodeValue("properties.last_powered_on_time", tmpTimeString);
        }

        private void setLastPoweredOffTime(DateTime NewValue)
        {
            string tmpTimeString = NewValue.ToFileTimeUtc().ToString();
            _pX.SetNodeValue("properties.last_powered_off_time", tmpTimeString);
        }

        private void setVsv(string NewVsvLocation)
        {
            _pX.SetNodeValue("savedstate.vsvlocation", NewVsvLocation);
        }

        private void setBin(string NewBinLocation)
        {
            _pX.SetNodeValue("savedstate.memlocation", NewBinLocation);
        }

        private void setDrive(Drive NewDrive)
        {
            string xmlPath = "";
            // The node path becomes prefix.controllerN.driveM. For example, SCSI controller 0
            // drive 1 gives the SCSI prefix followed by .controller0.drive1, and the pathname and
            // type child nodes are then written under it.
            if (NewDrive.ControllerType == "IDE")
            {
                xmlPath = "_83f8638b-8dca-4152-9eda-2ca8b33039b4_.controller" + NewDrive.ControllerNumber + ".drive" + NewDrive.DriveNumber;
            }
            if (NewDrive.ControllerType == "SCSI")
            {
                xmlPath = "_8f0d2762-0b00-4e04-af4f-19010527cb93_.controller" + NewDrive.ControllerNumber + ".drive" + NewDrive.DriveNumber;
            }
            _pX.SetNodeValue(xmlPath + ".pathname", NewDrive.DrivePath);
            _pX.SetNodeValue(xmlPath + ".type", NewDrive.DriveType);
        }

        private void setSnapshot(Snapshot NewSnapshot)
        {
            // The node name is built from Snapshot.Index, so Index must match the entry's position
            // in the snapshot list, for example Index 2 writes list.node2.guid.
            string xmlPath = "global_settings.snapshots.list.node" + NewSnapshot.Index.ToString();
            _pX.SetNodeValue(xmlPath + ".guid", NewSnapshot.GUID);

            // Loads the snapshot's own file with the full constructor, assigns the drives through
            // its Drives setter and saves that file at once. This VM's document is not saved until
            // its own saveConfig is called.
            HyperVConfig tmpSnapHvc = new HyperVConfig(_snapshotsDataRoot + NewSnapshot.GUID + ".xml");
            if (tmpSnapHvc.Guid != _guid)
            {
                tmpSnapHvc.Drives = NewSnapshot.Drives;
                tmpSnapHvc.saveConfig();
            }
            tmpSnapHvc = null;
        }

        private void setDrives(List<Drive> NewDriveList)
        {
            // Only writes nodes for the drives given; nodes for drives left out of the list are
            // not removed.
            foreach (Drive drive in NewDriveList)
            {
                this.setDrive(drive);
            }
        }

        private void setSnapshots(List<Snapshot> NewSnapshotList)
        {
            foreach (Snapshot snapshot in NewSnapshotList)
            {
                this.setSnapshot(snapshot);
            }
        }

        /// <summary>
        /// Linear, case-sensitive search of the cached _drives. When nothing matches it returns a
        /// new empty Drive rather than null.
        /// </summary>
        private Drive findDrive(String DrivePath)
        {
            Drive tmpDrive = new Drive();

            foreach (Drive drive in _drives)
            {
                if (drive.DrivePath == DrivePath)
                {
                    tmpDrive = drive;
                    break;
                }
            }

            return tmpDrive;
        }

        /// <summary>
        /// Compares each cached snapshot's GUID with the argument and returns a new empty Snapshot
        /// when none matches.
        /// </summary>
        private Snapshot findSnapshot(String SnapshotName)
        {
            Snapshot tmpSnapshot = new Snapshot();

            foreach (Snapshot snapshot in _snapshots)
            {
                if (snapshot.GUID == SnapshotName)
                {
                    tmpSnapshot = snapshot;
                    break;
                }
            }

            return tmpSnapshot;
        }
        #endregion setXml functions

        #region properties
        public string Guid
        {
            get
            {
                return _guid;
            }
            // Writes to the XML node only; the Guid getter keeps returning the value read at
            // construction.
            set
            {
                setGuid(value);
                return;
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
                return;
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
                return;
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
                return;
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
                return;
            }
        }

        public List<Drive> Drives
        {
            get
            {
                return _drives;
            }
            // Writes each given drive into the document through setDrive, while the getter still
            // returns the list parsed at construction.
            set
            {
                setDrives(value);
                return;
            }
        }

        public List<Snapshot> Snapshots
        {
            get
            {
                return _snapshots;
            }
            // Each snapshot's GUID is written into this document, and its drives are saved
            // straight into the snapshot's own config file.
            set
            {
                setSnapshots(value);
                return;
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
        /// Built once in the full constructor and null on instances made by the other constructors.
        /// </summary>
        public List<Drive> BackupPaths
        {
            get
            {
                return _backupPaths;
            }
        }
        
        public List<Drive> SnapshotDrives
        {
            get
            {
                return _snapshotDrives;
            }
        }

        /// <summary>
        /// Read from the document on every access rather than cached. Any failure, such as a
        /// missing node, text that is not a number or an out-of-range tick count, returns
        /// DateTime.MinValue.
        /// </summary>
        public DateTime LastPoweredOnDateTime
        {
            get
            {
                try
                {
                    return DateTime.FromFileTimeUtc(Int64.Parse(_pX.GetSingleNodeValue_byXpath(LASTPOWEREDONTIME)));
                }
                catch(Exception)
                {
                    return DateTime.MinValue;
                }
            }
        }
        #endregion properties

        #region Public methods
        /// <summary>
        /// Returns the value of a single node identified by the Fully-Qualified XPath - ie. "global_settings.names.node0.name"
        /// </summary>
        /// <param name="FullXMLPath"></param>
        /// <returns>Single string value</returns>
        public string GetSingleValue(string FullXMLPath)
        {
            // Passes the dotted path straight to ParseXml.GetNodeValue with no validation.
            return _pX.GetNodeValue(FullXMLPath);
        }

        /// <summary>
        /// Sets the value of a single node identified by the Fully-Qualified XPath - ie. "global_settings.names.node0.name"
        /// </summary>
        /// <param name="FullXMLPath"></param>
        /// <param name="NewValue"></param>
        public void SetSingleValue(string FullXMLPath, string NewValue)
        {
            // Like the property setters, this does not touch cached fields and needs saveConfig to
            // persist.
            _pX.SetNodeValue(FullXMLPath, NewValue);
        }

        public void saveConfig()
        {
            // Persists every pending SetNodeValue change made through this instance's ParseXml.
            _pX.Save();
        }
        #endregion public methods
    }
}
