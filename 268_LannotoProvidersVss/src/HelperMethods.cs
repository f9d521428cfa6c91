/*
 * Static helpers that prepare a shadow-copy run around the native wrapper in VssApi. They decide
 * whether a path is on a cluster, make sure disks with non-512-byte sectors have shadow storage on
 * older Windows, and translate writer error names into the program's error codes. They also read
 * two optional text files that choose which writers and which shadow-copy providers get
 * registered. The file readers and the storage check push their choices straight into VssApi
 * (AddIncludeWriter, AddProvider) or WMI, so most of their effect lands in native or system state
 * rather than in return values. Most failures are caught and written to the trace log instead of
 * being thrown to the caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Threading;
using Lannoto.Base.Drives;
using Lannoto.Base.IO;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils.AltEnvironment;
using Lannoto.Contracts.Data.DriveManagement;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.HostManagement.Helpers;

namespace Lannoto.Providers.Vss
{
    static class HelperMethods
    {
        #region Static Members

        //mutex for functions that cannot be called concurrently (ugly C++ way)
        public static Mutex VssMutex = new Mutex();
        #endregion

        #region Methods

        /// <summary>
        /// Returns true when the path is on cluster storage. An existing path is checked by the
        /// native layer, and a missing one by the rootPaths prefix test alone.
        /// </summary>
        public static bool IsPathOnClusterWrapper(string path, IEnumerable<string> rootPaths)
        {
            // We also need an alternative way if the directory Doesn't even exist,
            // because in case of a .tmp folder, Windows Update might create the folder,
            // do the VSS run, and delete the folder again -> Exception because directory
            // doesn't exist.
            if (!FileOp.Exists(path))
            {
                // Ordinal, case-insensitive prefix test: with root "C:\ClusterStorage\" the path
                // "c:\clusterstorage\Volume1\x.tmp" matches, and an empty rootPaths always gives
                // false.
                return rootPaths.Any(x => path.StartsWith(x, StringComparison.OrdinalIgnoreCase));
            }

            return VssApi.IsPathOnCluster(path);
        }

        /// <summary>
        /// Does nothing when IsWindows2012OrAbove is true, and nothing unless some physical disk
        /// reports a sector size other than 512 bytes. Otherwise it makes sure each plain local
        /// drive to shadow has a Win32_ShadowStorage entry, creating one on that same volume if
        /// none matches. Any exception ends the whole check and is only traced, so callers never
        /// see a failure from here.
        /// </summary>
        public static void ShadowStorageCheck(IEnumerable<string> drivesToShadow, ILogProvider logger)
        {
            var method = MethodBase.GetCurrentMethod().Name;
            try
            {
                if (EnvironmentInfo.Version.IsWindows2012OrAbove())
                {
                    return;
                }
                logger.Trace(method, "Checking Shadow Storage");
                // The loop stops at the first disk whose BytesPerSector is present and not "512",
                // so any such size, not only 4096, enables the rest of the method; a null value
                // counts like 512.
                var driveSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive");
                var driveCollection = driveSearcher.Get();
                var found_4096 = false;
                foreach (ManagementObject queryObj in driveCollection)
                {
                    try
                    {
                        logger.Trace(method, "Checking: " + queryObj["DeviceID"]);
                        if (queryObj["BytesPerSector"] == null || queryObj["BytesPerSector"].ToString() == "512")
                        {
                            continue;
                        }

                        found_4096 = true;
                        logger.Trace(method, "***** FOUND 4096 bytes per sector format");
                        break;
                    }
                    catch (Exception ee)
                    {
                        // A disk whose properties cannot be read is logged and skipped, and the
                        // scan goes on with the next disk.
                        logger.Trace(method, "Drive has no bytes per sector info: " + ee.Message + ", " + ee.StackTrace);
                    }
                }

                //dont check or alter shadow storage if we do not have 4K sectors
                if (!found_4096)
                {
                    return;
                }

                logger.Trace(method, "Looping drives to shadow");
                foreach (var source in drivesToShadow)
                {
                    // Cluster and mount-point sources are left alone; only plain local drives get
                    // their storage checked or created.
                    if (VssApi.IsPathOnCluster(source) || VssApi.IsPathOnMountPoint(source))
                    {
                        continue;
                    }
                    logger.Trace(method, "Found local drive to shadow: " + source);
                    // Volume GUID name of the drive, used below both to match existing storage
                    // entries and as Volume and DiffVolume of any new entry.
                    var volumeName = VssApi.GetVolume(source);
                    logger.Trace(method, "Volume name = " + volumeName);


                    logger.Trace(method, "Looking for shadow storage");
                    var foundStorage = false;
                    // The storage list is queried again for every drive, so an entry created for
                    // an earlier drive in this loop is seen by later ones.
                    var shadowSearcher =
                        new ManagementObjectSearcher("root\\cimv2", "select * from Win32_ShadowStorage");
                    foreach (ManagementObject queryObj in shadowSearcher.Get())
                    {

                        // Reduces the Volume reference to its "Volume{...}" segment: a value
                        // ending in \\?\Volume{X}\ becomes "Volume{X}\" after the first Substring
                        // and "Volume{X}" after the second. A value lacking "Volume{" or a later
                        // backslash makes Substring throw, and the outer catch then ends the whole
                        // check.
                        var shadowId = queryObj["Volume"].ToString();
                        shadowId = shadowId.Substring(shadowId.IndexOf("Volume{", StringComparison.Ordinal));
                        shadowId = shadowId.Substring(0, shadowId.IndexOf("\\", StringComparison.Ordinal));

                        // Matching is a substring test of that segment within the drive's volume
                        // name; several entries can match, and each one is logged.
                        if (!volumeName.Contains(shadowId))
                        {
                            logger.Trace(method, "Found shadow storage for volume: " + queryObj["Volume"]);
                            continue;
                        }

                        foundStorage = true;
                        logger.Trace(method, "SHADOW COPY STORAGE: " + queryObj["Volume"]);
                        logger.Trace(method, "Allocated: " + queryObj["AllocatedSpace"]);
                        logger.Trace(method, "Maximum Space: " + queryObj["MaxSpace"]);
                        logger.Trace(method, "Used Space: " + queryObj["UsedSpace"]);
                        logger.Trace(method, "Diff Volume: " + queryObj["DiffVolume"]);
                    }

                    if (!foundStorage)
                    {
                        logger.Trace(method, "STORAGE NOT FOUND!");

                        // Calls the WMI Create method of Win32_ShadowStorage with the drive's own
                        // volume as diff volume, so its shadow copies are stored on the same
                        // volume. The ReturnValue is only traced, and a non-zero result does not
                        // stop the loop.
                        var oClass = new ManagementClass("Win32_ShadowStorage");
                        var oInParams = oClass.GetMethodParameters("Create");
                        oInParams.SetPropertyValue("Volume", volumeName);
                        oInParams.SetPropertyValue("DiffVolume", volumeName);

                        logger.Trace(method, "Invoking Creation");
                        var oOutParams = oClass.InvokeMethod("Create", oInParams, null);
                        if (oOutParams != null)
                        {
                            logger.Trace(method, "ReturnValue: " + oOutParams["ReturnValue"]);
                        }
                    }
                }

                logger.Trace(method, "Exiting method");
            }
            catch (Exception ee)
            {
                logger.Trace(method, "EXCEPTION WHEN CHECKING SHADOW STORAGE: " + ee.Message + ", " + ee.StackTrace);
            }
        }

        /// <summary>
        /// Maps a writer error name to a program error code; any unlisted name, including null,
        /// falls through to ALTERR_VSS_5018.
        /// </summary>
        public static string TranslateHyperVError(string text)
        {
            switch (text)
            {
                case "VSS_E_WRITERERROR_INCONSISTENTSNAPSHOT":
                    return "ALTERR_VSS_5011";
                case "VSS_E_WRITERERROR_OUTOFRESOURCES":
                    return "ALTERR_VSS_5012";
                case "VSS_E_WRITERERROR_TIMEOUT":
                    return "ALTERR_VSS_5013";
                case "VSS_E_WRITERERROR_RETRYABLE":
                    return "ALTERR_VSS_5014";
                case "VSS_E_WRITERERROR_NONRETRYABLE":
                    return "ALTERR_VSS_5015";
                case "VSS_E_WRITER_NOT_RESPONDING":
                    return "ALTERR_VSS_5016";
                case "VSS_E_WRITER_STATUS_NOT_AVAILABLE":
                    return "ALTERR_VSS_5017";
                default:
                    return "ALTERR_VSS_5018";
            }
        }

        /// <summary>
        /// Whenever the file exists, registers a fixed writer ID first and then every writer ID
        /// listed in the file. Blank lines and lines starting with # are skipped, and every other
        /// line must parse as a GUID.
        /// </summary>
        public static void CheckWriterOverride(string writerOverrideFile, ILogProvider logger)
        {
            var method = MethodBase.GetCurrentMethod().Name;

            // A null, empty or missing file name is a no-op: no writers are added, not even the
            // fixed one.
            if (string.IsNullOrEmpty(writerOverrideFile) || !FileOp.Exists(writerOverrideFile))
            {
                return;
            }
            
            logger.Trace(method, "INCLUDE WRITERS FILE EXISTS");

            // The reader is closed in the finally block on every path, including when the error
            // codes below are thrown.
            TextReader tr = new StreamReader(writerOverrideFile);
            try
            {
                var retVal = VssApi.AddIncludeWriter("d88a59ff-b4f1-4896-b574-19ded7a03ea2");
                if (retVal != 0)
                {
                    // These error codes are thrown into this method's own catch, so they only
                    // reach the trace log; the first failing writer stops the rest of the file
                    // from being read.
                    throw new Exception("ALTERR_VSS_001|^|" + retVal);
                }
                var line = tr.ReadLine();
                // Only the first line decides emptiness: a file whose first line is blank counts
                // as empty even if later lines list writers, while the fixed writer is already
                // registered.
                if (string.IsNullOrEmpty(line))
                {
                    logger.Trace(method, "Writer Include file is empty");
                }
                else
                {
                    do
                    {
                        logger.Trace(method, "Read line: " + line);
                        if (line != "" && !line.StartsWith("#"))
                        {
                            logger.Trace(method, "Adding writer: " + line);
                            // AddIncludeWriter parses the line with new Guid, so a line that is
                            // not a GUID throws FormatException and ends reading the same way as a
                            // failed registration.
                            retVal = VssApi.AddIncludeWriter(line);
                            if (retVal != 0)
                            {
                                throw new Exception("ALTERR_VSS_002|^|" + retVal);
                            }
                        }
                        line = tr.ReadLine();
                    } while (line != null);
                }
            }
            catch (Exception ee)
            {
                logger.Trace(method, "Cannot read from writer include file", ee);
            }
            finally
            {
                tr.Close();
            }
        }

        /// <summary>
        /// Returns null when the enable-providers file is absent and IsWindows2012OrAbove is false.
        /// Otherwise it returns the pairs read from the override file, one per line, as two fields
        /// split at '|' with the first as Key and the second as Value.
        /// </summary>
        public static List<KeyValuePair<string, string>> CheckProviderOverride(string enableProvidersFile, string providerOverrideFile, ILogProvider logger)
        {
            var method = MethodBase.GetCurrentMethod().Name;
            var enabledProviders = new List<KeyValuePair<string, string>>();
            var version = EnvironmentInfo.Version;
            // Either condition alone turns provider selection on.
            if (FileOp.Exists(enableProvidersFile) || version.IsWindows2012OrAbove())
            {
                logger.Trace(method, "ENABLE PROVIDERS FILE EXISTS, OR OS IS 6.2 OR ABOVE");
                var customProvidersLoaded = false;
                if (FileOp.Exists(providerOverrideFile))
                {
                    logger.Trace(method, "Enable override file exists");
                    TextReader tr = new StreamReader(providerOverrideFile);
                    try
                    {
                        var line = tr.ReadLine();
                        if (string.IsNullOrEmpty(line))
                        {
                            logger.Trace(method, "Override file is empty");
                        }
                        else
                        {
                            do
                            {
                                logger.Trace(method, "Read line: " + line);
                                // The next line must be read here because continue in a do-while
                                // jumps straight to the condition; without the read, the same
                                // non-null line would be tested again forever.
                                if (line == "" || line.StartsWith("#"))
                                {
                                    logger.Trace(method, "Skipping line: " + line);
                                    line = tr.ReadLine();
                                    continue;
                                }
                                var providerComponents = line.Split('|');
                                // Example: "A|B" becomes Key "A" and Value "B". "A|B|C" or "A"
                                // throws, the catch below logs it, and customProvidersLoaded stays
                                // false, so the method falls back to enumerating providers.
                                if (providerComponents.Length != 2)
                                {
                                    throw new Exception("Invalid line in override file: " + line);
                                }
                                enabledProviders.Add(new KeyValuePair<string, string>(providerComponents[0], providerComponents[1]));
                                line = tr.ReadLine();
                            } while (line != null);
                            // Set only after the whole file has parsed; an empty first line or any
                            // failure leaves it false.
                            customProvidersLoaded = true;
                        }
                    }
                    catch (Exception ee)
                    {
                        logger.Trace(method, "Cannot read override file: " + ee.Message + ", " + ee.StackTrace);
                    }
                    finally
                    {
                        tr.Close();
                    }
                }
                else
                {
                    logger.Trace(method, "Enable override file does not exist");
                }
                if (!customProvidersLoaded)
                {
                    logger.Trace(method, "Enumerating all providers");
                    // Discards any pairs added before a parse failure. In this branch providers
                    // are registered with the native layer through AddProvider and none are put in
                    // this list, so the caller receives an empty list.
                    enabledProviders = new List<KeyValuePair<string, string>>();
                    try
                    {
                        var shadowSearcher = new ManagementObjectSearcher("root\\cimv2", "select * from Win32_ShadowProvider");
                        // Providers of every type except 1 and 3 are registered in the order WMI
                        // returns them. Type 1 is skipped here, per the trace message, so it can
                        // go in at the end, and type 3 is not registered.
                        foreach (ManagementObject queryObj in shadowSearcher.Get())
                        {
                            var providerId = queryObj["ID"].ToString();
                            try
                            {
                                var providerType = (uint)queryObj["Type"];
                                if (providerType == 1)
                                {
                                    logger.Trace(method, "Skipping system provider in order to add it at the end. ID: " + providerId);
                                    continue;
                                }
                                if (providerType == 3)
                                {
                                    logger.Trace(method, "Skipping hardware provider with ID: " + providerId);
                                    continue;
                                }
                            }
                            catch (Exception ee)
                            {
                                // If Type cannot be read as uint, the provider is still registered
                                // below.
                                logger.Trace(method, "Cannot cast provider type", ee);
                            }

                            logger.Trace(method, "Adding Provider: " + providerId);
                            // AddProvider parses the ID as a GUID. A malformed or missing ID
                            // throws out of the loop into the outer catch, leaving later providers
                            // and the fixed ID below unregistered.
                            VssApi.AddProvider(providerId);
                        }
                        // Registered last, after every enumerated provider.
                        VssApi.AddProvider("b5946137-7b9f-4925-af80-51abd60b20d5");
                    }
                    catch (Exception ee)
                    {
                        logger.Trace(method, "EXCEPTION WHEN ENUMERATING PROVIDERS", ee);
                    }
                }
                return enabledProviders;
            }
            return null;
        }
        #endregion
    }
}
