using ICSharpCode.SharpZipLib.Core;
using ICSharpCode.SharpZipLib.Zip;

using Lannoto.Base.IO;
using Lannoto.Contracts.Interfaces.ConfigBackup;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Config.Backup.TaskParams;
using System;
using System.IO;
using System.Reflection;

namespace Lannoto.Providers.Config.Backup.BackupTasks {
    /// <summary>
    /// Pipeline step that zips everything gathered in DestinationFolder into
    /// TempFolder\FolderName.zip and records the zip name and path for the encryption step. It must
    /// run after the files are copied and protected data is stripped.
    /// </summary>
    public class CompressDatFilesBackupTask : IConfigBackupTask {

        public string Name { get; set; }

        public CompressDatFilesBackupTask() {
            Name = "CompressDatFiles";
        }


        public void Run(ref IConfigBackupTaskParams taskParams, ILogProvider log) {
            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " started >>>");

            var prms = taskParams as ConfigBackupParameters;
            if (prms == null) {
                throw new ArgumentException("no parameters");
            }

            // DestinationFolder is set by the copy or download step, so this task depends on one
            // of those having run first.
            string folderToCompress = prms.DestinationFolder; // we will compress data gathered in this folder, normally the target zip file has the same path and same (zipped) content
            string zipFileName = prms.FolderName + ".zip"; //this is the name of the compressed zip file we will create
            string parentFolder = prms.TempFolder;

            log.Trace(this, MethodInfo.GetCurrentMethod(), "folderToCompress: " + folderToCompress);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "zipFileName: " + zipFileName);
            log.Trace(this, MethodInfo.GetCurrentMethod(), "parentFolder: " + parentFolder);


            try {
                var zipFullFile = Paths.Combine(parentFolder, zipFileName);

                Compress(zipFullFile, null, folderToCompress);


                // ZipFileName and ZipFullFile are set only after Compress returns, so a failed zip
                // leaves them unset for later steps.
                prms.ZipFileName = zipFileName;
                prms.ZipFullFile = zipFullFile;

                log.Trace(this, MethodInfo.GetCurrentMethod(), "ZipFilename: " + zipFileName);
                log.Trace(this, MethodInfo.GetCurrentMethod(), "FullZipFilename: " + zipFullFile);
            } catch (Exception ex) {
                log.Trace(this, MethodInfo.GetCurrentMethod(), ex);
                throw;
            }

            // Set even outside the try, and only reached on success; the cleanup step deletes this
            // folder.
            prms.DestinationTempFolder = folderToCompress;

            log.Trace(this, MethodInfo.GetCurrentMethod(), "Task: " + Name + " completed <<<");
        }


        /// <summary>
        /// Writes every file under folderName into a new zip at outPathname, overwriting any
        /// existing file. A null password leaves the entries unencrypted, since encryption happens
        /// in a later task.
        /// </summary>
        private void Compress(string outPathname, string password, string folderName) {
            ZipOutputStream writer = new ZipOutputStream(File.Create(outPathname));
            writer.SetLevel(3); //Here: I set to 3 the compression level. You can set it from 0 to 9 (from uncompressed to maximum) 
            writer.Password = password;

            //Calculate the offsetindex of the folder to compress
            //The filenames in the zip will contains this offsetindex, better not have it
            int offsetindex = folderName.Length + (folderName.EndsWith("\\") ? 0 : 1);
            CompressFolder(folderName, writer, offsetindex);

            // IsStreamOwner makes Close also close the FileStream from File.Create. If an
            // exception is thrown before this point, the file handle stays open.
            writer.IsStreamOwner = true;
            writer.Close();
        }

        private void CompressFolder(string path, ZipOutputStream zipStream, int folderOffset) {

            // AllDirectories keeps the subfolder layout that options files need for restore. Empty
            // folders produce no entries.
            string[] files = Directory.GetFiles(path, "*", SearchOption.AllDirectories);

            foreach (string filename in files) {
                FileInfo fi = new FileInfo(filename);

                //This removes the offset, if not 'filename' will contains the full path appended to the path in the zip
                ZipEntry entry = new ZipEntry(ZipEntry.CleanName(filename.Substring(folderOffset)));

                // Setting Size before PutNextEntry lets the library write the entry header without
                // guessing the length.
                entry.DateTime = fi.LastWriteTime;
                entry.Size = fi.Length;

                zipStream.PutNextEntry(entry);

                byte[] buffer = new byte[4096];
                using (FileStream streamReader = File.OpenRead(filename)) {
                    StreamUtils.Copy(streamReader, zipStream, buffer);
                }
                zipStream.CloseEntry();

            }  //Files loop

        } //function

    }
}
