/*
 * Wraps one AmazonS3Client bound to a single bucket and exposes object, listing, bucket and
 * multipart operations for the deduplication provider. Every remote call goes through RestOper,
 * which times it with a shared ActivityMonitor and writes a detailed trace for AmazonS3Exception
 * before rethrowing it. Uploads either send one PUT with a Content-MD5 digest or, unless disabled
 * in configuration, use TransferUtility with throttled progress logging. Listing methods are lazy
 * iterators that page through results only as the caller enumerates them. TestConnection runs a
 * fixed probe sequence and turns common HTTP failures into S3Exception codes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.Config;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.S3.Contracts;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Model.Internal.MarshallTransformations;
using Amazon.S3.Transfer;
using Amazon.S3.Util;
using HttpStatusCode = System.Net.HttpStatusCode;
using IConfigurationProvider = Lannoto.Contracts.Interfaces.DataTransfer.Dedup.IConfigurationProvider;
using Record = Lannoto.Contracts.Deduplication.Stores.RecordBased.Record;
using Amazon.S3.IO;
using FileMode = System.IO.FileMode;
using FileAccess = System.IO.FileAccess;
using FileShare = System.IO.FileShare;

namespace Lannoto.Providers.Deduplication.S3
{
    /// <summary>
    /// Wrapper class for S3 service client.
    /// </summary>
    public class S3Client : IS3Client, IDisposable
    {
        #region Constants

        //Filter used for operations that might return NotFound(404) as valid response (eg GetObject, HeadObject) so no log spam during troubleshooting
        private static Tuple<HttpStatusCode, bool>[] NotFoundFilter = { new Tuple<HttpStatusCode, bool>(HttpStatusCode.NotFound, false) };

        /// <summary>
        /// Key prefix for the throwaway object TestConnection writes, reads and deletes; a UTC date
        /// and a new GUID are appended so repeated probes never reuse a key.
        /// </summary>
        private const string TestConnectionObjectPrefix = "LannotoConnectionTesting";

        #endregion

        #region Properties
        /// <summary>
        /// Single SDK client that issues every request; it is also handed to the TransferUtility
        /// and to each S3DirectoryInfo, so disposing it affects both.
        /// </summary>
        internal readonly AmazonS3Client restClient;

        private readonly TransferUtility transferUtility;

        /// <summary>
        /// When true, file uploads skip TransferUtility and go through the single-request stream
        /// path with an MD5 digest.
        /// </summary>
        private readonly bool s3DisableTransferUtility;

        /// <summary>
        /// Target bucket for all object-level calls; PutBucket and DeleteBucket act on the name
        /// passed to them instead.
        /// </summary>
        private readonly string bucketName = null;

        /// <summary>
        /// Slow and stuck thresholds are handed to the activity monitor for each individual call
        /// made through RestOper.
        /// </summary>
        private readonly TimeSpan slowOperationTimeout;

        private readonly TimeSpan stuckOperationTimeout;

        /// <summary>
        /// Poll interval given to the ActivityMonitor when it is created.
        /// </summary>
        private readonly TimeSpan pollingOperationInterval;

        private readonly ActivityMonitor activityMon;

        public readonly ILogProvider logger;

        /// <summary>
        /// Minimum spacing between upload progress trace lines, paired with nextTraceTime.
        /// </summary>
        private readonly TimeSpan traceEvery = TimeSpan.FromSeconds(5.0);

        /// <summary>
        /// Shared by every upload on this instance; starting at MinValue means the first progress
        /// event that arrives is always logged.
        /// </summary>
        private DateTime nextTraceTime = DateTime.MinValue;
        #endregion

        #region Constructor

        /// <summary>
        /// S3Client constructor
        /// </summary>
        /// <param name="backupLocation">Should be of the S3 backupLocation type</param>
        public S3Client(S3BackupLocation backupLocation, IConfigurationProvider configProvider, ILogProvider logger)
        {
            // The logger is checked next and used immediately, while configProvider and
            // backupLocation.Credential are dereferenced without a check.
            if (backupLocation == null)
            {
                throw new ArgumentNullException("BackupLocation is required.");
            }

            this.logger = logger ?? throw new ArgumentNullException("Logger is required.");
            this.bucketName = backupLocation.BucketName;

            this.slowOperationTimeout = configProvider.S3SlowOperationTime;
            this.stuckOperationTimeout = configProvider.S3StuckOperationTimeout;
            this.pollingOperationInterval = configProvider.S3PollingOperationInterval;

            this.activityMon = new ActivityMonitor(this.pollingOperationInterval, this.logger);

            string serviceUrl = S3ServiceUrlBuilder.Build(backupLocation);

            this.logger.Trace("S3Client", $"Service Url: {serviceUrl}");

            // ProgressUpdateInterval is 512 * 1024 = 524288 bytes, so the SDK raises progress
            // events about every half mebibyte; the retry, timeout and read/write settings come
            // straight from configuration.
            var amazonConfig = new AmazonS3Config
            {
                ServiceURL = serviceUrl,
                // For local private cloud we use the path instead of the host part of the uri
                ForcePathStyle = backupLocation.S3Type == S3BackupLocation.S3BackupLocationType._MinIO,
                ProgressUpdateInterval = 512 * 1024,
                ReadWriteTimeout = configProvider.S3ReadWriteTimeout,
                Timeout = configProvider.S3ConnectionTimeout,
                MaxErrorRetry = configProvider.S3MaxRetries,
            };

            // The system default proxy is copied into the SDK config only when it is a concrete
            // WebProxy; any other proxy type is ignored.
            if (WebRequest.DefaultWebProxy is WebProxy webProxy)
            {
                amazonConfig.SetWebProxy( webProxy );
            }

            var credential = backupLocation.Credential;
            this.restClient = new AmazonS3Client(credential.AccessKey, credential.SecretAccessKey, amazonConfig);
            this.transferUtility = new TransferUtility(this.restClient);
            this.s3DisableTransferUtility = configProvider.S3DisableTransferUtility;
        }

        #endregion

        #region Sync

        /// <summary>
        /// Runs a void SDK call inside a monitored scope labelled with the delegate's method name;
        /// the scope is disposed whether the call returns or throws. Only AmazonS3Exception is
        /// logged here, other exceptions pass through unlogged, and every exception is rethrown
        /// unchanged.
        /// </summary>
        private void RestOper(Action action, Tuple<HttpStatusCode, bool>[] filters = null)
        {
            try
            {
                using (this.activityMon.MonitorAction(action.Method.Name, this.slowOperationTimeout, this.stuckOperationTimeout))
                {
                    action.Invoke();
                }
            }
            catch (AmazonS3Exception ex)
            {
                LogException(ex, filters);

                // Rethrowing keeps the original stack and status code, which TestConnection relies
                // on to translate failures.
                throw;
            }
        }

        /// <summary>
        /// Same as the void overload but returns the SDK response; used by all request methods that
        /// return a result.
        /// </summary>
        private T RestOper<T>(Func<T> action, Tuple<HttpStatusCode, bool>[] filters = null)
        {
            try
            {
                using (this.activityMon.MonitorAction(action.Method.Name, this.slowOperationTimeout, this.stuckOperationTimeout))
                {
                    return action.Invoke();
                }
            }
            catch (AmazonS3Exception ex)
            {
                LogException(ex, filters);

                throw;
            }
        }

        /// <summary>
        /// A filter entry matching the exception status decides the logging: with Item2 false
        /// nothing is logged, with Item2 true a short status line is traced and then the full
        /// report follows. With no filters or no match, only the full report is written. For
        /// example, a 404 under NotFoundFilter logs nothing, while a 403 under the same filter
        /// still logs the full report.
        /// </summary>
        private void LogException(AmazonS3Exception ex, Tuple<HttpStatusCode, bool>[] filters)
        {
            if (filters != null)
            {
                var filter = filters.FirstOrDefault(tuple => tuple.Item1 == ex.StatusCode);
                if (filter != null)
                {
                    if (filter.Item2)
                    {
                        logger.Trace(this, MethodBase.GetCurrentMethod(), $"{ex.StatusCode} : {ex.Message}");
                    }
                    else
                    {
                        return;
                    }
                }
            }

            var report = new StringBuilder();
            report.AppendLine("S3 Exception");
            report.AppendLine($"\tStatusCode: {ex.StatusCode}");
            report.AppendLine("\tErrorCode: " + ex.ErrorCode);
            report.AppendLine("\tMessage: " + ex.Message);
            report.AppendLine("\tRequestId: " + ex.RequestId);
            if (ex.AmazonId2 != null)
            {
                report.AppendLine("\tAmazonId2: " + ex.AmazonId2);
            }

            // Exception.Data may carry extra SDK context; each entry is written as its own
            // indented key : value line.
            if (ex.Data != null && ex.Data.Count > 0)
            {
                report.AppendLine($"\tData:");
                foreach (var key in ex.Data.Keys)
                {
                    report.AppendLine($"\t\t{key} : {ex.Data[key]}");
                }
            }

            logger.Trace(this, MethodBase.GetCurrentMethod(), report.ToString());
        }

        /// <summary>
        /// S3 GetObject calls using path property of request to get object.
        /// </summary>
        /// <param name="key">The object key (also known as the object name)</param>
        /// <param name="filter">(optional) auto filtering for known exceptions, eg 404 not found, defaults to true</param>
        public GetObjectResponse GetObject(string key, bool filter = true)
        {
            // Passing filter as false makes a 404 log a full report instead of staying silent; the
            // exception is thrown either way.
            logger.TraceDebug("GetObject : " + bucketName + "/" + key);

            GetObjectRequest request = new GetObjectRequest()
            {
                BucketName = bucketName,
                Key = key,
            };

            return RestOper(() =>
            {
                return this.restClient.GetObject(request);
            }, filter ? NotFoundFilter : null);
        }

        /// <summary>
        /// S3 GetObjectMetadata calls using path property of request to get object.
        /// </summary>
        public GetObjectMetadataResponse GetObjectMetadata(string key)
        {
            logger.TraceDebug("GetObjectMetadata : " + bucketName + "/" + key);

            GetObjectMetadataRequest request = new GetObjectMetadataRequest()
            {
                BucketName = bucketName,
                Key = key
            };

            // A 404 for a missing key is silenced in the log but still thrown, so callers can
            // check existence by catching it.
            return RestOper(() =>
            {
                return this.restClient.GetObjectMetadata(request);
            }, NotFoundFilter);
        }

        /// <summary>
        /// Copies the caller's pairs into the request metadata; a null sequence leaves the request
        /// unchanged, and any duplicate key is handled by the SDK metadata collection.
        /// </summary>
        private void AddMetadataToObjectRequest(PutObjectRequest putObjectRequest, IEnumerable<KeyValuePair<string, string>> metadata)
        {
            if (metadata != null)
            {
                foreach (var kvp in metadata)
                {
                    putObjectRequest.Metadata.Add(kvp.Key, kvp.Value);
                }
            }
        }

        public PutObjectResponse PutObject(string key, string content)
        {
            logger.TraceDebug("PutObject (Content) : " + bucketName + "/" + key);

            // The digest is taken over the UTF-8 bytes of content and sent as Content-MD5 so the
            // service can check the body it received.
            string md5Hash = GetMD5HashFromString(content);

            PutObjectRequest request = new PutObjectRequest()
            {
                BucketName = bucketName,
                Key = key,
                ContentBody = content,
                MD5Digest = md5Hash
            };

            return RestOper(() =>
            {
                return this.restClient.PutObject(request);
            });
        }

        public PutObjectResponse PutObject(string key, Stream input, bool autoClose = true, IEnumerable<KeyValuePair<string, string>> metadata = null)
        {
            logger.TraceDebug("PutObject (Stream) : " + bucketName + "/" + key);
            // Hashing reads the stream to its end, so the position is set back to zero before the
            // request uses it; the stream must therefore be seekable.
            string md5Hash = GetMD5HashFromStream(input);
            input.Position = 0;

            PutObjectRequest request = new PutObjectRequest()
            {
                BucketName = bucketName,
                Key = key,
                InputStream = input,
                AutoCloseStream = autoClose,
                MD5Digest = md5Hash
            };

            AddMetadataToObjectRequest(request, metadata);

            return RestOper(() =>
            {
                return this.restClient.PutObject(request);
            });
        }

        /// <summary>
        /// Put the file at file path to s3 at the specified key
        /// </summary>
        /// <param name="key">The object key (also known as the object name)</param>
        /// <param name="path">The path of the object, an absolute system path</param>
        public void PutObjectFromFile(string key, string path)
        {
            // The configuration switch picks between one PUT with a computed MD5 and the
            // TransferUtility path, which may split a large file into parts.
            if (this.s3DisableTransferUtility)
            {
                this.PutObjectFromFileBasic(key, path);
            }
            else
            {
                this.PutObjectFromFileDefault(key, path);
            }
        }

        private void PutObjectFromFileBasic(string key, string path)
        {
            // The file is opened read-only with read sharing, so other readers can keep it open
            // during the upload.
            using (var stream = new CompatibleFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, this.logger))
            {
                this.PutObject(key, stream);
            }
        }

        private void PutObjectFromFileDefault(string key, string path)
        {
            logger.TraceDebug("PutObject (File) : " + bucketName + "/" + key);

            var transferRequest = new TransferUtilityUploadRequest
            {
                BucketName = this.bucketName,
                Key = key,
                FilePath = path,
            };

            // The handler is attached per request and throttles its own output through
            // nextTraceTime.
            transferRequest.UploadProgressEvent += FileTransferProgress;

            // Resetting the shared timer to now makes the first progress event of this upload log
            // a line.
            this.nextTraceTime = DateTime.UtcNow;

            RestOper(() =>
            {
                this.transferUtility.Upload(transferRequest);
            });
        }

        /// <summary>
        /// Logs when the trace interval has elapsed or when the transfer is complete, then moves
        /// the next allowed time forward by traceEvery. Example: events at 0 s, 2 s and 5.1 s log
        /// at 0 s and 5.1 s; a final event at 6 s still logs because TransferredBytes equals
        /// TotalBytes.
        /// </summary>
        private void FileTransferProgress(object sender, UploadProgressArgs args)
        {
            try
            {
                var now = DateTime.UtcNow;

                if (now >= this.nextTraceTime || args.TransferredBytes == args.TotalBytes)
                {
                    this.logger.Trace(this, MethodBase.GetCurrentMethod(), $"Transfer Progress {args.FilePath} : {args.PercentDone}% ( {args.TransferredBytes}/{args.TotalBytes} )");

                    this.nextTraceTime = now + this.traceEvery;
                }
            }
            catch (Exception ex)
            {
                // Exceptions are caught so a logging failure cannot break the upload that raised
                // the event.
                this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Error during transfer utility progress", ex);
            }
        }

        public DeleteObjectResponse DeleteObject(string key)
        {
            logger.TraceDebug("DeleteObject : " + bucketName + "/" + key);

            DeleteObjectRequest request = new DeleteObjectRequest()
            {
                BucketName = bucketName,
                Key = key,
            };

            return RestOper(() =>
            {
                return this.restClient.DeleteObject(request);
            });
        }

        /// <summary>
        /// All keys go into one batch request in the given order; the caller is responsible for the
        /// batch size the service accepts.
        /// </summary>
        public DeleteObjectsResponse DeleteObjects(IEnumerable<string> keys)
        {
            logger.TraceDebug("DeleteObjects : " + bucketName);

            DeleteObjectsRequest request = new DeleteObjectsRequest()
            {
                BucketName = bucketName
            };

            foreach (var key in keys)
            {
                this.logger?.TraceDebug("\t" + key);
                request.AddKey(key);
            }

            return RestOper(() =>
            {
                return this.restClient.DeleteObjects(request);
            });
        }

        /// <summary>
        /// Copies an object from one key to another.
        /// </summary>
        /// <param name="sourceKey">The source object key (also known as the source object name)</param>
        /// <param name="destinationKey">The destination object key (also known as the destination object name)</param>
        /// <returns>https://s3.amazonaws.com/doc/2006-03-01/CopyObject</returns>
        public CopyObjectResponse CopyObject(string sourceKey, string destinationKey)
        {
            logger.TraceDebug("CopyObject : " + bucketName + "/" + sourceKey + " -> " + destinationKey);

            // Source and destination are both in the configured bucket, so this only renames or
            // duplicates keys within it.
            CopyObjectRequest request = new CopyObjectRequest()
            {
                SourceBucket = bucketName,
                DestinationBucket = bucketName,
                SourceKey = sourceKey,
                DestinationKey = destinationKey
            };

            return RestOper(() =>
            {
                return this.restClient.CopyObject(request);
            });
        }

        /// <summary>
        /// Create a new S3 bucket.
        /// To protect against accidental wipeouts this will throw an exception if the bucket already exists.
        /// </summary>
        public PutBucketResponse PutBucket(string bucketName)
        {
            logger.TraceDebug("PutBucket : " + bucketName);

            // The existence check costs an extra request and throws a plain Exception before any
            // create is sent.
            if (AmazonS3Util.DoesS3BucketExist(this.restClient, bucketName))
            {
                throw new Exception("S3 Bucket " + bucketName + " already exists.");
            }

            // UseClientRegion makes the new bucket use the region the client is configured for.
            PutBucketRequest request = new PutBucketRequest
            {
                BucketName = bucketName,
                UseClientRegion = true,
            };

            return RestOper(() =>
            {
                return this.restClient.PutBucket(request);
            });
        }

        public DeleteBucketResponse DeleteBucket(string bucketName)
        {
            logger.TraceDebug("DeletingBucket : " + bucketName);

            DeleteBucketRequest request = new DeleteBucketRequest
            {
                BucketName = bucketName,
                UseClientRegion = true,
            };

            return RestOper(() =>
            {
                return this.restClient.DeleteBucket(request);
            });
        }

        /// <summary>
        /// Enumerate all objects in the bucket
        /// </summary>
        public IEnumerable<S3Object> ListObjects(string prefix)
        {
            logger.TraceDebug("ListObjects : " + bucketName + "/" + prefix);

            // Nothing is sent until the caller enumerates, and each page is a separate monitored
            // request.
            ListObjectsV2Request request = new ListObjectsV2Request()
            {
                BucketName = bucketName,
                Prefix = prefix
            };

            ListObjectsV2Response response;
            do
            {
                response = RestOper(() =>
                {
                    return this.restClient.ListObjectsV2(request);
                });

                foreach (var awsObject in response.S3Objects)
                {
                    yield return awsObject;
                }

                // The continuation token from the last response drives the next page; a null token
                // ends the loop, so a single-page result costs one request.
                request.ContinuationToken = response.NextContinuationToken;

            } while (request.ContinuationToken != null);
        }

        /// <summary>
        /// List direct child folders based on common prefix
        /// https://docs.aws.amazon.com/AmazonS3/latest/dev/ListingKeysHierarchy.html
        /// </summary>
        /// <param name="prefix">search path</param>
        /// <param name="delimiter">folder delimiter</param>
        public IEnumerable<string> ListCommonPrefixes(string prefix, char delimiter)
        {
            // Only the grouped common prefixes are yielded, not the objects. Example: prefix "a/"
            // with delimiter '/' over keys a/x/1, a/x/2 and a/y yields "a/x/" once, while a/y is
            // an object and is skipped.
            logger?.TraceDebug($"ListCommonPrefixes : {bucketName}/{prefix}.....{delimiter}");

            ListObjectsV2Request request = new ListObjectsV2Request()
            {
                BucketName = bucketName,
                Prefix = prefix,
                Delimiter = $"{delimiter}"
            };

            ListObjectsV2Response response;
            do
            {
                response = RestOper(() =>
                {
                    return this.restClient.ListObjectsV2(request);
                });

                foreach (var prefixItem in response.CommonPrefixes)
                {
                    yield return prefixItem;
                }

                request.ContinuationToken = response.NextContinuationToken;

            } while (request.ContinuationToken != null);
        }

        /// <summary>
        /// List all the buckets
        /// </summary>
        public IEnumerable<string> ListBuckets()
        {
            logger?.TraceDebug("ListBuckets");

            // One request with no paging; because the method is an iterator, it is sent only when
            // enumeration starts.
            var response = RestOper(() =>
            {
                return this.restClient.ListBuckets();
            });

            foreach (var bucketInfo in response.Buckets)
            {
                yield return bucketInfo.BucketName;
            }
        }

        /// <summary>
        /// List all the multipart uploads in progress.
        /// </summary>
        public IEnumerable<MultipartUpload> ListMultipartUploads(string prefix = "")
        {
            // An empty prefix places no restriction on the key names of the listed uploads.
            ListMultipartUploadsRequest request = new ListMultipartUploadsRequest
            {
                BucketName = this.bucketName,
                Prefix = prefix
            };

            ListMultipartUploadsResponse response;
            do
            {
                response = RestOper(() =>
                {
                    return this.restClient.ListMultipartUploads(request);
                });

                foreach (var upload in response.MultipartUploads)
                {
                    yield return upload;
                }

                // Paging uses the key and upload-id markers together, since one key can have
                // several uploads in progress; the loop stops when a response is not truncated.
                if (response.IsTruncated)
                {
                    request.KeyMarker = response.NextKeyMarker;
                    request.UploadIdMarker = response.NextUploadIdMarker;
                }

            } while (response.IsTruncated);
        }

        /// <summary>
        /// Abort a multipart upload.
        /// </summary>
        public void AbortMultipartUpload(string key, string uploadId)
        {
            AbortMultipartUploadRequest request = new AbortMultipartUploadRequest
            {
                BucketName = this.bucketName,
                Key = key,
                UploadId = uploadId
            };

            // The SDK response is discarded; a failure surfaces only as an exception.
            RestOper(() =>
            {
                return this.restClient.AbortMultipartUpload(request);
            });
        }

        /// <summary>
        /// No request is made here; the directory object issues its own calls through the shared
        /// client when used.
        /// </summary>
        public S3DirectoryInfo GetS3DirectoryInfo(string key)
        {
            return new S3DirectoryInfo(this.restClient, this.bucketName, key);
        }
        #endregion

        /// <summary>
        /// Returns the 16-byte MD5 digest as Base64, the form Content-MD5 expects; the stream is
        /// read from its current position to the end.
        /// </summary>
        public static string GetMD5HashFromStream(Stream stream)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(stream));
            }
        }

        public static string GetMD5HashFromString(string content)
        {
            return GetMd5HashFromByteArray(Encoding.UTF8.GetBytes(content));
        }

        public static string GetMd5HashFromByteArray(byte[] content)
        {
            using (MD5 md5 = MD5.Create())
            {
                return Convert.ToBase64String(md5.ComputeHash(content));
            }
        }

        /// <summary>
        /// Some S3 implementations require keys to be named in a specific way, eg S3E needs keys
        /// to be capitalized, webdav needs the first letter too.
        /// We leave this as a no-op, and leave it up to the caller to use the calls which are correct
        /// for the implementation.
        /// </summary>
        public virtual string FixMetadataKey(string key)
        {
            return key;
        }

        /// <summary>
        /// Release failures are logged as a warning and swallowed, so disposing never throws.
        /// </summary>
        public void Dispose()
        {
            try
            {
                this.Release();
            }
            catch (Exception ex)
            {
                this.logger.TraceWarning(this, MethodBase.GetCurrentMethod(), ex);
            }
        }

        /// <summary>
        /// Each member is disposed in turn with a null check; it can be called directly as well as
        /// through Dispose.
        /// </summary>
        public void Release()
        {
            this.restClient?.Dispose();
            this.transferUtility?.Dispose();
            this.activityMon?.Dispose();
        }

        public void TestConnection()
        {
            var method = MethodBase.GetCurrentMethod();

            var bucketExists = false;

            try
            {
                this.logger.Trace(this, method, "Testing bucket: " + bucketName);

                // The versioning call doubles as the bucket existence check and fails the test if
                // versioning is enabled.
                this.TestBucketVersioning();
                
                // Set only after the bucket answered, so a later 404 is read as a missing object
                // rather than a missing bucket.
                bucketExists = true;

                string key = $"{TestConnectionObjectPrefix}-{DateTime.UtcNow:yyyyMMdd}-{Guid.NewGuid():N}";
                this.logger.Trace(this, method, "TestConnect object: " + key);

                // An empty body is enough to prove write access and MD5 handling; the key is
                // unique to this call.
                PutObject(key, "");

                // No 404 filter here, so a failed read-back is fully logged; the response is
                // disposed at once to release its stream.
                using (var getObject = GetObject(key, false))
                {
                }

                // ListObjects is lazy, so the result is enumerated to issue the list request.
                ListObjects("").Any();
                // Removes the probe object so the test leaves nothing behind when every step
                // succeeds.
                DeleteObject(key);
            }
            catch (AmazonUnmarshallingException ex) when (ex.StatusCode == HttpStatusCode.OK)
            {
                //Some S3 implementations (e.g. minio) return an invalid xml header with a 200 result, but it doesn't affect the functionality.
                //Ignore this case.
            }
            catch (Exception ex)
            {
                // Any failure, including the versioning check, goes through the overridable
                // translator before being thrown.
                throw TranslateTestConnectionException(ex, bucketExists);
            }
        }

        /// <summary>
        /// Maps 403 to bad credentials, 301 to a wrong addressing style, and 404 to a missing
        /// bucket only when the bucket check had not passed; everything else is returned unchanged.
        /// Example: a 404 from the read-back after versioning succeeded is returned as the original
        /// exception.
        /// </summary>
        protected virtual Exception TranslateTestConnectionException(Exception ex, bool bucketExists)
        {
            if (ex is AmazonS3Exception s3ex)
            {
                switch (s3ex.StatusCode)
                {
                    case HttpStatusCode.Forbidden:
                        return new S3Exception(S3Exception.Codes.InvalidAccessSecret);

                    case HttpStatusCode.MovedPermanently:
                        return new S3Exception(S3Exception.Codes.BucketAddressingInvalid);

                    case HttpStatusCode.NotFound:
                        if (!bucketExists)
                        {
                            return new S3Exception(S3Exception.Codes.BucketDoesntExist);
                        }
                        break;

                    default:
                        break;
                }
            }

            return ex;
        }

        /// <summary>
        /// Only an Enabled status fails the test; Suspended, Off or a missing config are just
        /// traced.
        /// </summary>
        private void TestBucketVersioning()
        {
            var method = MethodBase.GetCurrentMethod();

            var request = new GetBucketVersioningRequest { BucketName = this.bucketName };
            var response = RestOper(() => this.restClient.GetBucketVersioning(request));
            if (response.VersioningConfig != null)
            {
                var status = response.VersioningConfig.Status;
                this.logger.Trace(this, method, "Version is " + status.Value);
                this.logger.Trace(this, method, $"MFA Delete Enabled: {response.VersioningConfig.EnableMfaDelete}");

                if (status == VersionStatus.Enabled)
                {
                    throw new S3Exception(S3Exception.Codes.BucketVersioningConfiguredAsEnabled);
                }
            }
            else
            {
                this.logger.Trace(this, method, "GetBucketVersioning returned no config");
            }
        }
    }
}
