using System;
using System.IO;
using System.Reflection;
using System.Xml;
using Lannoto.Common.Tracing;
using Lannoto.Common.Utils;
using Lannoto.Contracts.Interfaces.VSS;
using Lannoto.Providers.HostManagement.Helpers;
using System.Collections.Generic;
using System.Text;
using Lannoto.Base.IO;

namespace Lannoto.Providers.Vss
{
    /// <summary>
    /// Provides backup and restore related operations on stored Microsoft VSS metadata.
    /// </summary>
    public class VssMetadataProvider : IVssMetadataProvider
    {
        /// <summary>
        /// For Windows 2012 R2 & above will give you the renamed path based on the original path you provide
        /// If unable to get the renamed path it will return the same original path it was provided with
        /// </summary>
        /// <param name="vssMetadata">The VSS Metadata you want to look in</param>
        /// <param name="componentGuid">The guid for the component you are looking for the renamed path in</param>
        /// <param name="originalFileToCheck">The original path you want to check</param>
        public string GetVssMetadataRenamedPath(string vssMetadata, string componentGuid, string originalFileToCheck, out Exception error)
        {
            // Thin pass-through; an empty return value means failure, with the cause in error.
            // Returning the input path unchanged means no rename entry matched.
            return VssMetadataUtilities.GetVssMetadataRenamedPath(vssMetadata, componentGuid, originalFileToCheck, out error);
        }

        /// <summary>
        /// For Windows 2012 R2 & above will give you the original path based on the renamed path you provide
        /// If unable to get the original path it will return the same renamed path it was provided with
        /// </summary>
        /// <param name="vssMetadata">The VSS Metadata you want to look in</param>
        /// <param name="componentGuid">The guid for the component you are looking for the original path in</param>
        /// <param name="originalFileToCheck">The renamed path you want to check</param>
        public string GetVssMetadataOriginalPath(string vssMetadata, string componentGuid, string originalFileToCheck, out Exception error)
        {
            // Same contract as the renamed lookup, in the opposite direction: "" on failure, and
            // the input path unchanged when nothing matches.
            return VssMetadataUtilities.GetVssMetadataOriginalPath(vssMetadata, componentGuid, originalFileToCheck, out error);
        }

        /// <summary>
        /// Returns the original snapshot GUID that Microsoft gave to the backup software
        /// as managed by VSS.
        /// GUID will be used in 2012 R2 & above when restoring a VM so that 
        /// the VM files get preserved in the original location with original folder name.
        /// </summary>
        /// <param name="vssMetadata">The stored Microsoft vss metadata</param>
        /// <param name="newStoreRoot">The root folder where the VM files are to be restored. They will be placed in the folder with the same name as the guid we return here</param>
        /// <param name="componentGuid">The guid for this component</param>
        /// <param name="error">Exceptions if any</param>
        /// <returns>The guid in a format that can be used with the lannoto_autorecover command</returns>
        public string GetAutorecoverSnapshotDefaultGuid(string vssMetadata, string componentGuid, string newStoreRoot, out string newVssMetadata, out Exception error)
        {
            // Expects the stored metadata as Base64. A malformed string throws from the decode
            // instead of being reported through error.
            return VssMetadataUtilities.GetAutorecoverSnapshotDefaultGuid(vssMetadata, componentGuid, newStoreRoot, out newVssMetadata, out error);
        }
    }

    /// <summary>
    /// Utility class to help manage Microsoft VSS metadata (XML)
    /// </summary>
    internal static class VssMetadataUtilities
    {
        /// <summary>
        /// GetChildNode compares attribute values case-insensitively, so this lowercase id still
        /// matches the uppercase writerId stored in the document.
        /// </summary>
        private const string HyperVVssWriterId = "66841cd4-6ded-4f4b-8f17-fd23f8ddc3de";

