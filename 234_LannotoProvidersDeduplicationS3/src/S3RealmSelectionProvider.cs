using Lannoto.Base.IO;
using Lannoto.Base.Streams;
using Lannoto.Base.Utilities;
using Lannoto.Contracts.Data.DataTransfer.Dedup.Operations;
using Lannoto.Contracts.Deduplication;
using Lannoto.Contracts.Deduplication.Services;
using Lannoto.Store.Services.Contracts;
using Lannoto.Contracts.Interfaces.Logging;
using Lannoto.Providers.Deduplication.S3.Contracts;
using Amazon.S3;
using System;
using System.Net;
using System.Reflection;

namespace Lannoto.Providers.Deduplication.S3
{
    /// <summary>
    /// Finds or creates the realm for a backup set, coordinating concurrent callers through shared
    /// and exclusive locks on the realm hash key.
    /// </summary>
    public class S3RealmSelectionProvider
    {
        private readonly S3RootPathProvider rootPathProvider;
        private readonly ILogProvider logger;
        private readonly IS3Client client;
        private readonly IConsistentService consistentService;
        private static readonly SafeJsonSerializer jsonSerializer = new SafeJsonSerializer();

        public S3RealmSelectionProvider(IS3Client client, IConsistentService consistentService, ILogProvider logger)
        {
            rootPathProvider = new S3RootPathProvider();
            this.logger = logger;
            this.client = client;
            this.consistentService = consistentService;
        }

        /// <summary>
        /// Returns null when the realm hash object does not exist in S3. Any error other than
        /// NotFound propagates to the caller.
        /// </summary>
        private RealmDetails CheckS3ForRealm(string realmHashKey)
        {
            RealmDetails realm = null;
            try
            {
                string realmDetailsStr = client.GetObjectUTF8(realmHashKey, logger);

                realm = SafeJsonSerializer.DeserializeFromString<RealmDetails>(realmDetailsStr);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Realm Details found in S3 : " + realmDetailsStr);
            }
            catch (AmazonS3Exception amazonException) when (amazonException.StatusCode == HttpStatusCode.NotFound)
            {
                // We do not have that realm, Which either means the realm has been deleted (garbage collected) or is new.
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "S3 did not return any object with key : " + realmHashKey);
            }
            return realm;
        }

        /// <summary>
        /// Writes the realm hash object first, then the realm details file, then an empty hash
        /// marker inside the realm folder. A failure part way leaves the earlier objects in place.
        /// </summary>
        private RealmDetails CreateRealm(RealmSelector realmSelector, string realmHashKey, byte[] realmHash)
        {
            var newRealm = new RealmDetails(Guid.NewGuid(), false, realmSelector);
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Creating realm: " + newRealm.RealmId);
            string value = SafeJsonSerializer.SerializeToString(newRealm);
            client.PutObject(realmHashKey, value);
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Created " + realmHashKey);

            // Throws ArgumentException if the new realm has an empty dedup service ID, after the
            // hash object is already written.
            S3RealmPathProvider realmPathProvider = rootPathProvider.GetRealmPathProvider(newRealm.DedupServiceId, newRealm.RealmId);

            string realmDetailsPath = realmPathProvider.RealmDetailsPath;
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Creating " + realmDetailsPath);
            client.PutObject(realmDetailsPath, value);

            string realmHashDetailsPath = realmPathProvider.GetRealmHashDetailsPath(realmHash);
            logger.Trace(this, MethodInfo.GetCurrentMethod(), "Creating " + realmHashDetailsPath);
            client.PutObject(realmHashDetailsPath, "");

            return newRealm;
        }

