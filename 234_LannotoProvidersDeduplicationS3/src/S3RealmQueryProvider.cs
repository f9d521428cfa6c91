/*
 * Answers questions about what a realm holds by listing its bucket through IS3Client. VM discovery
 * and the file listings walk the lock folders from the path provider's FileLockerPathProvider.
 * Each listed name is turned back into a record with S3FilenameProvider.GetRecord, while
 * FileExists checks the data key from GetFilePath. The listings are lazy iterators, so no request
 * is made until the result is enumerated.
 */
namespace Lannoto.Providers.Deduplication.S3
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net;

    using Lannoto.Contracts.Data.DataTransfer.Dedup.Stores.RecordBased;
    using Lannoto.Contracts.Deduplication;
    using Lannoto.Contracts.Deduplication.Stores.RecordBased;
    using Lannoto.Providers.Deduplication.S3.Contracts;

    using Amazon.Runtime;
    using Amazon.S3;

    public class S3RealmQueryProvider
    {
        private readonly IS3Client client;

        private readonly S3RealmPathProvider pathProvider;

        public S3RealmQueryProvider(IS3Client s3Client, S3RealmPathProvider pathProvider)
        {
            this.client = s3Client;
            this.pathProvider = pathProvider;
        }

        /// <summary>
        /// get virtual machines that have a folder in the realm's locks folder
        /// </summary>
        /// <returns>enumeration of virtual machines</returns>
        public IEnumerable<VirtualMachineIdentifier> GetVirtualMachinesInRealm()
        {
            char folderDelimiter = '/';
            char specialDelimiter = '!';

            string locksFolder = this.pathProvider.FileLockerPathProvider.LocksVmsFolder + folderDelimiter;

            // With / as the delimiter, each child folder comes back once as a common prefix, for
            // example the locks folder followed by Default!c1!vm7/.
            var vmFolders = this.client.ListCommonPrefixes(locksFolder, folderDelimiter);

            foreach (var vmFolder in vmFolders)
            {
                // Trims the trailing /, keeps the last segment and splits it on !, which reverses
                // GetVmFolder; Default maps back to a null customer. A folder name with fewer than
                // two ! throws IndexOutOfRangeException during enumeration.
                string[] vmIdArray = vmFolder.TrimEnd(folderDelimiter).Split(folderDelimiter).Last().Split(specialDelimiter);
                yield return new VirtualMachineIdentifier(vmIdArray[0].Equals("Default") ? null : vmIdArray[0], vmIdArray[1], vmIdArray[2]);
            }
        }

        /// <summary>
        /// request all Cfg files
        /// </summary>
        public IEnumerable<Record> GetVmConfigFiles(VirtualMachineIdentifier vm)
        {
            string lookup = this.pathProvider.FileLockerPathProvider.GetFullLocksVmCfgFolder(vm);
            return this.ListVmObjects(lookup, vm);
        }

        /// <summary>
        /// request the Cfg files with the given timestamp
        /// </summary>
        public IEnumerable<Record> GetVmConfigFiles(VirtualMachineIdentifier vm, DateTime timestamp)
        {
            string path = this.pathProvider.FileLockerPathProvider.GetFullLocksVmCfgFolder(vm);
            var cfgFilter = S3FilenameProvider.GetCfgFileFilter(timestamp);
            // The prefix path/Cfg plus the timestamp narrows the listing to configs from that
            // exact second.
            var cfgFiles = S3RealmPathProvider.Combine(path, cfgFilter);

            return this.ListVmObjects(cfgFiles, vm);
        }

        public IEnumerable<Record> GetVmMappingFiles(VirtualMachineIdentifier vm)
        {
            // The filter is Map, so every name beginning with Map is listed and parsed.
            var category = S3FilenameProvider.GetFileFilter(Categories.MappingDb);
            return this.GetVmFiles(vm, category);
        }

        public IEnumerable<Record> GetVmFiles(VirtualMachineIdentifier vm, string append = "")
        {
            string path = this.pathProvider.FileLockerPathProvider.GetFullLocksVmFolder(vm);
            // With the default empty append, the lookup is path/, which covers the whole folder.
            var lookup = S3RealmPathProvider.Combine(path, append);

            return this.ListVmObjects(lookup, vm);
        }

        private IEnumerable<Record> ListVmObjects(string lookup, VirtualMachineIdentifier vm)
        {
            var objects = this.client.ListObjects(lookup);

            foreach (var obj in objects)
            {
                // Only the part after the last / is parsed. GetRecord throws NotSupportedException
                // for a name it does not recognise, and that ends the enumeration.
                var fullFilename = obj.Key.Split(S3RealmPathProvider.FolderDelimiter).Last();

                yield return S3FilenameProvider.GetRecord(fullFilename, vm);
            }
        }

        public bool FileExists(Record record)
        {
            // This is the data key from GetFilePath, not a lock key.
            var id = this.pathProvider.GetFilePath(record);

            try
            {
                return this.client.GetObjectMetadata(id) != null;
            }
            catch (AmazonS3Exception e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public bool DoesBackupdataExist(VirtualMachineIdentifier vm)
        {
            // Looks for base/VMs/ followed by the VM folder and BackupData.dat.altc.
            return this.FileExists(new Record(Categories.BackupData, new EntityPayload(vm)));
        }
    }
}