        /// <summary>
        /// Returns the first child whose name matches, ignoring case, or null. With both filters
        /// empty, the name alone decides. If only attributeValue is given, Attributes[""] finds
        /// nothing, so no node matches.
        /// </summary>
        private static XmlNode GetChildNode(XmlNode parentNode, string elementName,
            string attributeName = "", string attributeValue = "")
        {
            foreach (XmlNode node in parentNode.ChildNodes)
            {
                if (node.Name.Equals(elementName, StringComparison.OrdinalIgnoreCase))
                {
                    // No attribute filter was requested, so the first child with a matching name
                    // wins.
                    if (string.IsNullOrEmpty(attributeName) && string.IsNullOrEmpty(attributeValue))
                    {
                        return node;
                    }
                    else
                    {
                        if (node.Attributes != null)
                        {
                            XmlAttribute a = node.Attributes[attributeName];
                            // A missing attribute counts as a mismatch, so the search moves on to
                            // the next sibling.
                            if (a != null && a.Value.Equals(attributeValue, StringComparison.OrdinalIgnoreCase))
                            {
                                return node;
                            }
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Prunes parentNode in place. With no attribute filter, every child of another name is
        /// removed. With a filter, only children of the given name whose attribute is missing or
        /// differs are removed; children of other names stay.
        /// </summary>
        private static void KeepChildNode(XmlNode parentNode, string elementName, string attributeName = "",
            string attributeValue = "")
        {
            //Delete everything we don't need
            List<XmlNode> nodesToDelete = new List<XmlNode>();
            // Removals are collected first and applied afterwards, because removing children while
            // enumerating ChildNodes would change the live list being walked.
            foreach (XmlNode childNode in parentNode.ChildNodes)
            {
                if (!childNode.Name.Equals(elementName, StringComparison.OrdinalIgnoreCase))
                {
                    if (string.IsNullOrEmpty(attributeName) && string.IsNullOrEmpty(attributeValue))
                    {
                        nodesToDelete.Add(childNode);
                    }
                }
                else
                {
                    // This branch only acts when an attribute filter was given. Without one, every
                    // child of the kept name survives.
                    if ((!string.IsNullOrEmpty(attributeName) || !string.IsNullOrEmpty(attributeValue)))
                    {
                        if (childNode.Attributes != null)
                        {
                            XmlAttribute a = childNode.Attributes[attributeName];
                            if (a != null)
                            {
                                if (!a.Value.Equals(attributeValue, StringComparison.OrdinalIgnoreCase))
                                {
                                    nodesToDelete.Add(childNode);
                                }
                            }
                            else
                            {
                                nodesToDelete.Add(childNode);
                            }
                        }
                    }
                }
            }

            foreach (XmlNode n in nodesToDelete)
            {
                parentNode.RemoveChild(n);
            }
        }

        /// <summary>
        /// Maps an original VM file path to the path VSS renamed it to. Input is "&lt;backup
        /// components xml&gt;||LANNOTO||&lt;rest&gt;". Returns "" with errorMessage set on any
        /// failure, including a null input or a missing marker, since Substring then throws inside
        /// the try.
        /// </summary>
        public static string GetVssMetadataRenamedPath(string vssMetadata, string componentGuid, string originalFileToCheck, out Exception errorMessage)
        {
            string m = MethodBase.GetCurrentMethod().Name;
            var osEnvVersion = Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version;
            errorMessage = null;

            try
            {
                // The result of the version check is not used here, so the lookup runs on any OS
                // version.
                OsEnvironmentHelper.IsWindows2012R2OrAbove(osEnvVersion);

                //Parse to get xml only of backup components document, remove things like lannoto meta string...
                string bcd;
                // Empty metadata means nothing was renamed, so the caller's path comes back
                // unchanged and errorMessage stays null.
                if (vssMetadata != "")
                {
                    // Only the text before the first marker is XML. Anything after it is not
                    // parsed here.
                    bcd = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
                }
                else
                {
                    return originalFileToCheck;
                }


                Tracer.Info("Loading backup components document", m, "GetVssMetadataRenamedPath");
                XmlDocument bcdDoc = new XmlDocument();
                bcdDoc.LoadXml(bcd);
                Tracer.Info("BCD loaded", m, "GetVssMetadataRenamedPath");

                //Get root node
                XmlNode root = bcdDoc.FirstChild;
                if (root == null) { throw new Exception("Cannot find root node in backup components document"); }

                //Writer ID for Hyper V VSS Writer is always the same, but guid is uppercase here...
                XmlNode ndWriter_Components = GetChildNode(root, "WRITER_COMPONENTS", "writerId",
                    HyperVVssWriterId);
                if (ndWriter_Components == null) { throw new Exception("Cannot find writer node in backup components document"); }

                //Component for this VM we want
                XmlNode ndComponent = GetChildNode(ndWriter_Components, "COMPONENT", "componentName", componentGuid);
                if (ndComponent == null) { throw new Exception("Cannot find component node in backup components document"); }

                //Backup Metadata node in this component
                XmlNode ndBackup_Metadata = GetChildNode(ndComponent, "BACKUP_METADATA");
                if (ndBackup_Metadata == null) { throw new Exception("Cannot find backup metadata node in backup components document"); }
                if (ndBackup_Metadata.Attributes == null) { throw new Exception("Cannot find backup attributes metadata node in backup components document"); }

                //Metadata xml within backup component metadata
                XmlAttribute attMetadata = ndBackup_Metadata.Attributes["metadata"];
                if (attMetadata == null) { throw new Exception("Cannot find metadata node in backup components document"); }

                Tracer.Info("Finished parsing metadata, loading internal metadata", m, "GetVssMetadataRenamedPath");
                XmlDocument metaDoc = new XmlDocument();
                // The inner metadata is a whole XML document stored escaped inside the metadata
                // attribute, so it is parsed separately.
                metaDoc.LoadXml(attMetadata.Value);
                Tracer.Info("Loaded", m, "GetVssMetadataRenamedPath");

                //Get root node for metadata
                XmlNode metaRoot = metaDoc.FirstChild.NextSibling;
                if (metaRoot == null) { throw new Exception("Cannot find root node in internal metadata within backup components document"); }

                //Renamed files node
                XmlNode ndRenamed_Files = GetChildNode(metaRoot, "renamed_files");
                if (ndRenamed_Files == null) { throw new Exception("Cannot find renamed files node in internal metadata within backup components document"); }

                //Count should exist but I don't really care... Go through any file* node
                XmlNode ndFile = ndRenamed_Files.FirstChild;
                while (ndFile != null)
                {
                    // Only children named file0, file1, ... hold path pairs. The sibling count
                    // element and whitespace are skipped.
                    if (!ndFile.Name.StartsWith("file", StringComparison.OrdinalIgnoreCase))
                    {
                        //we are only interested in file nodes
                        ndFile = ndFile.NextSibling;
                        continue;
                    }

                    //Find original file first, if it matches then set renamedFilePath
                    XmlNode ndOriginal_File_Name = GetChildNode(ndFile, "original_file_name");
                    XmlNode ndRenamed_File_Name = GetChildNode(ndFile, "renamed_file_name");

                    // Paths are compared ignoring case. A file entry without original_file_name
                    // gives a null node here, which is caught below as a failure.
                    if (ndOriginal_File_Name.InnerText.Equals(originalFileToCheck, StringComparison.OrdinalIgnoreCase))
                    {
                        //found the rename
                        return ndRenamed_File_Name.InnerText;
                    }

                    ndFile = ndFile.NextSibling;
                }

                Tracer.Info("Not found, returning original file", m, "GetVssMetadataRenamedPath");
                return originalFileToCheck;
            }
            catch (Exception ex)
            {
                errorMessage = ex;
                return "";
            }
        }

        /// <summary>
        /// Reverse of GetVssMetadataRenamedPath: maps a renamed path back to its original. It has
        /// the same input format and the same "" failure contract.
        /// </summary>
        public static string GetVssMetadataOriginalPath(string vssMetadata, string componentGuid, string renamedFileToCheck, out Exception errorMessage)
        {
			string m = MethodBase.GetCurrentMethod().Name;
            var osEnvVersion = Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version;
            errorMessage = null;

            try
            {
                OsEnvironmentHelper.IsWindows2012R2OrAbove(osEnvVersion);

                //Parse to get xml only of backup components document, remove things like lannoto meta string...
                string bcd;
                if (vssMetadata != "")
                {
                    bcd = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
                }
                else
                {
                    return renamedFileToCheck;
                }


                Tracer.Info("Loading backup components document", m, "GetVssMetadataOriginalPath");
                XmlDocument bcdDoc = new XmlDocument();
                bcdDoc.LoadXml(bcd);
                Tracer.Info("BCD loaded", m, "GetVssMetadataOriginalPath");

                //Get root node
                XmlNode root = bcdDoc.FirstChild;
                if (root == null) { throw new Exception("Cannot find root node in backup components document"); }

                //Writer ID for Hyper V VSS Writer is always the same, but guid is uppercase here...
                XmlNode ndWriter_Components = GetChildNode(root, "WRITER_COMPONENTS", "writerId",
                    HyperVVssWriterId);
                if (ndWriter_Components == null) { throw new Exception("Cannot find writer node in backup components document"); }

                //Component for this VM we want
                XmlNode ndComponent = GetChildNode(ndWriter_Components, "COMPONENT", "componentName", componentGuid);
                if (ndComponent == null) { throw new Exception("Cannot find component node in backup components document"); }

                //Backup Metadata node in this component
                XmlNode ndBackup_Metadata = GetChildNode(ndComponent, "BACKUP_METADATA");
                if (ndBackup_Metadata == null) { throw new Exception("Cannot find backup metadata node in backup components document"); }
                if (ndBackup_Metadata.Attributes == null) { throw new Exception("Cannot find backup attributes metadata node in backup components document"); }

                //Metadata xml within backup component metadata
                XmlAttribute attMetadata = ndBackup_Metadata.Attributes["metadata"];
                if (attMetadata == null) { throw new Exception("Cannot find metadata node in backup components document"); }

                Tracer.Info("Finished parsing metadata, loading internal metadata", m, "GetVssMetadataOriginalPath");
                XmlDocument metaDoc = new XmlDocument();
                metaDoc.LoadXml(attMetadata.Value);
                Tracer.Info("Loaded", m, "GetVssMetadataOriginalPath");

                //Get root node for metadata
                XmlNode metaRoot = metaDoc.FirstChild.NextSibling;
                if (metaRoot == null) { throw new Exception("Cannot find root node in internal metadata within backup components document"); }

                //Renamed files node
                XmlNode ndRenamed_Files = GetChildNode(metaRoot, "renamed_files");
                if (ndRenamed_Files == null) { throw new Exception("Cannot find renamed files node in internal metadata within backup components document"); }

                //Count should exist but I don't really care... Go through any file* node
                XmlNode ndFile = ndRenamed_Files.FirstChild;
                while (ndFile != null)
                {
                    if (!ndFile.Name.StartsWith("file", StringComparison.OrdinalIgnoreCase))
                    {
                        //we are only interested in file nodes
                        ndFile = ndFile.NextSibling;
                        continue;
                    }

                    //Find renamed file, if it matches then return the original file path
                    XmlNode ndOriginal_File_Name = GetChildNode(ndFile, "original_file_name");
                    XmlNode ndRenamed_File_Name = GetChildNode(ndFile, "renamed_file_name");

                    // The first entry whose renamed name matches, ignoring case, decides the
                    // result.
                    if (ndRenamed_File_Name.InnerText.Equals(renamedFileToCheck, StringComparison.OrdinalIgnoreCase))
                    {
                        //found the rename
                        return ndOriginal_File_Name.InnerText;
                    }

                    ndFile = ndFile.NextSibling;
                }

                Tracer.Info("Not found, returning original file", m, "GetVssMetadataOriginalPath");
                return renamedFileToCheck;
            }
            catch (Exception ex)
            {
                errorMessage = ex;
                return "";
            }
        }

        /// <summary>
        /// Returns the stored metadata with one renamed-file entry removed and the later entries
        /// renumbered, or "" with errorMessage set. Before 2012 R2 the input is returned untouched,
        /// because no renames exist there.
        /// </summary>
        public static string GetVssMetadataExcluded(string vssMetadata, string componentGuid, string fileToExclude, out Exception errorMessage)
        {
            string m = MethodBase.GetCurrentMethod().Name;
            var osEnvVersion = Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version;
            errorMessage = null;

            try
            {
                if (!OsEnvironmentHelper.IsWindows2012R2OrAbove(osEnvVersion))
                {
                    Tracer.Info("This is Server NOT 2012R2, file was not renamed", m, "GetVssMetadataExcluded");
                    return vssMetadata;
                }

                //Parse to get xml only of backup components document, remove things like lannoto meta string...
                string bcd, lannotoMeta;
                if (vssMetadata != "")
                {
                    bcd = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
                    // The trailing part after the marker is kept so it can be re-appended
                    // unchanged at the end.
                    lannotoMeta = vssMetadata.Substring(vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal) + "||LANNOTO||".Length);
                }
                else
                {
                    return "";
                }

                Tracer.Info("Loading backup components document", m, "GetVssMetadataExcluded");
                XmlDocument bcdDoc = new XmlDocument();
                bcdDoc.LoadXml(bcd);
                Tracer.Info("BCD loaded", m, "GetVssMetadataExcluded");

                //Get root node
                XmlNode root = bcdDoc.FirstChild;
                if (root == null) { throw new Exception("Cannot find root node in backup components document"); }

                //Writer ID for Hyper V VSS Writer is always the same, but guid is uppercase here...
                XmlNode ndWriter_Components = GetChildNode(root, "WRITER_COMPONENTS", "writerId",
                    HyperVVssWriterId);
                if (ndWriter_Components == null) { throw new Exception("Cannot find writer node in backup components document"); }

                //Component for this VM we want
                XmlNode ndComponent = GetChildNode(ndWriter_Components, "COMPONENT", "componentName", componentGuid);
                if (ndComponent == null) { throw new Exception("Cannot find component node in backup components document"); }

                //Backup Metadata node in this component
                XmlNode ndBackup_Metadata = GetChildNode(ndComponent, "BACKUP_METADATA");
                if (ndBackup_Metadata == null) { throw new Exception("Cannot find backup metadata node in backup components document"); }
                if (ndBackup_Metadata.Attributes == null) { throw new Exception("Cannot find backup attributes metadata node in backup components document"); }

                //Metadata xml within backup component metadata
                XmlAttribute attMetadata = ndBackup_Metadata.Attributes["metadata"];
                if (attMetadata == null) { throw new Exception("Cannot find metadata node in backup components document"); }

                Tracer.Info("Finished parsing metadata, loading internal metadata", m, "GetVssMetadataExcluded");
                XmlDocument metaDoc = new XmlDocument();
                metaDoc.LoadXml(attMetadata.Value);
                Tracer.Info("Loaded", m, "GetVssMetadataExcluded");

                //Get root node for metadata
                XmlNode metaRoot = metaDoc.FirstChild.NextSibling;
                if (metaRoot == null) { throw new Exception("Cannot find root node in internal metadata within backup components document"); }

                //Convert xml from backupComponentsDocument
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                bcdDoc.WriteTo(xmlWriter);
                string xmlString = stringWriter.ToString();

                //Renamed files node
                XmlNode ndRenamed_Files = GetChildNode(metaRoot, "renamed_files");
                if (ndRenamed_Files == null) { throw new Exception("Cannot find renamed files node in internal metadata within backup components document"); }

                //Go through file nodes counting the files
                XmlNode ndFile = ndRenamed_Files.FirstChild;
                // count counts only file* nodes, so after the loop it equals the number of entries
                // before the removal.
                int count = 0;
                int fileIndexToExclude = -1;
                bool foundExcludedFile = false;
                while (ndFile != null)
                {
                    if (!ndFile.Name.StartsWith("file", StringComparison.OrdinalIgnoreCase))
                    {
                        //we are only interested in file nodes
                        ndFile = ndFile.NextSibling;
                        continue;
                    }

                    //Find original file first, if it matches then set renamedFilePath
                    XmlNode ndOriginal_File_Name = GetChildNode(ndFile, "original_file_name");
                    XmlNode ndRenamed_File_Name = GetChildNode(ndFile, "renamed_file_name");

                    if (ndOriginal_File_Name.InnerText.Equals(fileToExclude, StringComparison.OrdinalIgnoreCase))
                    {
                        //This is the node to delete
                        foundExcludedFile = true;
                        fileIndexToExclude = count;

                        Tracer.Info("Found excluded file: " + fileToExclude + " , " + ndRenamed_File_Name.InnerText, m, "GetVssMetadataExcluded");

                        //We need to remove the whole file<number>/file</number> node, in the xml string rather than being xml it's plain text
                        xmlString = xmlString.Replace("&lt;file" + count + "&gt;", "");
                        xmlString = xmlString.Replace("&lt;/file" + count + "&gt;", "");
                        xmlString = xmlString.Replace("&lt;original_file_name type=&quot;string&quot;&gt;" + fileToExclude + "&lt;/original_file_name&gt;", "");
                        xmlString = xmlString.Replace("&lt;renamed_file_name type=&quot;string&quot;&gt;" + ndRenamed_File_Name.InnerText + "&lt;/renamed_file_name&gt;", "");
                    }

                    count++;
                    ndFile = ndFile.NextSibling;
                }

                // An unknown file is an error, not a silent no-op. The caller gets "" and this
                // exception.
                if (!foundExcludedFile) { throw new Exception("Cannot find excluded file name"); }

                //Now we need to rename all the nodes after this because say there were 4 files and 2 was selected
                //to be excluded, it would be removed, however the nodes 3 and 4 would still be there when they should be
                //nodes 2 and 3 instead, so we need to shift things down...
                xmlString = xmlString.Replace("&lt;count type=&quot;integer&quot;&gt;" + count + "&lt;/count&gt;", "&lt;count type=&quot;integer&quot;&gt;" + (count - 1) + "&lt;/count&gt;");

                //from index file node to end file node given
                for (int i = fileIndexToExclude; i < count; i++)
                {
                    xmlString = xmlString.Replace("&lt;file" + (i + 1) + "&gt;",
                        "&lt;file" + i + "&gt;");
                    xmlString = xmlString.Replace("&lt;/file" + (i + 1) + "&gt;",
                        "&lt;/file" + i + "&gt;");
                }

                //reappend the lannoto meta component back onto the string to preserve the encryption info
                return xmlString + "||LANNOTO||" + lannotoMeta;
            }
            catch (Exception ex)
            {
                errorMessage = ex;
                return "";
            }
        }

        /// <summary>
        /// Returns the name of file0 without its extension, for use as the snapshot folder name. It
        /// also writes newVssMetadata with store_root pointing at newStoreRoot. On failure it
        /// returns "" with errorMessage set, and newVssMetadata stays "".
        /// </summary>
        public static string GetAutorecoverSnapshotDefaultGuid(string vssMetadataBase64, string componentGuid, string newStoreRoot, out string newVssMetadata, out Exception errorMessage)
        {
            string m = MethodBase.GetCurrentMethod().Name;

            //The vssMetadata is stored as a binary blob, here we convert it from Base64
            byte[] data = Convert.FromBase64String(vssMetadataBase64);
            string vssMetadata = Encoding.UTF8.GetString(data);

            var osEnvVersion = Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version;
            errorMessage = null;

            newVssMetadata = "";

            try
            {
                if (!OsEnvironmentHelper.IsWindows2012R2OrAbove(osEnvVersion))
                {
                    Tracer.Info("This is NOT Server 2012R2, skip...", m, "GetAutorecoverSnapshotDefaultGuid");
                    return "";
                }

                //Parse to get xml only of backup components document, remove things like lannoto meta string...
                string bcd, lannotoMeta;
                if (vssMetadata != "")
                {
                    bcd = vssMetadata.Substring(0, vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal));
                    // Everything after the marker is carried over into newVssMetadata unchanged.
                    lannotoMeta = vssMetadata.Substring(vssMetadata.IndexOf("||LANNOTO||", StringComparison.Ordinal) + "||LANNOTO||".Length);
                }
                else
                {
                    return "";
                }

                Tracer.Info("Loading backup components document", m, "GetAutorecoverSnapshotDefaultGuid");
                XmlDocument bcdDoc = new XmlDocument();
                bcdDoc.LoadXml(bcd);
                Tracer.Info("BCD loaded", m, "GetAutorecoverSnapshotDefaultGuid");

                //Get root node
                XmlNode root = bcdDoc.FirstChild;
                if (root == null) { throw new Exception("Cannot find root node in backup components document"); }

                //Writer ID for Hyper V VSS Writer is always the same, but guid is uppercase here...
                XmlNode ndWriter_Components = GetChildNode(root, "WRITER_COMPONENTS", "writerId",
                    HyperVVssWriterId);
                if (ndWriter_Components == null) { throw new Exception("Cannot find writer node in backup components document"); }

                //Component for this VM we want
                XmlNode ndComponent = GetChildNode(ndWriter_Components, "COMPONENT", "componentName", componentGuid);
                if (ndComponent == null) { throw new Exception("Cannot find component node in backup components document"); }

                //Backup Metadata node in this component
                XmlNode ndBackup_Metadata = GetChildNode(ndComponent, "BACKUP_METADATA");
                if (ndBackup_Metadata == null) { throw new Exception("Cannot find backup metadata node in backup components document"); }
                if (ndBackup_Metadata.Attributes == null) { throw new Exception("Cannot find backup attributes metadata node in backup components document"); }

                //Metadata xml within backup component metadata
                XmlAttribute attMetadata = ndBackup_Metadata.Attributes["metadata"];
                if (attMetadata == null) { throw new Exception("Cannot find metadata node in backup components document"); }

                Tracer.Info(m, "Finished parsing metadata, loading internal metadata", m);
                XmlDocument metaDoc = new XmlDocument();
                metaDoc.LoadXml(attMetadata.Value);
                Tracer.Info("Loaded", m, "GetAutorecoverSnapshotDefaultGuid");

                //Get root node for metadata
                XmlNode metaRoot = metaDoc.FirstChild.NextSibling;
                if (metaRoot == null) { throw new Exception("Cannot find root node in internal metadata within backup components document"); }

                //Renamed files node
                XmlNode ndRenamed_Files = GetChildNode(metaRoot, "renamed_files");
                if (ndRenamed_Files == null) { throw new Exception("Cannot find renamed files node in internal metadata within backup components document"); }

                //The actual VM config .xml file will be in the original file zero
                // eg C:\ProgramData\Microsoft\Windows\Hyper-V\Virtual Machines\6244ef8e-1f6d-4343-89aa-68da07433bf7.xml
                XmlNode ndFile0 = GetChildNode(ndRenamed_Files, "file0");
                if (ndFile0 == null) { throw new Exception("Cannot find file zero node in renamed files node within backup components document"); }
                XmlNode ndOriginalFileNameZero = GetChildNode(ndFile0, "original_file_name");
                if (ndOriginalFileNameZero == null) { throw new Exception("Cannot find original name node in renamed file zero node within backup components document"); }
                string originalFullPath = ndOriginalFileNameZero.InnerText;
                Tracer.Info("Read full path as: " + originalFullPath, m, "GetAutorecoverSnapshotDefaultGuid");
                string originalFileName = Paths.GetFileName(originalFullPath);

                // Strip off file type, we don't want that for our new snapshot GUID
                originalFileName = originalFileName.Substring(0, originalFileName.LastIndexOf('.'));


                // We're going to change the store root to match our new restore location, so the VM data will be put in the right place
                // If we don't change this, the data will all go back to the original location, even though we use the lannoto_autorecover command to 
                // work out a new name for the new snapshot folder
                // We will build the new VSS metadata string from what is left of here
                XmlNode ndStoreRoot = GetChildNode(metaRoot, "store_root");
                if (ndStoreRoot == null) { throw new Exception("Cannot find store root node in internal metadata within backup components document"); }
                // Built in the escaped form, because store_root is matched inside the serialized
                // attribute text, not in the DOM.
                string oldStoreRoot = "&lt;store_root type=&quot;string&quot;&gt;" + ndStoreRoot.InnerText + "&lt;/store_root&gt;";
                string newStoreRootString = "&lt;store_root type=&quot;string&quot;&gt;" + newStoreRoot + "&lt;/store_root&gt;";


                //Convert xml from backupComponentsDocument
                StringWriter stringWriter = new StringWriter();
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriter);
                bcdDoc.WriteTo(xmlWriter);
                string xmlString = stringWriter.ToString();
                // Removes line breaks that the writer emits as character references inside
                // attribute text, so the escaped store_root string can be matched as one run.
                xmlString = xmlString.Replace("&#xD;&#xA;", "");

                // If the inner text was serialized differently from the pattern built above, no
                // replacement happens, so the mismatch is reported rather than returning unchanged
                // metadata.
                if (!xmlString.Contains(oldStoreRoot))
                {
                    throw new Exception("Cannot locate store root within VSS metadata");
                }

                // Every occurrence of the exact old store_root element is replaced.
                xmlString = xmlString.Replace(oldStoreRoot, newStoreRootString);


                newVssMetadata = xmlString + "||LANNOTO||" + lannotoMeta;

                // return the name as it will appear in the snapshot folder, minus the full path
                return originalFileName;

            }
            catch (Exception ex)
            {
                errorMessage = ex;
                return "";
            }
        }

        /// <summary>
        /// Builds the string that is stored with the backup: the pruned backup components document,
        /// the marker, and the pruned writer metadata. Returns "" before 2012 R2, when nothing was
        /// renamed, or on failure (with errorMessage set).
        /// </summary>
        public static string GetVssMetadataToSave(string backupComponentsDocument, string writerMetadata, string componentGuid, out Exception errorMessage)
        {
            string m = MethodBase.GetCurrentMethod().Name;
            var osEnvVersion = Lannoto.Common.Utils.AltEnvironment.EnvironmentInfo.Version;
            errorMessage = null;

            try
            {
                if (!OsEnvironmentHelper.IsWindows2012R2OrAbove(osEnvVersion))
                {
                    Tracer.Info("This is NOT Server 2012R2, skip...", m, "GetVssMetadataToSave");
                    return "";
                }

                //Microsoft's backup components document xml contains everything about the backup,
                //this contains the metadata we need to store which we can use later to determine if
                //files were renamed and where to find them, we will want to keep and restore this metadata
                //when doing a VM restore to restore from a VM backup
                Tracer.Info(m, "Loading backup components document", "GetVssMetadataToSave");
                XmlDocument bcdDoc = new XmlDocument();
                bcdDoc.LoadXml(backupComponentsDocument);
                Tracer.Info("BCD loaded", m, "GetVssMetadataToSave");

                //Get root node
                XmlNode root = bcdDoc.FirstChild;
                if (root == null) { throw new Exception("Cannot find root node in backup components document"); }

                //Writer ID for Hyper V VSS Writer is always the same, but guid is uppercase here...
                XmlNode ndWriter_Components = GetChildNode(root, "WRITER_COMPONENTS", "writerId",
                    HyperVVssWriterId);
                if (ndWriter_Components == null) { throw new Exception("Cannot find writer node in backup components document"); }

                //Component for this VM we want
                XmlNode ndComponent = GetChildNode(ndWriter_Components, "COMPONENT", "componentName", componentGuid);
                if (ndComponent == null) { throw new Exception("Cannot find component node in backup components document"); }

                //Backup Metadata node in this component
                XmlNode ndBackup_Metadata = GetChildNode(ndComponent, "BACKUP_METADATA");
                if (ndBackup_Metadata == null) { throw new Exception("Cannot find backup metadata node in backup components document"); }
                if (ndBackup_Metadata.Attributes == null) { throw new Exception("Cannot find backup attributes metadata node in backup components document"); }

                //Metadata xml within backup component metadata
                XmlAttribute attMetadata = ndBackup_Metadata.Attributes["metadata"];
                if (attMetadata == null) { throw new Exception("Cannot find metadata node in backup components document"); }

                Tracer.Info("Finished parsing metadata, loading internal metadata", m, "GetVssMetadataToSave");
                XmlDocument metaDoc = new XmlDocument();
                metaDoc.LoadXml(attMetadata.Value);
                Tracer.Info("Loaded", m, "GetVssMetadataToSave");

                //Get root node for metadata
                XmlNode metaRoot = metaDoc.FirstChild.NextSibling;
                if (metaRoot == null) { throw new Exception("Cannot find root node in internal metadata within backup components document"); }

                //Renamed files node
                XmlNode ndRenamed_Files = GetChildNode(metaRoot, "renamed_files");
                if (ndRenamed_Files == null) { throw new Exception("Cannot find renamed files node in internal metadata within backup components document"); }

                //Count will tell us how many were renamed...
                XmlNode ndCount = GetChildNode(ndRenamed_Files, "count");
                if (ndCount == null) { throw new Exception("Cannot find count node in renamed files node within backup components document"); }
                // Only the literal text "0" short-circuits. Storing nothing tells later restores
                // there are no renames to map.
                if (ndCount.InnerText == "0") { Tracer.Info("Count = 0, returning", m, "GetVssMetadataToSave"); return ""; }

                //We want to delete everything we don't want to store, all we need to store is:
                //the root node, writer node,  writer component node, backup_metadata node, metadata attribute node
                Tracer.Info("Cleaning child nodes", m, "GetVssMetadataToSave");

                // The pruning runs only after all lookups have succeeded. The node references
                // found above stay attached, because each one is the node this call keeps.
                KeepChildNode(root, "WRITER_COMPONENTS", "writerId", HyperVVssWriterId);
                KeepChildNode(ndWriter_Components, "COMPONENT", "componentName", componentGuid);
                // Leaves the component with only BACKUP_METADATA children, which hold the metadata
                // attribute read on restore.
                KeepChildNode(ndComponent, "BACKUP_METADATA");

                //Load the writer metadata
                Tracer.Info("Loading writer metadata xml", m, "GetVssMetadataToSave");
                XmlDocument wmDoc = new XmlDocument();
                wmDoc.LoadXml(writerMetadata);
                Tracer.Info("Loaded", m, "GetVssMetadataToSave");

                XmlNode wmRoot = wmDoc.FirstChild;
                if (wmRoot == null) { throw new Exception("Cannot find root node in writer metadata"); }

                XmlNode wmBackupLocations = GetChildNode(wmRoot, "BACKUP_LOCATIONS");
                if (wmBackupLocations == null) { throw new Exception("Cannot find backup locations node in writer metadata"); }

                //We only need to store the file group node which contains list of actual VM files
                Tracer.Info("Cleaning child nodes", m, "GetVssMetadataToSave");
                // Keeps the FILE_GROUP for this VM. Other kinds of children under BACKUP_LOCATIONS
                // are not removed by this call.
                KeepChildNode(wmBackupLocations, "FILE_GROUP", "componentName", componentGuid);

                //Save the xml strings
                Tracer.Info("Converting to strings", m, "GetVssMetadataToSave");
                StringWriter stringWriterBcd = new StringWriter();
                XmlTextWriter xmlWriter = new XmlTextWriter(stringWriterBcd);
                bcdDoc.WriteTo(xmlWriter);
                string bcdXmlString = stringWriterBcd.ToString();

                //Remove any stray carraige returns
                bcdXmlString = bcdXmlString.Replace("&#xD;&#xA;", "");

                StringWriter stringWriterWm = new StringWriter();
                xmlWriter = new XmlTextWriter(stringWriterWm);
                wmDoc.WriteTo(xmlWriter);
                string wmXmlString = stringWriterWm.ToString();

                // The same layout the readers split on: XML before the first marker, writer
                // metadata after it.
                return bcdXmlString + "||LANNOTO||" + wmXmlString;
            }
            catch (Exception ex)
            {
                errorMessage = ex;
                return "";
            }
        }
    }
}
