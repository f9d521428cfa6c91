/*
 * Restores selected files and folders from one or more partition file systems into a timestamped
 * folder under a destination, in the background, with progress, skip and abort support. The
 * constructor splits each rule key at its first backslash into a partition number and a
 * partition-relative path, groups the rules per partition, and works out which source folder
 * prefix maps to which output folder. Run starts a worker that drops partitions without a file
 * system, sums the sizes of included files to set the progress maximum, then walks each partition
 * recursively and copies what IsIncluded accepts. Copied files, and failed files with their
 * messages, are appended to Results under StatusLock, and IsComplete is set when the worker ends.
 */
namespace Lannoto.Providers.FileLevelRestore.AsyncOperations
{
  using System;
  using System.Collections.Generic;
  using System.IO;
  using System.Linq;
  using Lannoto.Base.IO;
  using Lannoto.Contracts.Data.Messages;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.FileLevelRestore.Resources;

  /// <summary>
  /// Extract the chosen rulesets VM by VM.
  /// </summary>
  internal class ExtractRulesetOperation : Operation
    {
        /// <summary>
        /// Rulesets per partition. Incomplete partitions are removed from this dictionary.
        /// </summary>
        private SortedDictionary<int, SortedList<string, bool>> rulesets;

        /// <summary>
        /// File systems per partition.
        /// </summary>
        private Dictionary<int, DiscUtils.IFileSystem> filesystems;

        /// <summary>
        /// Buffer to speed up file reading.
        /// </summary>
        private byte[] buffer;

        /// <summary>
        /// Path substitutions per partition.
        /// </summary>
        private Dictionary<int, SortedDictionary<string, string>> pathSubstitutions;

        /// <summary>
        /// Used for calculating the total size.
        /// </summary>
        private long totalSize;