        /// <summary>
        /// Select realm for a backup.
        /// If there is no existing realm, a new one will be created.
        /// </summary>
        /// <param name="deadline">
        /// Deadline by which to fix the realm.
        /// Timeout is not guaranteed. E.g. S3SmallWriter may continue attempting even
        /// after a number of timeouts. In those cases, IOException will be the right way to go.
        /// But if we are positive that we don't want to continue, we could throw a TimeoutException.
        /// </param>
        public Guid SelectRealm(RealmSelector realmSelector, bool canCreateRealm, Deadline deadline)
        {
            logger.Trace(this, MethodInfo.GetCurrentMethod(), realmSelector, "Realm Selector : ");

            var realmHash = realmSelector.GetHash();
            var realmHashKey = rootPathProvider.GetRealmHashPath(realmHash);

            LockResult result = null;
            Guid realmHashGuid = Guid.Empty;

            int attemptCount = 0;
            // One second shorter than the service timeout, so a lock wait returns before the
            // service call itself times out.
            var timeout = consistentService.GetTimeout().Subtract(TimeSpan.FromSeconds(1));
            do
            {
                attemptCount++;
                logger.Trace(this, MethodInfo.GetCurrentMethod(), $"Starting attempt : {attemptCount}");
                //Step 1 : Acquire a shared lock on the hash
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Acquiring shared lock on realm hash path : " + realmHashKey);
                // The shared lock is only a read of the lock data. It is released at once,
                // whatever the result.
                result = consistentService.AcquireLock(LockMode.Read, realmHashKey, timeout);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Lock Result : " + result.Success);
                consistentService.ReleaseLock(realmHashKey);
                logger.Trace(this, MethodInfo.GetCurrentMethod(), "Released shared lock on realm hash path : " + realmHashKey);

                //If we did acquire lock with no error, proceed
                if (result.Success)

                {
                    //Now check whether or not the realm exist in the dedup server. An empty realm hash indicates the hash is not available
                    if (result.LockData != null)
                    {
                        // Our realm selector already has a realm hash in dedup server. We're done here.
                        realmHashGuid = new Guid(result.LockData);
                        return realmHashGuid;
                    }

                    //Step 2 : Acquire an exclusive lock on the hash
                    // No realm found in server, we have to acquire exclusive lock now.
                    logger.Trace(this, MethodInfo.GetCurrentMethod(), "Acquiring exclusive lock on realm hash path : " + realmHashKey);
                    // Exclusive lock so only one caller creates the realm. The finally block
                    // releases it on every path, including returns and throws.
                    result = consistentService.AcquireLock(LockMode.Write, realmHashKey, timeout);
                    try
                    {
                        //If we didn't acquire exclusive lock successfully, we can go back and retry from the top.

                        logger.Trace(this, MethodInfo.GetCurrentMethod(), "Lock Result : " + result.Success);

                        if (result.Success)
                        {
                            //Double check that another thread already created the realm
                            if (result.LockData != null)
                            {
                                logger.Trace(this, MethodInfo.GetCurrentMethod(),
                                    "Released exclusive lock on realm hash path : " + realmHashKey +
                                    " as realm was found");

                                return new Guid(result.LockData);
                            }

                            //Step 3: Search and create new realm if necessary 
                            //Not found. Now we have lock on the realm hash for first time creation.
                            var realmDetail = (CheckS3ForRealm(realmHashKey));

                            if (realmDetail == null)
                            {
                                if (canCreateRealm == true)
                                {
                                    realmDetail = CreateRealm(realmSelector, realmHashKey, realmHash);
                                }
                                else
                                {
                                    //we did not find realm selector and we are not allowed to create the realm selector
                                    throw new S3Exception(S3Exception.Codes.RealmSelectorNotFound);
                                }
                            }

                            realmHashGuid = realmDetail.RealmId;

                            //Validate
                            if (realmHashGuid == Guid.Empty)
                                throw new InvalidOperationException("Realm ID is empty");

                            logger.Trace(this, MethodInfo.GetCurrentMethod(), realmDetail, "Updating the server with");

                            // When we set lock data, we destroy the secondary lock.

                            consistentService.SetLockData(realmHashKey, realmHashGuid.ToByteArray());
                        }
                    }
                    finally
                    {
                        consistentService.ReleaseLock(realmHashKey);
                    }
                }

                //Assume for whatever reason we could not acquire an exclusive lock successfully
                //or were unable to find/create realm; retry until the deadline expires.
            } while (realmHashGuid == Guid.Empty && !deadline.Expired);

            if (realmHashGuid == Guid.Empty)
            {
                throw new LannotoIOException(LannotoIOException.Codes.OperationTimeout, new TimeoutException(),
                    realmHashKey, realmHashKey);
            }

            return realmHashGuid;
        }
    }
}
