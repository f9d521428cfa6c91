/*
 * Builds a password-protectable diagnostic zip archive from fixed folders and files under an input
 * folder and a roaming application-data log folder, and extracts such archives. ZipFiles first
 * copies a conversion report into the Logs folder under common application data, then gathers
 * paths with GenerateFileList (recursive, with name filters) and GenerateFileEntry (a single file
 * only if it exists), and writes each path as an entry named relative to its root. ConfigData.dat
 * files are copied into a temporary folder and scrubbed before being zipped. Every failure in
 * ZipFiles is swallowed, while UnZipFiles lets exceptions reach its caller.
 */
using System;
using System.Collections;
using System.IO;
using System.Data.SQLite;
using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;
using Lannoto.Providers.PathBuilders;
using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Base.Streams;

namespace Lannoto.ErrorReporter
{
    public static class ZipUtil
    {       
        public static void ZipFiles(String inputFolderPath, String outputPathAndFile, string password)
        {
            // Reporting conversion data as well
            try
            {
                // The Conversion folder itself is skipped by the folder filter in
                // GenerateFileList, so its report is copied into Logs instead, overwriting any
                // earlier copy. A failure here is ignored and the archive is still built.
                string sourcepath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lannoto\LannotoBackupProfile\Conversion"), "ConversionReport.dat");

                if (File.Exists(sourcepath))
                {
                    string destinationpath = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"Lannoto\LannotoBackupProfile\Logs"), "ConversionReport.dat");
                    File.Copy(sourcepath, destinationpath, true);
                }
            }
            catch { }

