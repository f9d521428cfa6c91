/*
 * Makes VSS preparation decisions from WMI queries and small text files, and feeds the results
 * into the native session through VssNetApi. ShadowStorageCheck looks for a disk whose sector size
 * is not 512 bytes and, only then, makes sure each local source volume has shadow storage,
 * creating it when missing. CheckWriterOverride adds include writers from an override file.
 * CheckProviderOverride either reads provider pairs from a file or registers every suitable
 * installed provider directly. Each method logs and swallows its own exceptions, so the caller
 * keeps going whatever these checks find.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Management;
using Lannoto.Common.Tracing.Sources;

namespace Lannoto.WindowsAgent.Providers.Vss
{
    internal static class HelperMethods
    {
        public static void ShadowStorageCheck(IEnumerable<string> volumeIds, ITraceSource logger, object caller)
        {
            try
            {
                // On OS version 6.2 and later (for example 6.3 or 10.0) the whole check is
                // skipped; only older systems reach the WMI queries.
                if ((Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2) || (Environment.OSVersion.Version.Major >= 10))
                    return;

                logger.Info("Checking Shadow Storage", caller, "ShadowStorageCheck");
                var formatFound = false;
                using (
                    var searcher =
                        new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive"))
                {
                    // Scans physical disks only to decide whether the storage step is needed; the
                    // first disk whose BytesPerSector is anything but "512" sets the flag and ends
                    // the scan.
                    foreach (ManagementObject wmiHd in searcher.Get())
                    {
                        try
                        {
                            logger.Info("Checking: " + wmiHd["DeviceID"], caller, "ShadowStorageCheck");
                            if (wmiHd["BytesPerSector"] != null)
                                if (wmiHd["BytesPerSector"].ToString() != "512")
                                {
                                    formatFound = true;
                                    logger.Info("***** FOUND 4096 bytes per sector format", caller, "ShadowStorageCheck");
                                    break;
                                }
                        }
                        catch (Exception ex)
                        {
                            // A failure reading one disk is logged and the scan moves on to the
                            // next disk, so a single unreadable drive does not stop the check.
                            logger.Info("Drive has no bytes per sector info: " + ex.Message + ", " + ex.StackTrace, caller, "ShadowStorageCheck");
                        }
                    }
                }

                // Perform this part only if we found a 4096 bytes per sector format
                if (!formatFound)
                    return;

                logger.Info("Looping drives to shadow", caller, "ShadowStorageCheck");

                // Cluster volumes and mount-point paths are left alone; only the remaining volume
                // IDs get a storage lookup and possible creation.
                foreach (var id in volumeIds)
                    if (!VssNetApi.Utilities.IsPathOnCluster(id) && !VssNetApi.Utilities.IsPathOnMountPoint(id))
                    {
                        logger.Info("Found local drive to shadow: " + id, caller, "ShadowStorageCheck");
                        logger.Info("Looking for shadow storage", caller, "ShadowStorageCheck");
                        var storageFound = false;

                        using (var searcher = new ManagementObjectSearcher("root\\cimv2", "select * from Win32_ShadowStorage"))
                        {
                            // Every shadow storage entry is compared with the current volume ID,
                            // and storageFound is set if any one of them matches.
                            foreach (ManagementObject wmiHd in searcher.Get())
                            {
                                string volume = wmiHd["Volume"].ToString();

                                // Cuts the WMI Volume reference down to the "Volume{...}" token:
                                // for a value like "...Volume{x}\..." the two Substring calls give
                                // "Volume{x}". If the text has no "Volume{" or no backslash after
                                // it, Substring throws and the outer catch ends the whole check.
                                volume = volume.Substring(volume.IndexOf("Volume{", StringComparison.Ordinal));
                                volume = volume.Substring(0, volume.IndexOf("\\", StringComparison.Ordinal));
                                // A match is a plain substring test, so any volume ID that
                                // contains the token counts as having storage.
                                if (!id.Contains(volume))
                                {
                                    logger.Info("Found shadow storage for volume: " + wmiHd["Volume"], caller, "ShadowStorageCheck");
                                    continue;
                                }
                                storageFound = true;
                                logger.Info("SHADOW COPY STORAGE: " + wmiHd["Volume"], caller, "ShadowStorageCheck");
                                logger.Info("Allocated: " + wmiHd["AllocatedSpace"], caller, "ShadowStorageCheck");
                                logger.Info("Maximum Space: " + wmiHd["MaxSpace"], caller, "ShadowStorageCheck");
                                logger.Info("Used Space: " + wmiHd["UsedSpace"], caller, "ShadowStorageCheck");
                                logger.Info("Diff Volume: " + wmiHd["DiffVolume"], caller, "ShadowStorageCheck");
                            }
                        }

                        if (!storageFound)
                        {
                            logger.Info("STORAGE NOT FOUND!", caller, "ShadowStorageCheck");

                            // Creates storage with Volume and DiffVolume both set to the source
                            // volume, so its diff area sits on that same volume; the WMI
                            // ReturnValue is only logged.
                            var shadowStorageClass = new ManagementClass("Win32_ShadowStorage");
                            var scopeParameters = shadowStorageClass.GetMethodParameters("Create");
                            scopeParameters.SetPropertyValue("Volume", id);
                            scopeParameters.SetPropertyValue("DiffVolume", id);

                            logger.Info("Invoking Creation", caller, "ShadowStorageCheck");
                            var invokeMethodAsync = shadowStorageClass.InvokeMethod("Create", scopeParameters, null);
                            if (invokeMethodAsync != null)
                                logger.Info("ReturnValue: " + invokeMethodAsync["ReturnValue"], caller, "ShadowStorageCheck");
                        }
                    }
                logger.Info("Exiting method", caller, "ShadowStorageCheck");
            }
            catch (Exception ex)
            {
                // The exception is logged at Info level and not rethrown, so a failed storage
                // check never stops the snapshot.
                logger.Info("EXCEPTION WHEN CHECKING SHADOW STORAGE: " + ex.Message + ", " + ex.StackTrace, caller, "ShadowStorageCheck");
            }
        }


        /// <summary>
        /// Does nothing when the path is null, empty or points to no file; otherwise a fixed writer
        /// is added first and then one writer GUID per usable file line.
        /// </summary>
        public static void CheckWriterOverride(string writerOverrideFile, ITraceSource logger, object caller)
        {
            if (string.IsNullOrEmpty(writerOverrideFile) || !File.Exists(writerOverrideFile))
                return;
            
            logger.Info("INCLUDE WRITERS FILE EXISTS", caller, "CheckWriterOverride");
            // The reader opens before the try block, so the finally block can close it on every
            // exit from the try.
            TextReader textReader = new StreamReader(writerOverrideFile);

            try
            {
                // This fixed writer is added even when the file turns out to be empty; a non-zero
                // return jumps to the catch, and no file lines are read.
                var ret = VssNetApi.Session.AddIncludeWriter("d88a59ff-b4f1-4896-b574-19ded7a03ea2");
                if (ret != 0)
                    throw new Exception("Error: " + ret);

                var line = textReader.ReadLine();

                // Only an empty or missing first line counts as an empty file; blank lines further
                // down are skipped one by one.
                if (!string.IsNullOrEmpty(line))
                {
                    while (line != null)
                    {
                        logger.Info("Read line: " + line, caller, "CheckWriterOverride");
                        // Lines starting with "#" are comments. Every other non-blank line must
                        // parse as a GUID, because AddIncludeWriter builds a Guid from it.
                        if (line != "" && !line.StartsWith("#"))
                        {
                            logger.Info("Adding writer: " + line, caller, "CheckWriterOverride");

                            ret = VssNetApi.Session.AddIncludeWriter(line);
                            if (ret != 0)
                                throw new Exception("Error:" + ret);
                        }

                        line = textReader.ReadLine();
                    }
                }
                else
                {
                    logger.Info("Writer Include file is empty", caller, "CheckWriterOverride");
                }
            }
            catch (Exception ex)
            {
                logger.Info("Cannot read from writer include file", ex, caller, "CheckWriterOverride");
            }
            finally
            {
                textReader.Close();
            }
        }

        // Returns the pass providers read from the override file, or null if providers are not enabled
        public static List<KeyValuePair<string, string>> CheckProviderOverride(string enableProvidersFile, string providerOverrideFile, ITraceSource logger, object caller)
        {
            // Returns null when providers are not enabled, a list of file pairs when the override
            // file is read fully, and an empty list when providers are instead registered directly
            // on the session.
            var passProviders = new List<KeyValuePair<string, string>>();

            // Providers are enabled either by the existence of the enable file or by the same OS
            // 6.2+ test used in ShadowStorageCheck.
            if (File.Exists(enableProvidersFile) || (Environment.OSVersion.Version.Major >= 6 && Environment.OSVersion.Version.Minor >= 2) || (Environment.OSVersion.Version.Major >= 10))
            {
                logger.Info("ENABLE PROVIDERS FILE EXISTS, OR OS IS 6.2 OR ABOVE", caller, "CheckProviderOverride");

                var providerFileFound = false;
                if (File.Exists(providerOverrideFile))
                {
                    logger.Info("Enable override file exists", caller, "CheckProviderOverride");
                    TextReader textReader = new StreamReader(providerOverrideFile);
                    try
                    {
                        var line = textReader.ReadLine();
                        if (!string.IsNullOrEmpty(line))
                        {
                            while (line != null)
                            {
                                logger.Info("Read line: " + line, caller, "CheckProviderOverride");
                                if (line == "" || line.StartsWith("#"))
                                {
                                    logger.Info("Skipping line: " + line, caller, "CheckProviderOverride");
                                }
                                else
                                {
                                    // Each data line must hold exactly one "|": "a|b" becomes the
                                    // pair ("a", "b"), while "a|b|c" or "ab" throws and leaves
                                    // providerFileFound false.
                                    var parts = line.Split('|');
                                    if (parts.Length != 2)
                                        // mis-configured file
                                        throw new Exception("Invalid line in override file: " + line);

                                    passProviders.Add(new KeyValuePair<string, string>(parts[0], parts[1]));
                                }

                                line = textReader.ReadLine();
                            }
                            // The file only counts as found after every line parses; a failure
                            // part way through sends control to the enumeration below.
                            providerFileFound = true;
                        }
                        else
                        {
                            logger.Info("Override file is empty", caller, "CheckProviderOverride");
                        }
                    }
                    catch (Exception ex)
                    {
                        logger.Info("Cannot read override file: " + ex.Message + ", " + ex.StackTrace, caller, "CheckProviderOverride");
                    }
                    finally
                    {
                        textReader.Close();
                    }
                }
                else
                {
                    logger.Info("Enable override file does not exist", caller, "CheckProviderOverride");
                }

                // Fallback when the file is missing, empty or invalid; any pairs parsed before an
                // error are thrown away by the new list.
                if (providerFileFound == false)
                {
                    logger.Info("Enumerating all providers", caller, "CheckProviderOverride");

                    passProviders = new List<KeyValuePair<string, string>>();

                    try
                    {
                        using (var searcher = new ManagementObjectSearcher("root\\cimv2", "select * from Win32_ShadowProvider"))
                        {
                            // Each WMI provider is added straight to the native session, so the
                            // returned list stays empty on this path.
                            foreach (ManagementObject mo in searcher.Get())
                            {
                                string id = mo["ID"].ToString();

                                try
                                {
                                    // Cast object as UInt32. 
                                    uint type = (uint)mo["Type"];
                                    // Type 1 providers are held back so the fixed provider can be
                                    // added last, and type 3 providers are never added.
                                    if (type == 1)
                                    {
                                        logger.Info("Skipping system provider in order to add it at the end. ID: " + id, caller, "CheckProviderOverride");
                                        continue;
                                    }

                                    if (type == 3)
                                    {
                                        logger.Info("Skipping hardware provider with ID: " + id, caller, "CheckProviderOverride");
                                        continue;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // If Type cannot be cast to uint, the provider is not filtered
                                    // and falls through to be added like any other.
                                    logger.Info("Cannot cast provider type", ex, caller, "CheckProviderOverride");
                                    // Exception.... ignore
                                }

                                logger.Info("Adding Provider: " + id, caller, "CheckProviderOverride");
                                VssNetApi.Session.AddProvider(id);
                            }
                        }

                        // Add the MS shadow copy provider last.
                        VssNetApi.Session.AddProvider("b5946137-7b9f-4925-af80-51abd60b20d5");
                    }
                    catch (Exception ex)
                    {
                        // An enumeration failure is logged and the method still returns the list,
                        // so the caller cannot tell this case apart from success.
                        logger.Info("EXCEPTION WHEN ENUMERATING PROVIDERS", ex, caller, "CheckProviderOverride");
                    }
                }

                return passProviders;
            }
            return null;
        }
    }
}
