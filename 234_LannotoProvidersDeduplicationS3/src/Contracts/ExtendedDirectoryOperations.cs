/*
 * Extension methods on IS3Client that treat a key prefix as a directory through S3DirectoryInfo.
 * They delete it, check that it exists, or list the file keys that match a pattern. Each call asks
 * the client for a fresh directory info, and nothing is kept between calls.
 */
using System.Collections.Generic;
using Lannoto.Contracts.Interfaces.Logging;
using Amazon.S3;
using Amazon.S3.IO;
using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;
using Amazon.S3.Transfer;

namespace Lannoto.Providers.Deduplication.S3.Contracts
{
    public static class ExtendedDirectoryOperations
    {
        public static void DeleteDirectory(this IS3Client client, string key, bool recursive, ILogProvider logger)
        {
            logger.TraceDebug("GetDirectoryInfo : " + key);
            var directory = client.GetS3DirectoryInfo(key);

            logger.TraceDebug("Delete : " + key);
            // The recursive flag is passed straight to S3DirectoryInfo.Delete.
            directory.Delete(recursive);
        }   

        public static bool ExistsDirectory(this IS3Client client, string key, ILogProvider logger)
        {
            logger.TraceDebug("GetDirectoryInfo : " + key);
            var directory = client.GetS3DirectoryInfo(key);

            return directory.Exists;
        }

        /// <summary>
        /// This is an iterator, so the directory lookup and GetFiles run only when the caller
        /// starts enumerating the result.
        /// </summary>
        public static IEnumerable<string> ListFilesInDirectory(this IS3Client client, string folderName, string pattern)
        {
            var directory = client.GetS3DirectoryInfo(folderName);
            var files = directory.GetFiles(pattern);
            foreach (var file in files)
            {
                // With a null or empty folder the bare file name is yielded; otherwise the folder
                // and name are joined with S3RealmPathProvider.Combine.
                if (string.IsNullOrEmpty(folderName))
                    yield return file.Name;
                else
                    yield return S3RealmPathProvider.Combine(folderName, file.Name, false);
            }
        }
    }
}