            // The temporary folder, built from the shared Form1.pathProvider, holds scrubbed
            // database copies and is disposed only after the archive is closed.
            using (DisposableTempFolderProvider disposableTempFolder = new DisposableTempFolderProvider(Form1.pathProvider, null, "", ""))
            {
                try
                {
                    // Entries found under this roaming application-data folder are named relative
                    // to it rather than to the input folder's parent.
                    string dreDirPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);


                    // The order of these calls is the order of entries in the archive; folder
                    // walks may also add "Dir/" markers for empty folders.
                    ArrayList fileList = new ArrayList();
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", "AgentErrorReports")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"Error Report Attached Files")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"LannotoTroubleshootingFolder-HOST")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"BackupData")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"Logs")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"Overrides")));
                    // A missing optional file adds nothing, so absent files are skipped without
                    // error.
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"VMInfo.txt")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", "msinfo.nfo")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"HardDiskLister.txt")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoBackupProfile", @"ErrorReportDetails.xml"))); //Adding Error Report Details XML File


                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"BackupData")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"History")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"Logs")));
                    fileList.AddRange(GenerateFileList(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"Overrides")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"VMInfo.txt")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", "msinfo.nfo")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"HardDiskLister.txt")));
                    fileList.AddRange(GenerateFileEntry(Paths.CombineMultiple(inputFolderPath, @"LannotoHyperVWANProfile", @"ErrorReportDetails.xml"))); //Adding Error Report Details XML File

                    fileList.AddRange(GenerateFileList(Path.Combine(dreDirPath, @"DirectRestore\DREX\Logs")));

                    // Names are made relative to the input folder's parent, so the input folder's
                    // own name stays in each entry. For example, with an input of C:\Data\In the
                    // parent is C:\Data (7 characters), lenHelp1 becomes 8, and
                    // C:\Data\In\LannotoBackupProfile\Logs\a.log becomes
                    // In\LannotoBackupProfile\Logs\a.log. A root input has no parent, and the
                    // resulting exception ends the whole run.
                    String pathHelp1 = System.IO.Directory.GetParent(inputFolderPath).ToString();
                    int lenHelp1 = pathHelp1.Length;
                    // The extra one also drops the separator, so DREX log entries start with
                    // DirectRestore\.
                    int lenHelp2 = dreDirPath.Length + 1;
                    lenHelp1++; //Increasing to account for the backslash (pathname)              

                    // One buffer is reused for every file copied into the archive.
                    byte[] buffer = new byte[4096];

                    string tmpEntry = outputPathAndFile;
                                       
                    // ZipStrings.CodePage is static, so this setting also affects any other zip
                    // work in the process.
                    ZipStrings.CodePage = 0; //for asian characters

                    // File.Create replaces any existing file at the output path.
                    using (ZipOutputStream s = new ZipOutputStream(File.Create(tmpEntry)))
                    {                        
                        // With ownership set, closing the zip stream also closes the underlying
                        // file.
                        s.IsStreamOwner = true;

                        // An empty or null password leaves the entries unencrypted.
                        if (!string.IsNullOrEmpty(password))
                        {
                            s.Password = password;
                        }                            
                        s.SetLevel(9); // Exceptional compression 9>5>1                        

                        foreach (string file in fileList)
                        {
                            string tmpEntry1; // We actually strip out the parent directory and the backslash which resulted into alot of funny folder names as observed in some logs, resulting into wierd looking files in 7zip as well
                            // Entries under the application-data root need its shorter strip
                            // length; all other entries need the parent-of-input length.
                            if (file.StartsWith(dreDirPath))
                                tmpEntry1 = file.Remove(0, lenHelp2);
                            else
                                tmpEntry1 = file.Remove(0, lenHelp1);
                            
                            // create the entry
                            ZipEntry entry = new ZipEntry(tmpEntry1);
                            
                            // The entry header is written first. A "/"-terminated marker gets no
                            // data, so it stays an empty folder entry.
                            s.PutNextEntry(entry);

                            if (!file.EndsWith("/"))
                            {
                                // The match is case-insensitive on the end of the full path.
                                if (file.ToLowerInvariant().EndsWith("configdata.dat"))
                                {
                                    // In case this is a ConfigData database file, then we need to remove sensitive information before
                                    // sending it to support
                                    string fname = Path.GetFileName(file);
                                    string newPath = Path.Combine(disposableTempFolder.FolderPath, fname);
                                    // Working on a copy leaves the live database untouched.
                                    FileOp.SafeCopy(file, newPath, true);
                                    SQLiteConnectionStringBuilder scb = new SQLiteConnectionStringBuilder();
                                    scb.DataSource = newPath;
                                    using (SQLiteConnection con = new SQLiteConnection(scb.ConnectionString))
                                    {
                                        con.Open();
                                        // Every row of ProtectedData is deleted. VACUUM then
                                        // rebuilds the file so the freed pages holding the old
                                        // rows are not shipped. If the table is missing, the
                                        // exception aborts the remaining entries.
                                        using (SQLiteCommand scmd = new SQLiteCommand("DELETE FROM ProtectedData", con))
                                        {
                                            scmd.ExecuteNonQuery();
                                        }
                                        using (SQLiteCommand scmd = new SQLiteCommand("VACUUM", con))
                                        {
                                            scmd.ExecuteNonQuery();
                                        }
                                    }
                                    // The connection is disposed before this point, so the
                                    // scrubbed copy is read after SQLite has finished with it.
                                    using (FileStream compressFile = File.OpenRead(newPath))
                                    {
                                        StreamUtils.Copy(compressFile, s, buffer);                                   
                                    }
                                }

                                else // for all other files
                                {
                                    // FileShare.ReadWrite lets files that another process still
                                    // has open for writing, such as live logs, be read.
                                    using (AltFileStream compressFile = new AltFileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 4096))
                                    {
                                        // Only the length seen at open time is copied, in chunks
                                        // of at most 4096 bytes. For example, 10000 bytes are
                                        // copied as 4096, 4096 and 1808.
                                        long readLeft = compressFile.Length;
                                        while (readLeft > 0)
                                        {
                                            int toRead = readLeft > buffer.Length ? buffer.Length : (int)readLeft;
                                            compressFile.Read(buffer, 0, toRead);
                                            s.Write(buffer, 0, toRead);
                                            readLeft -= toRead;
                                        }
                                    }
                                }
                            }
                        }
                        // Finish writes the central directory. Close then also closes the output
                        // file, because the stream owns it.
                        s.Finish();
                        s.Close();
                    }
                }
                catch { }
            }
        }

        /// <summary>
        /// Returns a list of zero or one path, so it can be added with AddRange like a folder
        /// listing.
        /// </summary>
        private static ArrayList GenerateFileEntry(string File)
        {
            ArrayList FileList = new ArrayList();
            if ((FileOp.Exists(File)))
            {
                FileList.Add(File);
            }
            return FileList;
        }

        /// <summary>
        /// Walks a folder recursively and returns full file paths. It adds a "Dir/" marker for a
        /// folder that ends up with no kept files and has no subfolders at all.
        /// </summary>
        private static ArrayList GenerateFileList(String Dir)
        {
            try
            {
                // A missing folder yields an empty list rather than an exception.
                if (!FolderOp.Exists(Dir)) return new ArrayList();

                ArrayList Files = new ArrayList();
                bool empty = true;
                foreach (String file in Directory.GetFiles(Dir))
                {
                    // Credential and connection files are dropped by a substring test on the
                    // lowercased full path.
                    if (!(file.ToLowerInvariant().Contains("credentials.dat") || file.ToLowerInvariant().Contains("logincredentials.dat") || file.ToLowerInvariant().Trim().EndsWith("connections.dat")))
                    {
                        Files.Add(file);
                        empty = false;
                    }
                }

                // A folder whose files were all filtered out counts as empty here. A folder whose
                // only subfolders are excluded gets no marker.
                if (empty && Directory.GetDirectories(Dir).Length == 0) //DIRECTORIES TOO
                    Files.Add(Dir + "/");
                foreach (String dir in Directory.GetDirectories(Dir))
                {
                    // The exclusion words are matched anywhere in the subfolder's full path, so an
                    // ancestor containing "temp" also causes the subfolder to be skipped.
                    if (!(dir.ToLowerInvariant().Contains("temp") || dir.ToLowerInvariant().Contains("generatederrorreports") || dir.ToLowerInvariant().Contains("launcher") || dir.ToLowerInvariant().Contains("unwanted folder") || dir.ToLowerInvariant().Contains("installers") || (dir.ToLowerInvariant().Contains("conversion"))))
                        foreach (Object file in GenerateFileList(dir))
                        {
                            Files.Add(file);
                        }
                }
                return Files;
            }
            catch { return new ArrayList(); }
        }

        /// <summary>
        /// Reads entries sequentially, applying the password only when it is non-empty.
        /// </summary>
        public static void UnZipFiles(String zipPathAndFile, String outputFolder, string password, bool deleteZipFile)
        {
            ZipInputStream s = new ZipInputStream(File.OpenRead(zipPathAndFile));

            if (!(password == null || password == String.Empty))
            {
                s.Password = password;
            }

            ZipEntry theEntry;
            while ((theEntry = s.GetNextEntry()) != null)
            {
                String directoryName = outputFolder;
                // Directory entries have an empty file name and are skipped; folders are created
                // as files need them.
                String fileName = Path.GetFileName(theEntry.Name);

                // create directory
                if (directoryName != "")
                {
                    Directory.CreateDirectory(directoryName);
                }

                // Entries whose name contains ".ini" anywhere are not extracted.
                if (fileName != String.Empty && theEntry.Name.IndexOf(".ini") < 0)
                {
                    String fullPath = directoryName + "\\" + theEntry.Name;
                    // A space directly after a backslash is removed from the joined path.
                    fullPath = fullPath.Replace("\\ ", "\\");
                    String baseFullPath = Path.GetFullPath(directoryName + "\\");
                    fullPath = Path.GetFullPath(fullPath);
                    // An entry that resolves outside the output folder is skipped. For example,
                    // with an output of C:\Out, the entry ..\x.txt resolves to C:\x.txt, which is
                    // not under C:\Out\.
                    if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    String fullDirPath = Path.GetDirectoryName(fullPath);
                    if (!Directory.Exists(fullDirPath)) Directory.CreateDirectory(fullDirPath);

                    // An existing file at this path is overwritten.
                    FileStream streamWriter = File.Create(fullPath);

                    int size = 2048;
                    byte[] data = new byte[2048];
                    while (true)
                    {
                        // Read returns 0 at the end of the current entry, which ends this loop.
                        size = s.Read(data, 0, data.Length);
                        if (size > 0)
                        {
                            streamWriter.Write(data, 0, size);
                        }
                        else
                        {
                            break;
                        }
                    }
                    streamWriter.Close();

                }
            }
            // Closing the zip stream also closes the archive file, which is needed before it can
            // be deleted.
            s.Close();
            if (deleteZipFile)
            {
                File.Delete(zipPathAndFile);
            }
        }
    }
}
