namespace Lannoto.Providers.Deduplication.S3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.IO;

    using Amazon.S3;
    using Amazon.S3.Model;
    using Amazon.Runtime;
    
    using Lannoto.Contracts;
    using Lannoto.Contracts.Deduplication;
    using Lannoto.Base;
    using Lannoto.Base.Collections;
    using Lannoto.Base.IO;
    using Lannoto.Base.Streams;
    using Lannoto.Base.Utilities;
    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
    using Lannoto.Contracts.Deduplication.Services;
    using Lannoto.Store.Services.Contracts;
    using Lannoto.Providers.Deduplication.S3.Contracts;
    using Lannoto.Contracts.Interfaces.Logging;
    using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
    using Lannoto.Contracts.Deduplication.Stores.RecordBased;

    public class S3Api
    {
        // Maintain public access to NewFile in S3Api temporarily
        public static byte[] NewFile = new byte[0];

        // Injected functionality, temporarily acessible here until all deduperstores are migrated
        internal static Func<string, Stream, Lannoto.Contracts.Interfaces.Logging.ILogProvider, bool, byte[]> Decompress;
        internal static Func<Stream, string, Lannoto.Contracts.Interfaces.Logging.ILogProvider, byte[]> Compress;

        private readonly IS3Client client;
        private readonly TimeSpan timeout;
        private readonly IConsistentService consistentService;
        private readonly IConfigurationProvider configProvider;
        private readonly S3RealmQueryProvider realmQueryProvider;

        public readonly S3RealmPathProvider PathProvider;

        private bool containsDeletedBlocks;

        private readonly string tempFolder;
        private readonly ILogProvider logger;
        

        // Fixed metadata key, resolved on construction.
        const string metadataContentMD5Key = "contentmd5";
        private readonly string fixedMetadataContentMD5Key;


        static public void Setup(Func<string, Stream, ILogProvider, bool, byte[]> decompress, Func<Stream, string, ILogProvider, byte[]> compress)
        {
            Decompress = decompress ?? throw new ArgumentNullException("Decompress");
            Compress = compress ?? throw new ArgumentNullException("Compress");
        }

        public S3Api(
            IS3Client client,
            IConsistentService consistentService,
            ILogProvider logger,
            S3RealmPathProvider pathProvider,
            string tempFolder, 
            IConfigurationProvider configurationProvider)
        {
            this.configProvider = configurationProvider;
            this.client = client;
            this.consistentService = consistentService;
            // The per-attempt lock wait is one second shorter than the consistent service timeout.
            // GetLockData keeps retrying with this value until the caller's Deadline expires. For
            // example, a 30 s service timeout gives 29 s attempts.
            timeout = consistentService.GetTimeout().Subtract(TimeSpan.FromSeconds(1));
            this.logger = logger;
            this.PathProvider = pathProvider;
            this.tempFolder = tempFolder;
            this.containsDeletedBlocks = consistentService.HasDeletedBlocks();

            fixedMetadataContentMD5Key = client.FixMetadataKey(metadataContentMD5Key);
            realmQueryProvider = new S3RealmQueryProvider(client, pathProvider);
        }

        /// <summary>
        /// Fetches the data associated with the specifid record from the storage service and writes it to the provided destination stream
        /// </summary>
        /// <param name="record">Record whose data is requested</param>
        /// <param name="destination">Stream to write the data to</param>
        /// <returns>Plaintext checksum</returns>
        internal byte[] FetchFile(Record record, Stream destination)
        {
            // Determine s3 path to file
            var key = PathProvider.GetFilePath(record);
            var filename = S3FilenameProvider.GetFileName(record);
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Fetch " + key);

            var filePath = Paths.Combine(tempFolder, filename);
            try
            {
                // Create the file in advance in case content size is 0
                using (var fileStream = new CompatibleFileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.NoBuffering, logger))
                {
                    // Download the compressed file from S3 and write it to the a temporary directory
                    client.CopyObjectContent(key, fileStream, logger);
                }

                // Decompress the file back to the right place
                return Decompress(filePath, destination, logger, true);
            }
            finally
            {
                // Delete the temporary data
                FileOp.SafeDelete(filePath);
            }
        }

        /// <summary>
        /// If the lock is already locked by some other process, return its lock data. If not lock it and return its data as null.
        /// </summary>
        /// <param name="lockKey">Lock key for the locked record which we want to check its lockdata.</param>
        /// <param name="deadline">Timestamp for the timeout of the all the locking process.</param>
        /// <returns></returns>
        private byte[] ConditionalAcquireLock(string lockKey, Deadline deadline)
        {
            byte[] lockData;

            // Attempt to get a shared lock on the file so we can preflight the checksum
            lockData = GetLockData(LockMode.Read, lockKey, deadline);

            // A null result from the shared lock means the consistent service holds no checksum
            // for this key. The shared lock is released before the exclusive one is requested, so
            // the same caller never holds both on one key.
            if (lockData == null)
            {
                // if checksum is null, we will need to acquire exclusive lock to get it,
                // so free the shared lock first
                consistentService.ReleaseLock(lockKey);
                // Whatever this returns, the caller still holds a lock on lockKey and must release
                // it.
                lockData = GetLockData(LockMode.Write, lockKey, deadline);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Obtained Exclusive lock on " + lockKey);
            }

            return lockData;
        }

        /// <summary>
        /// Fetches the data associated with the specifid record from the storage service and writes it to the provided destination stream
        /// This method also subsequently locks the file and evaluates if the returned file matches the checksum found within a similarly named file within the Locks/ directory. 
        /// If the checksums differ and no rollback is possible, a DedupException is thrown with code "ChecksumMismatch"
        /// </summary>
        /// <param name="record">Record whose data is requested</param>
        /// <param name="destination">Stream to write the data to</param>
        /// <returns>Plaintext checksum</returns>
        public byte[] LockAndFetchFile(Record record, Stream destination, Deadline deadline)
        {
            var comparer = ByteArrayEqualityComparer.Instance;
            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);
            var lockData = ConditionalAcquireLock(lockKey, deadline);
            // Position and length are captured before any bytes are written; -1 marks a stream
            // that cannot be rewound, and in that case a checksum mismatch always throws instead
            // of rolling back.
            var start = destination.CanSeek ? destination.Position : -1;
            var end = destination.CanSeek && destination.CanWrite ? destination.Length : -1;

            try
            {
                if (lockData == null)
                {
                    // Lockdata is not found in the consistent server or is deemed invalid.
                    // Meaning the latest lockdata which we need to verify our file hasn't been updated in the consistent server.
                    // Thus we need to get it from the latest version from S3.

                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Attempting to get checksum from S3");

                    // Read the uploaded checksum
                    lockData = client.GetObjectContent(lockKey, logger);

                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Checksum obtained: " + BitConverter.ToString(lockData));

                    // Update the consistent server
                    consistentService.SetLockData(lockKey, lockData);

                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Updated Consistent Service");
                }

                // Fetch the file
                var plaintextChecksum = FetchFile(record, destination);

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Checksum during fetch: " + BitConverter.ToString(plaintextChecksum));

                // Check if we downloaded the right file
                if (!comparer.Equals(plaintextChecksum, lockData))
                {
                    // We got a non-matching file
                    var fullKey = PathProvider.GetFilePath(record);

                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Remote checksum " + BitConverter.ToString(plaintextChecksum)
                                                                             + " does not match lock checksum " + BitConverter.ToString(lockData));

                    // Having a lock here is risky since we are going to attempt a rollback
                    // which will require an exclusive lock of our own
                    // Free the current lock
                    consistentService.ReleaseLock(lockKey);

                    string pathToTemporaryDownloadedFile;
                    // The rollback is only tried when the destination can be rewound. It is asked
                    // to keep its decompressed temp file so that file can be copied into the
                    // destination.
                    if (start>= 0 && 
                        end >= 0 && 
                        RollbackFileIfChecksumMatches(record, deadline, out pathToTemporaryDownloadedFile, true))
                    {
                        // This case should rarely happen so Performance penalties are acceptable.
                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "Re-initializing stream");
                        // The destination is rewound to its position before the fetch and
                        // truncated to its old length. This drops the bytes written from the
                        // mismatching file before the rolled-back content is copied in.
                        destination.Position = start;
                        destination.SetLength(end);

                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "Copying the file to the destination stream");
                        using (var fileStream = new CompatibleFileStream(pathToTemporaryDownloadedFile, FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.NoBuffering, logger))
                        {
                            fileStream.LannotoCopyTo(destination);
                        }

                        // The rolled-back file was just checked against lockData, so lockData is
                        // the checksum of the content now in the destination.
                        plaintextChecksum = lockData;
                    }
                    else
                    {
                        throw new DedupException(DedupException.Codes.ChecksumMismatch, fullKey);
                    }
                }

                // If everything is OK, simply return the checksum
                return plaintextChecksum;
            }
            finally
            {
                // Always release the released lock
                consistentService.ReleaseLock(lockKey);
            }
        }

        /// <summary>
        /// Creates a rollback file by copying the original file, if it exists.
        /// </summary>
        /// <param name="key">Key of the original file</param>
        private void CreateRollbackFile(string key)
        {
            try
            {
                // The rollback copy sits under a key derived from the live key. Each put
                // overwrites it, so only one previous version is kept.
                var oldKey = S3RealmPathProvider.GetOldFileKey(key);

                // Take a copy
                client.CopyObject(key, oldKey);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Created rollback file for object " + key);
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                // Target doesn't exist, no need to make a rollback file
            }
        }

        /// <summary>
        /// Attempts to locate the rollback file for the provided record +filename and verifies if its checksum matches the checksum found in the associated lock file
        /// redownloading the locked record and testing against the integrity of the logged checksums. If a rollback is successful a reupload is attempted under the assumption 
        /// That the reupload will overwrite the rollback file and remote lock file.
        /// </summary>
        /// <param name="record">The data record to evaluate</param>
        /// <param name="lockChecksum">The data record to evaluate</param>
        /// <param name="downloadedFilePath">Return path for whenever it is required to keep downloaded file</param>
        /// <param name="keepDownloadedFile">Flag to determine whether to keep the downloaded original file.</param>
        /// <returns>The checksum of the resultant file</returns>
        private bool RollbackFileAlreadyLocked(Record record, byte[] lockChecksum, bool keepDownloadedFile, out string downloadedFilePath)
        {
            downloadedFilePath = null;

            var method = MethodInfo.GetCurrentMethod();
            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);
            var fileKey = PathProvider.GetFilePath(record);
            var oldKey = S3RealmPathProvider.GetOldFileKey(fileKey);

            // Both temp names come from the record. Both are opened with CreateNew, so a file left
            // over under either name makes the open throw.
            string compressedTempFilePath = Paths.Combine(tempFolder, "Compressed" + S3FilenameProvider.GetFileName(record));
            string decompressedTempFilePath = Paths.Combine(tempFolder, S3FilenameProvider.GetFileName(record));
            var result = false;

            logger.Trace(this, method, "Attempting to download file with key " + oldKey + " to " + compressedTempFilePath);
            try
            {
                byte[] plaintextChecksum;

                try
                {
                    // Create an empty file as pretext in case file content is empty
                    using (var stream = new CompatibleFileStream(compressedTempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.NoBuffering, logger)) // -V3063 PVS Studio false positive.
                    {
                        client.CopyObjectContent(oldKey, stream, logger);
                    }

                    using (var destinationStream = new CompatibleFileStream(decompressedTempFilePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, FileOp.FileAttrib.NoBuffering, logger))
                    {
                        plaintextChecksum = Decompress(
                            compressedTempFilePath,
                            destinationStream,
                            logger,
                            true);
                    }
                }
                finally
                {
                    // The decompressed copy is kept only when the caller asked for it. The
                    // compressed download is always removed.
                    if (FileOp.Exists(decompressedTempFilePath) && !keepDownloadedFile)
                    {
                        FileOp.SafeDelete(decompressedTempFilePath);
                    }

                    if (FileOp.Exists(compressedTempFilePath))
                    {
                        FileOp.SafeDelete(compressedTempFilePath);
                    }
                }

                // The rollback is applied only when the .old content decompresses to the checksum
                // recorded in the lock. Otherwise nothing on S3 is changed and false is returned.
                if (ByteArrayEqualityComparer.Instance.Equals(plaintextChecksum, lockChecksum))
                {
                    logger.Trace(this, method, "Plaintext checksum of .old               "+ BitConverter.ToString(plaintextChecksum));
                    logger.Trace(this, method, "matches plaintextchecksum in .lock file  " + BitConverter.ToString(lockChecksum));

                    // Use server-side copying, faster
                    client.CopyObject(oldKey, fileKey);
                    client.PutObject(lockKey, lockChecksum, logger);
                    result = true;
                }
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                logger.Trace(this, method, ".Old file does not exist, cannot perform rollback");
            }

            // The path is returned whenever keepDownloadedFile is set, even if the rollback failed
            // or the file was never written. Callers only use it when the method returns true.
            if (keepDownloadedFile)
            {
                downloadedFilePath = decompressedTempFilePath;
            }

            return result;
        }

        /// <summary>
        /// Attempts to locate the rollback file for the provided record + filename and verifies if its checksum matches the checksum found in the associated lock file
        /// redownloading the locked record and testing against the integrity of the logged checksums. If a rollback is successful a reupload is attempted under the assumption 
        /// that the reupload will overwrite the rollback file and remote lock file.
        /// </summary>
        /// <param name="record">The data record to evaluate.</param>
        /// <param name="lockDeadline">Timestamp for the timeout of the all the locking process.</param>
        /// <param name="downloadedFilePath">Return path for whenever it is required to keep downloaded file</param>
        /// <param name="keepDownloadedFile">Flag to determine whether to keep the downloaded original file.</param>
        /// <returns></returns>
        public bool RollbackFileIfChecksumMatches(Record record, Deadline lockDeadline, out string downloadedFilePath, bool keepDownloadedFile = false)
        {
            var method = MethodInfo.GetCurrentMethod();
            var fileKey = PathProvider.GetFilePath(record);
            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);

            // Attempt to get exclusive lock on record
            var lockData = GetLockData(LockMode.Write, lockKey, lockDeadline);

            try
            {
                if (lockData == null)
                {
                    logger.Trace(this, method, "Consistent Server did not contain the lock data");
                    // Unlike LockAndPutFile, this uses GetObjectContent rather than the Safe
                    // variant, so a missing lock object surfaces as an exception.
                    lockData = client.GetObjectContent(lockKey, logger);

                    // Update consistent service, most recent remote is always correct
                    consistentService.SetLockData(lockKey, lockData);

                    logger.Trace(this, method, "Updated consistent server with lock data : " + BitConverter.ToString(lockData));
                }

                return RollbackFileAlreadyLocked(record, lockData, keepDownloadedFile, out downloadedFilePath);
            }
            finally
            {
                consistentService.ReleaseLock(lockKey);
            }
        }

        /// <summary>
        /// Deletes stored files for a virtual machine.
        /// </summary>
        /// <param name="vmIdentifier">Virtual machine request. The cluster id and virtual machine id are used to identify the VM stored.</param>
        public void ResetVirtualMachine(VirtualMachineIdentifier vmIdentifier)
        {
            var method = MethodInfo.GetCurrentMethod();
            logger.Trace(this, method, "Resetting Virtual Machine " + vmIdentifier.Summary);
            var vmFolderPath = PathProvider.GetVmFolderPath(vmIdentifier);
            var lockFolderPath = PathProvider.FileLockerPathProvider.GetFullLocksVmFolder(vmIdentifier);
            var lockFolderPrefix = lockFolderPath + "/";
            // Locks are cleared in the consistent service before the S3 lock folder and the VM
            // folder are deleted. The trailing slash keeps a VM whose folder name is a prefix of
            // this one's from matching.
            var deleteCount = consistentService.DeleteLocksByPrefix(lockFolderPrefix);
            logger.Trace(this, method, string.Format("Deleted {0} locks with prefix {1}", deleteCount, lockFolderPrefix));
            client.DeleteDirectory(lockFolderPath, true, logger);
            client.DeleteDirectory(vmFolderPath, true, logger);
            logger.Trace(this, method, "Virtual Machine " + vmIdentifier.Summary + " reset.");
        }

        /// <summary>
        /// Uploads the data from the source stream according to the associateds states of the provided record.
        /// </summary>
        /// <param name="record">Data record to push</param>
        /// <param name="source">Data to upload</param>
        internal byte[] PutFile(Record record, Stream source)
        {
            //Create rollback copy of file in case file is overwritten
            var key = PathProvider.GetFilePath(record);
            // The rollback copy has to exist before the new object overwrites the key. That copy
            // is what RollbackFileIfChecksumMatches later restores from.
            CreateRollbackFile(key);

            // Determine temporary file name where the compressed file will be written before being uploaded
            var filename = S3FilenameProvider.GetFileName(record);

            var tempPath = Paths.Combine(tempFolder, filename);
            // A leftover temp file with the same name is deleted rather than treated as an error,
            // because the flag is true.
            var checksum = SafeCompress(source, tempPath, true);


            // push to S3
            client.PutObjectFromFile(key, tempPath);
            // Delete the temporary file
            FileOp.SafeDelete(tempPath);

            return checksum;
        }

        /// <summary>
        /// Uploads the data from the source stream according to the associateds states of the provided record.
        /// </summary>
        /// <param name="record">Data record to push</param>
        /// <param name="source">Data to upload</param>
        internal void PutFileNoCompression(Record record, Stream source)
        {
            //Create rollback copy of file in case file is overwritten
            var key = PathProvider.GetFilePath(record);
            CreateRollbackFile(key);

            // push to S3
            client.PutObject(key, source, true);
        }


        /// <summary>
        /// Single functionality method of locking a record and uploading a compressed version of the source stream.
        /// </summary>
        /// <param name="record">Data record to process</param>
        /// <param name="source">Data to upload</param>
        /// <param name="deadline">Timestamp for the timeout of the all the locking process.</param>
        /// <param name="prevChecksum">
        /// Compressed checksum as last seen by this instance. If matches the checksum found remotely, it will be replaced by the source stream.
        /// If the provided value is null, the checksum is not checked before updating
        /// If the provided value is an empty byte array, the record is expected not to exist before hand.
        /// </param>
        /// <returns>The checksum of the uploaded record</returns>
        public byte[] LockAndPutFile(Record record, Stream source, Deadline deadline, byte[] prevChecksum)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Transferring file : " + record.Summary);
            // Determine S3 path to file
            var key = PathProvider.GetFilePath(record);
            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);
            var storedChecksum = GetLockData(LockMode.Write, lockKey, deadline);

            try
            {
                // prevChecksum selects the conflict check. Null skips the check. An empty array
                // requires that no checksum exists. Any other value must equal the stored checksum
                // exactly.
                if (prevChecksum != null)
                {
                    // Null indicates that the check in question should not happen
                    // Read data from S3 directly if lock data is null
                    if (storedChecksum == null)
                    {
                        // The Safe variant is used because a missing lock object legitimately
                        // means the record does not exist yet, and that case should give null
                        // rather than throw.
                        storedChecksum = client.GetObjectContentSafe(lockKey, logger);

                        if (storedChecksum != null)
                        {
                            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Lock checksum obtained from S3 " + BitConverter.ToString(storedChecksum));
                        }
                    }

                    if (prevChecksum.Length == 0)
                    {
                        if (storedChecksum != null)
                        {
                            // An empty prevChecksum asks for creation only, so an existing
                            // checksum is a conflict.
                            throw new DedupException(DedupException.Codes.KeyIntegrityConflict, lockKey);
                        }
                    }
                    else if (!ByteArrayEqualityComparer.Instance.Equals(prevChecksum, storedChecksum))
                    {
                        var storedChecksumFormatted = storedChecksum == null ? "<null>" : BitConverter.ToString(storedChecksum);

                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "Previous checksum " + BitConverter.ToString(prevChecksum)
                                                                                 + " does not match lock checksum " + storedChecksumFormatted);

                        // Checksums don't match, don't push
                        throw new DedupException(DedupException.Codes.KeyIntegrityConflict, lockKey);
                    }
                }



                // Push the new data
                var checksum = PutFile(record, source);
                // The file is uploaded before the lock object and the consistent service are
                // updated. If the upload fails, the old checksum still describes the old file, or
                // its rollback copy.
                client.PutObject(lockKey, checksum, logger);

                // Update consistency tracker
                consistentService.SetLockData(lockKey, checksum);

                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Lock " + lockKey + " updated with " + BitConverter.ToString(checksum));


                return checksum;
            }
            finally
            {
                // Release the lock from all cases
                consistentService.ReleaseLock(lockKey);
            }
        }

        /// <summary>
        /// Stops all multipart uploads for the given virtual machine
        /// The method assumes that any retained parts must belong to the selected vm and may therefore be removed 
        /// </summary>
        /// <param name="vmIdentifier">The name of the virtual machine</param>
        public void DeleteMultipartUploads(VirtualMachineIdentifier vmIdentifier)
        {
            var vmFolder = PathProvider.GetVmFolderPath(vmIdentifier);
            client.DeleteMultipartUploads(vmFolder);
        }

        /// <summary>
        /// Attempts to determine if the given record is currently being tracked by the store
        /// </summary>
        /// <param name="record">Record to verify is tracked by dedublication logic</param>
        /// <param name="deadline">Timestamp for the timeout of the all the locking process.</param>
        /// <returns>True if tracked, else false</returns>
        public bool IsTracked(Record record, Deadline deadline)
        {
            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);

            // Acquire shared lock to get access to stored hash
            var lockData = GetLockData(LockMode.Read, lockKey, deadline);

            try
            {
                if (lockData == null)
                {
                    try
                    {
                        // Without cached lock data, a record counts as tracked only if its lock
                        // object exists on S3.
                        return client.GetObjectMetadata(lockKey) != null;
                    }
                    catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
                    {
                        // S3 API throws if file is missing
                        return false;
                    }
                }

                // Otherwise we have data and can return it
                return true;
            }
            finally
            {
                // Dispose of the lock to make sure we get a proper read of the data
                // Consistent service will throw upon dispose if the file key
                // has been deleted (as an error condition)
                consistentService.ReleaseLock(lockKey);
            }
           
        }

        /// <summary>
        /// Determines if the given record can be found in the data store
        /// </summary>
        /// <param name="record">Record whose existence should be determined</param>
        /// <returns>True if the record is in the data store, else false</returns>
        public bool FileExists(Record record)
        {
            return this.realmQueryProvider.FileExists(record);
        }

        private byte[] SafeCompress(Stream sourceStream, string destinationPath, bool safelyDeleteDestinationPath)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Compressing to: " + destinationPath);
            if (FileOp.Exists(destinationPath))
            {
                if (safelyDeleteDestinationPath)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Deleting: " + destinationPath);
                    // Best effort delete as its not fatal if we leave the file here
                    FileOp.SafeDelete(destinationPath, true);
                }
                else
                {
                    throw new InvalidOperationException(destinationPath + " exists");
                }
            }

            return Compress(sourceStream, destinationPath, logger);
        }

        private byte[] GetLockData(LockMode mode, string key, Deadline deadline)
        {
            do
            {
                // Each attempt waits up to the per-attempt timeout. The deadline is checked only
                // after a failed attempt, so at least one attempt is always made.
                LockResult lockResult = consistentService.AcquireLock(mode, key, timeout);

                if (lockResult.Success)
                {
                    // Lock successful, return data
                    return lockResult.LockData;
                }
            } while (!deadline.Expired);

            throw new TimeoutException("Acquire Lock " + key + " timed out!");
        }

        public void LockAndPutCompressedFile(Record record, Stream source, Deadline deadline, byte[] prevChecksum, byte[] plaintextchecksum)
        {
            // This checksum is written as the lock value unchanged, because the content is already
            // compressed and is never decompressed here to compute it.
            if (plaintextchecksum == null) { throw new ArgumentNullException("plaintextchecksum"); }
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Uploading already compressed file " + record.Summary + " with plaintextchecksum " + BitConverter.ToString(plaintextchecksum));

            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);
            var storedChecksum = GetLockData(LockMode.Write, lockKey, deadline);

            try
            {
                if (prevChecksum != null)
                {
                    // Null indicates that the check in question should not happen
                    // Read data from S3 directly if lock data is null
                    if (storedChecksum == null)
                    {
                        storedChecksum = client.GetObjectContentSafe(lockKey, logger);
                    }

                    if (prevChecksum.Length == 0)
                    {
                        if (storedChecksum != null)
                        {
                            throw new DedupException(DedupException.Codes.KeyIntegrityConflict, lockKey);
                        }
                    }
                    else if (!ByteArrayEqualityComparer.Instance.Equals(prevChecksum, storedChecksum))
                    {
                        var storedChecksumFormatted = storedChecksum == null ? "<null>" : BitConverter.ToString(storedChecksum);

                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "Previous checksum " + BitConverter.ToString(prevChecksum)
                                                                                 + " does not match lock checksum " + storedChecksumFormatted);
                        // Checksums don't match, don't push
                        throw new DedupException(DedupException.Codes.KeyIntegrityConflict, lockKey);
                    }
                }

                // Push the new data
                PutFileNoCompression(record, source);
                // The lock holds the plaintext checksum, just as PutFile's compressed upload does.
                // This keeps fetches through LockAndFetchFile able to verify against it.
                client.PutObject(lockKey, plaintextchecksum, logger);

                // Update consistency tracker
                consistentService.SetLockData(lockKey, plaintextchecksum);
            }
            finally
            {
                // Release the lock from all cases
                consistentService.ReleaseLock(lockKey);
            }

        }

        public byte[] LockAndFetchCompressedFile(Record record, Stream source, Deadline deadline)
        {
            var comparer = ByteArrayEqualityComparer.Instance;
            var lockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(record);
            var storedChecksum = ConditionalAcquireLock(lockKey, deadline);

            try
            {
                if (storedChecksum == null)
                {
                    // Read storedChecksum if it hasn't been retrieved already
                    storedChecksum = client.GetObjectContent(lockKey, logger);
                    consistentService.SetLockData(lockKey, storedChecksum);

                }

                // Fetch the file
                var fileKey = PathProvider.GetFilePath(record);
                // The raw compressed object is copied without any checksum verification. The
                // returned value is the stored lock checksum, not one computed from the bytes.
                client.CopyObjectContent(fileKey, source, logger);
                return storedChecksum;
            }
            finally
            {
                // Release the lock from all cases
                consistentService.ReleaseLock(lockKey);
            }
        }

        public void UploadVirtualMachineDetails(VirtualMachineIdentifier vmIdPayload, string vmname)
        {
            string vmNameFileName = "_VirtualMachineDetails.altj";
            S3VirtualMachineIdentifier s3VMDetails = new S3VirtualMachineIdentifier(vmIdPayload.CustomerId, vmIdPayload.ClusterId, vmIdPayload.VmId, vmname);
            string targetName = S3RealmPathProvider.Combine(PathProvider.GetVmFolderPath(vmIdPayload), vmNameFileName, false);
            string json = SafeJsonSerializer.SerializeToString(s3VMDetails);
            client.PutObject(targetName, json);
        }

        #region Data deletion functionality

        private void DeleteKeys(IEnumerable<string> keys)
        {
            try
            {
                client.DeleteObjects(keys);
            }
            catch (DeleteObjectsException ex)
            {
                DeleteObjectsResponse errorResponse = ex.Response;
                foreach (var keyValue in errorResponse.DeletedObjects)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(),
                                "Deleted item " +  keyValue.Key);
                }
                foreach (var keyValue in errorResponse.DeleteErrors)
                {
                    logger.Trace(this, MethodInfo.GetCurrentMethod(),
                                "Failed to delete: " + keyValue.Key);
                    logger.Trace(this, MethodInfo.GetCurrentMethod(),
                               "Error Code : " + keyValue.Code + ", message: " + keyValue.Message);
                }

                // Throw exception so we know that delete failed.
                throw;

            }
        }

        public void DeleteMappingsAndConfigs(VirtualMachineIdentifier vm, System.DateTime version)
        {
            var allLocks = new List<string>();
            var allFiles = new List<string>();

            var mappingPayload = new EntityTimestampPayload(vm, version);
            var mappingRecord = new Record(Categories.MappingDb, mappingPayload);

            // Delete mappings first, as without lock files, VM can't be considered to exist.
            var mappingLockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(mappingRecord);
            allLocks.Add(mappingLockKey);
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                "Added to lock delete list : " + mappingLockKey);

            var mappingKey = PathProvider.GetFilePath(mappingRecord);
            allFiles.Add(mappingKey);
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                "Added to delete list : " + mappingKey);

            // Now configs of said version and disk versions contained in it.
            // Record Payloads contain VirtualMachineIdentifiers.

            foreach (var configRecord in GetVmConfigFiles(vm, version))
            {
                var configLockKey = PathProvider.FileLockerPathProvider.GetLockFilePath(configRecord);
                allLocks.Add(configLockKey);
                logger.Trace(this, MethodInfo.GetCurrentMethod(),
                "Added to lock delete list : " + configLockKey);

                var configKey = PathProvider.GetFilePath(configRecord);
                allFiles.Add(configKey);
                logger.Trace(this, MethodInfo.GetCurrentMethod(),
                "Added to delete list : " + configKey);
            }

            // If the consistent service reports deleting more locks than were requested, this
            // throws before any S3 object is removed.
            var originalCount = allLocks.Count;
            var checkCount = consistentService.DeleteLocks(allLocks.ToArray());
            if (originalCount < checkCount)
            {
                logger.Trace(this, MethodInfo.GetCurrentMethod(),
                    $"The number of locks to delete : {originalCount} is smaller than that deleted by the consistent server : {checkCount}");
                throw new InvalidOperationException($"The number of locks to delete {originalCount} is smaller than that deleted by the consistent server : {checkCount}");
            }

            // Lock objects are deleted before the data files. If the second delete fails, the
            // mapping no longer has a lock and is not treated as existing.
            DeleteKeys(allLocks);
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                    "Deleted the lock files");
            DeleteKeys(allFiles);
            logger.Trace(this, MethodInfo.GetCurrentMethod(),
                    "Deleted the files");
        }

        #endregion


        /// <summary>
        /// Attempt to check connectivity with the store
        /// </summary>
        /// <returns>Returns if connection is successful, throws if not</returns>
        public void TestConnection()
        {
            this.client.TestConnection();
        }


        /// <summary>
        /// Uploads a block to S3
        /// </summary>
        /// <param name="plaintextChecksum">Checksum of the plaintext, used to determine store location</param>
        /// <param name="headerAndPayload">Data to upload</param>
        /// <returns>True if a content was uploaded, false if the block already exists with a matching content MD5 in its S3 metadata</returns>
        public bool UploadBlock(byte[] plaintextChecksum, byte[] headerAndPayload)
        {
            var metadata = BlockExists(plaintextChecksum);

            if (metadata != null)
            {
                var contentMD5LocalFormatted = S3Client.GetMd5HashFromByteArray(headerAndPayload);
                // The lookup uses the key as normalised by the client at construction. The raw
                // "contentmd5" name may not match the returned metadata.
                var contentMD5FromRemote = metadata[fixedMetadataContentMD5Key];

                // An existing block with different content under the same plaintext checksum is
                // treated as an error rather than being overwritten.
                if (contentMD5FromRemote != contentMD5LocalFormatted)
                {
                    // MD5 hashes don't match.
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Content MD5 in S3 " + contentMD5FromRemote + " did not match calculated MD5 " + contentMD5LocalFormatted +
                        "for block with plaintextchecksum " + BitConverter.ToString(plaintextChecksum));
                    throw new S3Exception(S3Exception.Codes.MD5ContentMDMismatch);
                }

                // Didn't upload new content
                return false;
            }
            else
            {
                var metadata2 = new Dictionary<string, string>() { { fixedMetadataContentMD5Key, S3Client.GetMd5HashFromByteArray(headerAndPayload) } };
                var key = PathProvider.GetBlockKey(plaintextChecksum);
                client.PutObject(key, headerAndPayload, logger, metadata2);

                return true;
            }
        }

        /// <summary>
        /// Downloads a block from S3
        /// </summary>
        /// <param name="plaintextChecksum">Checksum of the plaintext, used to determine store location</param>
        /// <param name="destination">Stream to write downloaded data to</param>
        public void DownloadBlock(byte[] plaintextChecksum, Stream destination)
        {
            var key = PathProvider.GetBlockKey(plaintextChecksum);
            client.CopyObjectContent(key, destination, logger);
        }

        private void DeleteBlocksWithKeys(IEnumerable<byte[]> batch)
        {
            // Blocks are recorded as deleted in the consistent service before the S3 objects are
            // removed. BlockExists then stops reporting them even if the S3 delete fails partway.
            consistentService.AddDeletedBlocks(batch.ToArray());
            var keys = batch.Select(block => PathProvider.GetBlockKey(block));
            client.DeleteObjects(keys);
        }

        /// <summary>
        /// Deletes a block from S3
        /// </summary>
        /// <param name="blocks">Checksums of the plaintexts, used to determine store locations for the blocks to be deleted</param>
        public void DeleteBlocks(IEnumerable<byte[]> blocks)
        {
            // Batches have exactly ConsistentServiceBatchSize entries, and the remainder goes in a
            // final batch. For example, 2500 blocks with a size of 1000 give batches of 1000, 1000
            // and 500. An empty input sends no batch.
            consistentService.EnterDeletingBlocksMode();

            IList<byte[]> batch = new List<byte[]>();

            var i = 0;
            foreach (var block in blocks)
            {
                batch.Add(block);
                i++;

                if (i == configProvider.ConsistentServiceBatchSize)
                {
                    DeleteBlocksWithKeys(batch);
                    batch.Clear();

                    i = 0;
                }
            }

            if (i>0)
            {
                DeleteBlocksWithKeys(batch);
            }

            // The deleting mode is left only after every batch succeeds. An exception leaves the
            // service in deleting mode.
            consistentService.LeaveDeletingBlocksMode();
            // Once set, every later BlockExists call asks the consistent service about deletions
            // before querying S3.
            this.containsDeletedBlocks = true;
        }

        /// <summary>
        /// Check if a block exists
        /// </summary>
        /// <param name="plaintextChecksum">Checksum of the plaintext, used to determine store location</param>        
        /// <returns>The metadata for the block (if it exists), otherwise null</returns>
        public MetadataCollection BlockExists(byte[] plaintextChecksum)
        {
            try
            {
                // A block recorded as deleted is reported missing without querying S3, so
                // UploadBlock uploads it again.
                if (!containsDeletedBlocks || !consistentService.WasBlockDeleted(plaintextChecksum))
                {
                    var key = PathProvider.GetBlockKey(plaintextChecksum);
                    var metadata = client.GetObjectMetadata(key);
                    // Null metadata from the client is reported as a missing block.
                    return metadata?.Metadata;
                }
            }
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
            {
                return null;
            }
            return null;
        }

        #region Misc query functionality


        public IEnumerable<VirtualMachineIdentifier> GetVirtualMachinesInRealm()
        {
            return realmQueryProvider.GetVirtualMachinesInRealm();
        }


        public IEnumerable<Record> GetVmConfigFiles(VirtualMachineIdentifier vm)
        {
            return realmQueryProvider.GetVmConfigFiles(vm);
        }

        public IEnumerable<Record> GetVmConfigFiles(VirtualMachineIdentifier vm, DateTime timestamp)
        {
            return realmQueryProvider.GetVmConfigFiles(vm, timestamp);
        }

        public IEnumerable<Record> GetVmMappingFiles(VirtualMachineIdentifier vm)
        {
            return realmQueryProvider.GetVmMappingFiles(vm);
        }

        public IEnumerable<Record> GetVmFiles(VirtualMachineIdentifier vm, string append = "")
        {
            return realmQueryProvider.GetVmFiles(vm, append);
        }      

        #endregion
    }
}