        /// <summary>
        /// Creates new instance of the ExtractOperation class.
        /// </summary>
        /// <param name="logger">Logger to trace back any error.</param>
        /// <param name="filesystems">Source filesystem.</param>
        /// <param name="ruleset">The ruleset outlining what to extract.</param>
        /// <param name="dest">Where to put the files.</param>
        public ExtractRulesetOperation(ILogProvider logger, Dictionary<int, FileLevelRestoreFileSystem> filesystems, SortedList<string, bool> ruleset, string dest) : base(logger, null)
        {
            // Any failure while parsing the rules is caught below and stored in ErrorMessage
            // instead of escaping the constructor, so the instance may hold only part of its rules
            // and substitutions.
            try
            {
                // One timestamp is taken here and shared by every partition's output folder, so
                // all partitions of one request land under the same name.
                string destinationFolderName = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
                // A 2 MiB copy buffer, allocated once and reused for every file; it is shared
                // across files, so only one copy may run at a time.
                this.buffer = new byte[2097152];
                this.pathSubstitutions = new Dictionary<int, SortedDictionary<string, string>>();
                this.filesystems = new Dictionary<int, DiscUtils.IFileSystem>();
                foreach (KeyValuePair<int, FileLevelRestoreFileSystem> kvp in filesystems)
                {
                    this.filesystems.Add(kvp.Key, kvp.Value.DiscFileSystem);
                }

                string destinationContainer = dest;
                this.rulesets = new SortedDictionary<int, SortedList<string, bool>>();
                foreach (KeyValuePair<string, bool> requestItem in ruleset)
                {
                    // Rule keys carry the partition number before the first backslash; for example
                    // "0\\X\Y\" gives partition 0 and the path "\X\Y\". A key with no backslash
                    // makes IndexOf return -1, so Substring throws and the catch below records the
                    // error.
                    int delimiter = requestItem.Key.IndexOf('\\');
                    int diskNumber = int.Parse(requestItem.Key.Substring(0, delimiter));

                    if (!this.rulesets.ContainsKey(diskNumber))
                    {
                        this.rulesets.Add(diskNumber, new SortedList<string, bool>());
                    }

                    // Duplicate keys cannot occur within one partition because they were already
                    // unique keys in the incoming SortedList.
                    this.rulesets[diskNumber].Add(requestItem.Key.Substring(delimiter + 1), requestItem.Value);
                }

                // Keeps only the top-level rules, those that no other key is a prefix of; with
                // keys "0\\X\" and "0\\X\Y\" only "0\\X\" survives. Excluded (false) rules are
                // kept too, since only the key is used.
                string[] rulesetAsArray = ruleset.Where(v => !ruleset.Any(x => v.Key.StartsWith(x.Key) && v.Key != x.Key)).Select(v => v.Key).ToArray();

                var requestPerPartition = new Dictionary<int, List<string>>();

                foreach (string requestPath in rulesetAsArray)
                {
                    int delimiter = requestPath.IndexOf('\\');
                    int diskNumber = int.Parse(requestPath.Substring(0, delimiter));
                    if (!requestPerPartition.ContainsKey(diskNumber))
                    {
                        requestPerPartition.Add(diskNumber, new List<string>());
                    }

                    requestPerPartition[diskNumber].Add(requestPath.Substring(delimiter + 1));
                }

                foreach (KeyValuePair<int, List<string>> kvp in requestPerPartition)
                {
                    // Find the destination path that is used when outputting the files SortedDictionary to provide ability to break on the first found entry
                    int diskNumber = kvp.Key;
                    List<string> requestPaths = kvp.Value;
                    // Each partition with top-level rules gets its own substitution table, which
                    // Run later looks up by partition number.
                    if (requestPaths.Count > 0)
                    {
                        this.pathSubstitutions.Add(diskNumber, new SortedDictionary<string, string>());
                        SortedDictionary<string, string> currentPathSubstitutions = this.pathSubstitutions[diskNumber];
                        bool allRulesOK = true;
                        var paths = new string[requestPaths.Count];
                        for (int i = 0; i < requestPaths.Count; i++)
                        {
                            string path = requestPaths[i];
                            // A trailing backslash is dropped so the parent folder can be found
                            // with LastIndexOf; "\X\Y\" becomes "\X\Y".
                            if (path[path.Length - 1] == '\\')
                            {
                                path = path.Substring(0, path.Length - 1);
                            }

                            // Only a rule of exactly "\" reaches here empty, meaning the whole
                            // partition is requested.
                            if (path == string.Empty)
                            {
                                // The whole disc/partition will be extracted and there is no specific path extraction vector in the request.
                                currentPathSubstitutions.Add("\\", Path.Combine(destinationContainer, string.Format(StringResources.Partition_Extract_of1, (diskNumber + 1), destinationFolderName)));
                                // A whole-partition rule wins over any other rule on this
                                // partition, so the loop stops and no per-folder substitutions are
                                // added.
                                allRulesOK = false;
                                break;
                            }

                            // Stores the parent folder with a trailing backslash; "\X\Y" gives
                            // "\X\", so the requested folder Y is recreated inside the output
                            // folder mapped to "\X\".
                            paths[i] = path.Substring(0, path.LastIndexOf('\\')) + "\\";
                        }

                        if (allRulesOK)
                        {
                            Array.Sort(paths);
                            Array.Reverse(paths);

                            // Rules sharing a parent produce the same entry, and the filter adds
                            // it only once, since SortedDictionary.Add would throw on a duplicate
                            // key.
                            foreach (string path in paths.Where(t => !currentPathSubstitutions.ContainsKey(t)))
                            {
                                currentPathSubstitutions.Add(path, Path.Combine(destinationContainer, string.Format(StringResources.Partition_Extract_of2, (diskNumber + 1), destinationFolderName, path)));
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the error is recorded here; Run still proceeds later with whatever rules
                // and substitutions were built before the failure.
                this.Log("ExtractRulesetOperation: Constructor ERROR: " + ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);

                this.ErrorMessage = new ErrorMessage();
                this.ErrorMessage.BuildFromException(DateTime.Now, ex);
            }
        }

        /// <summary>
        /// This is where the work is being done
        /// </summary>
        public override void Run()
        {
            // The whole job runs in this delegate on a worker thread; aborting and allIsOk tell
            // the finally block whether a generic error must be reported.
            Action action = () =>
                {
                    bool allIsOk = false;
                    bool aborting = false;
                    try
                    {
                        // Remove partitions where disk handle wasn't valid, can happen if a system, boot or recovery partition is requested as well and MBR written to VHD is corrupt.
                        var filteredRulesets = new SortedDictionary<int, SortedList<string, bool>>();

                        // Partitions whose rules have no matching file system are dropped before
                        // sizing, so the lookups into filesystems below cannot miss.
                        foreach (var ruleset in rulesets.Where(ruleset => this.filesystems.ContainsKey(ruleset.Key)))
                        {
                            filteredRulesets.Add(ruleset.Key, ruleset.Value);
                        }

                        rulesets.Clear();
                        rulesets = filteredRulesets;

                        // First calculate size to be able to report progress.
                        foreach (KeyValuePair<int, SortedList<string, bool>> kvp in rulesets)
                        {
                            // totalSize accumulates across partitions, so after the second
                            // partition MaxProgress holds the sum of both; CurrentProgress is
                            // reset to 0 before any copying starts.
                            this.CalculateSize(this.filesystems[kvp.Key], "\\", kvp.Value);
                            lock (this.StatusLock)
                            {
                                if (this.Aborted)
                                {
                                    aborting = true;
                                    return;
                                }

                                if (this.totalSize == -1)
                                {
                                    // Failed to calculate path - skipping.
                                    return;
                                }

                                this.MaxProgress = this.totalSize;
                                this.CurrentProgress = 0;
                            }
                        }

                        foreach (KeyValuePair<int, SortedList<string, bool>> kvp in rulesets)
                        {
                            SortedDictionary<string, string> pathSubs = this.pathSubstitutions[kvp.Key];
                            string destPath = null;
                            int lengthToCut = 0;
                            // A whole-partition substitution "\" has length 1, so one leading
                            // character is cut from each source path when building the target
                            // path.
                            if (pathSubs.ContainsKey("\\"))
                            {
                                lengthToCut = 1;
                                destPath = pathSubs["\\"];
                            }

                            // A partition with rules but no entry in pathSubstitutions makes the
                            // indexer above throw, and the catch below records it.
                            this.Extract(this.filesystems[kvp.Key], "\\", kvp.Value, lengthToCut, destPath, pathSubs);
                            lock (this.StatusLock)
                            {
                                if (this.Aborted)
                                {
                                    aborting = true;
                                    return;
                                }
                            }
                        }

                        // A final abort check catches an abort raised after the last partition
                        // finished, so the run is not reported as successful.
                        lock (this.StatusLock)
                        {
                            if (this.Aborted)
                            {
                                aborting = true;
                                return;
                            }
                        }

                        allIsOk = true;
                    }
                    catch (Exception ex)
                    {
                        this.ErrorMessage = new ErrorMessage();
                        this.ErrorMessage.BuildFromException(DateTime.Now, ex);
                        this.Log("ExtractRulesetOperation: WorkerThread Run Method ERROR: " + ex.Message, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                    }
                    finally
                    {
                        lock (this.StatusLock)
                        {
                            // Any exit that is neither a clean finish nor an abort, including an
                            // exception already recorded in the catch, ends with this generic
                            // error code replacing ErrorMessage.
                            if (!allIsOk && !aborting)
                            {
                                this.ErrorMessage = new ErrorMessage();
                                this.ErrorMessage.BuildFromException(DateTime.Now, new Exception("ALTERR_FLREXTRACTRULESETOPERATION_003"));
                            }

                            // Setting IsComplete inside the finally, under the lock, is what lets
                            // Abort's wait loop and Dispose return.
                            this.IsComplete = true;
                        }
                    }
                };

            // BeginInvoke queues the delegate on the thread pool with EndInvoke as its completion
            // callback, so Run returns at once and callers poll Progress.
            action.BeginInvoke(action.EndInvoke, null);
        }

        /// <summary>
        /// Determined if the specified path is in the ruleset.
        /// </summary>
        /// <param name="ruleset">The ruleset to consider.</param>
        /// <param name="path">Path to match against the ruleset.</param>
        /// <returns>True if the path is allowed under the specified ruleset.</returns>
        private static bool IsIncluded(SortedList<string, bool> ruleset, string path)
        {
            // Every key that is a prefix of path is itself a prefix of the next longer one, and a
            // shorter prefix sorts before a longer one, so the last match is the deepest rule
            // covering path.
            KeyValuePair<string, bool> equalMatch = ruleset.LastOrDefault(x => path.StartsWith(x.Key));
            if (equalMatch.Key == null)
            {
                // With no covering rule, a path is still included when some rule lies below it, so
                // folders leading to a deeper rule are traversed.
                return ruleset.Any(x => x.Key.StartsWith(path) && x.Key != path);
            }

            // With rules {"\X\": false, "\X\Y\": true}: folder "\X\" is included because "\X\Y\"
            // lies below it, file "\X\a.txt" is excluded, and file "\X\Y\b.txt" is included
            // through "\X\Y\".
            return equalMatch.Value || ruleset.Any(x => x.Key.StartsWith(path) && x.Key != path);
        }

        /// <summary>
        /// Calculates size to be able to report progress.
        /// </summary>
        /// <param name="fs">Source filesystem,</param>
        /// <param name="path">Path to start traversing from.</param>
        /// <param name="ruleset">The ruleset outlining what to extract.</param>
        private void CalculateSize(DiscUtils.IFileSystem fs, string path, SortedList<string, bool> ruleset)
        {
            // Folders are tested with a trailing backslash added so that a folder rule such as
            // "\X\" matches the folder itself.
            foreach (string p in fs.GetDirectories(path).Select(dir => new { dir, fullPath = dir + "\\" }).Where(f => IsIncluded(ruleset, f.fullPath)).Select(f => f.dir))
            {
                lock (this.StatusLock)
                {
                    if (this.Aborted)
                    {
                        return;
                    }
                }

                this.CalculateSize(fs, p, ruleset);
            }

            foreach (string f in fs.GetFiles(path).Where(f => IsIncluded(ruleset, f)))
            {
                // Only included files count, so the total matches exactly what Extract will later
                // add to CurrentProgress.
                this.totalSize += fs.GetFileLength(f);
                lock (this.StatusLock)
                {
                    if (this.Aborted)
                    {
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Extracts the ruleset.
        /// </summary>
        /// <param name="fs">Source filesystem.</param>
        /// <param name="path">Path to start traversing from.</param>
        /// <param name="ruleset">The ruleset outlining what to extract.</param>
        /// <param name="lengthToCut">Number characters to remove in source path when creating destination path.</param>
        /// <param name="destinationPath">Destination path.</param>
        /// <param name="pathSubs">Path substitutions.</param>
        private void Extract(DiscUtils.IFileSystem fs, string path, SortedList<string, bool> ruleset, int lengthToCut, string destinationPath, SortedDictionary<string, string> pathSubs)
        {
            // The trailing backslash of each key is dropped because folder paths arrive without
            // one; the "\" key trims to an empty prefix and therefore matches every path. As in
            // IsIncluded, the last match is the longest key.
            KeyValuePair<string, string> equalMatch = pathSubs.LastOrDefault(x => path.StartsWith(x.Key.Substring(0, x.Key.Length - 1)));
            if (equalMatch.Key != null)
            {
                // With key "\X\" mapped to folder D, file "\X\Y\b.txt" has its first 3 characters
                // cut and is written to D\Y\b.txt.
                lengthToCut = equalMatch.Key.Length;
                destinationPath = equalMatch.Value;
            }

            // Subfolders are handled before this folder's files, and the same abort check stops
            // the loop before each recursive call.
            foreach (string p in fs.GetDirectories(path).Select(dir => new { dir, fullPath = dir + "\\" }).Where(f => IsIncluded(ruleset, f.fullPath)).Select(f => f.dir))
            {
                lock (this.StatusLock)
                {
                    if (this.Aborted)
                    {
                        return;
                    }
                }

                this.Extract(fs, p, ruleset, lengthToCut, destinationPath, pathSubs);
            }

            // The target folder is created once, before this folder's first file; if creation
            // fails the flag stays false and the next file tries again.
            bool destinationFolderExists = false;
            bool atLeastOneFileOperationPerformed = false;
            foreach (string f in fs.GetFiles(path).Where(f => IsIncluded(ruleset, f)))
            {
                atLeastOneFileOperationPerformed = true;
                long residue = 0;
                try
                {
                    lock (this.StatusLock)
                    {
                        if (this.Aborted)
                        {
                            return;
                        }
                    }

                    using (Stream src = fs.OpenFile(f, FileMode.Open))
                    {
                        lock (this.StatusLock)
                        {
                            // residue starts at the full file size and shrinks as chunks are
                            // written, so the catch can add the unwritten rest to progress.
                            residue = fs.GetFileLength(f);
                        }

                        // Paths.Combine and Paths.GetDirectoryName come from Lannoto.Base.IO.
                        string destinationFilePath = Paths.Combine(destinationPath, f.Substring(lengthToCut));
                        string destinationDirPath = Paths.GetDirectoryName(destinationFilePath);

                        if (!destinationFolderExists)
                        {
                            try
                            {
                                FolderOp.Create(destinationDirPath);
                            }
                            catch (Exception ex)
                            {
                                this.Log("Could not create folder: " + destinationDirPath, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                                throw new Exception("ALTERR_FLREXTRACTRULESETOPERATION_001|^|" + destinationDirPath, ex);
                            }

                            destinationFolderExists = true;
                        }

                        // Delete the destination file in case it exists.
                        try
                        {
                            // A failure here is logged and rethrown with an error code and the
                            // path, which the per-file catch below turns into a Results entry.
                            FileOp.SafeDelete(destinationFilePath);
                        }
                        catch (Exception ex)
                        {
                            this.Log("Could not delete file: " + destinationFilePath, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                            throw new Exception("ALTERR_FLREXTRACTRULESETOPERATION_002|^|" + destinationFilePath, ex);
                        }

                        // Waits in 10 ms steps until the old file is gone before it is recreated.
                        while (FileOp.Exists(destinationFilePath))
                        {
                            System.Threading.Thread.Sleep(10);
                        }

                        using (var dest = new Lannoto.Base.Streams.AltFileStream(destinationFilePath, Lannoto.Base.Streams.AltFileStream.OpenMode.CreateAlways))
                        {
                            // Skip is read once per file, before any bytes are copied, so a
                            // SkipThis request made during a copy applies to the next file opened.
                            if (!this.Skip)
                            {
                                int read;
                                while ((read = src.Read(this.buffer, 0, this.buffer.Length)) > 0)
                                {
                                    lock (this.StatusLock)
                                    {
                                        if (this.Aborted)
                                        {
                                            return;
                                        }
                                    }

                                    dest.Write(this.buffer, 0, read);
                                    lock (this.StatusLock)
                                    {
                                        // CurrentProgress and residue move together by the same
                                        // amount under the lock, so their sum stays equal to the
                                        // progress expected after this file.
                                        this.CurrentProgress += read;
                                        residue -= read;
                                    }
                                }

                                lock (this.StatusLock)
                                {
                                    this.Results.AddLast(destinationFilePath);
                                }
                            }
                            else
                            {
                                // The flag is reset so only one file is skipped per request; the
                                // partial target is deleted and the thrown exception makes the
                                // catch record the file as skipped.
                                this.Skip = false;
                                dest.Close();
                                dest.Dispose();
                                FileOp.SafeDelete(destinationFilePath);
                                // Lands in the catch below, which records the source path followed
                                // by "|SkippedFileException".
                                throw new Exception("SkippedFileException");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    lock (this.StatusLock)
                    {
                        // With a 5 MiB file failing after 2 MiB, residue is 3 MiB, so progress
                        // still advances by the file's full size. Failed entries are the source
                        // path, "|" and the message, while successful ones are the target path.
                        this.CurrentProgress += residue; // Just ignore the file and go on.
                        this.Results.AddLast(f + "|" + ex.Message);
                        if (this.Aborted)
                        {
                            return;
                        }
                    }
                }
            }

            try
            {
                // Recreates folders that had no included files, which only happens when a
                // destination is known and the path extends beyond the cut prefix.
                if (!atLeastOneFileOperationPerformed && destinationPath != null && path != null && path.Length > 1 && path.Length > lengthToCut)
                {
                    string dirname = Paths.Combine(destinationPath, path.Substring(lengthToCut));
                    if (!destinationFolderExists && dirname != null)
                    {
                        try
                        {
                            FolderOp.Create(dirname);
                        }
                        catch (Exception ex)
                        {
                            this.Log("Could not create folder: " + dirname, System.Reflection.MethodBase.GetCurrentMethod().Name, ex);
                            throw new Exception("ALTERR_FILELEVELRESTORE_EXTRACTRULESETOPERATION_001|^|" + dirname, ex);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // A failure to create an empty folder is only logged; it neither stops the
                // extraction nor appears in Results.
                this.Log("An error has occured while trying to create an empty folder", System.Reflection.MethodBase.GetCurrentMethod().Name, e);
            }
        }
    }
}
