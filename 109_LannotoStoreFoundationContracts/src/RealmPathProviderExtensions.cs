/*
 * Each helper wraps an entity in a payload, pairs it with a FileCategory in a FileMetadata and
 * asks the path provider for the result, so all entity paths come from one place. The
 * EntityPayload constructor rejects a null entity, so every helper throws ArgumentNullException
 * for one.
 */
using System;
using Lannoto.Store.Contracts;
using Lannoto.Store.Foundation.Contracts.FileDetails;
using Lannoto.Store.Foundation.Contracts.FilePayloads;

namespace Lannoto.Store.Foundation.Contracts
{
    /// <summary>
    /// Paths of an entity's mapping databases, named by the version they describe.
    /// </summary>
    public static class RealmPathProviderExtensions
    {
        /// <summary>
        /// A timestamp payload gives each version its own path, whereas lifespan and
        /// integrity-check files take a plain entity payload, one per entity.
        /// </summary>
        public static string GetMappingDbPath(this IRealmPathProvider realmPathProvider, EntityIdentifier entity, DateTime version)
        {
            return realmPathProvider.GetFilePath(new FileMetadata(FileCategory.MappingDb, new EntityTimestampPayload(entity, version)));
        }

        public static string GetLifespanDBPath(this IRealmPathProvider realmPathProvider, EntityIdentifier entity)
        {
            return realmPathProvider.GetFilePath(new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity)));
        }

        public static string GetIntegrityCheckPath(this IRealmPathProvider realmPathProvider, EntityIdentifier entity)
        {
            return realmPathProvider.GetFilePath(new FileMetadata(FileCategory.IntegrityCheck, new EntityPayload(entity)));
        }

        /// <summary>
        /// The folder that holds the entity's files.
        /// </summary>
        public static string GetEntityFolder(this IRealmPathProvider realmPathProvider, EntityIdentifier entity)
        {
            // The entity's folder is taken as the directory of its lifespan file.
            return realmPathProvider.GetFileDirectory(new FileMetadata(FileCategory.Lifespan, new EntityPayload(entity)));
        }

        public static string GetInterimDbPath(this IRealmPathProvider realmPathProvider, EntityIdentifier entity, DateTime version)
        {
            return realmPathProvider.GetFilePath(new FileMetadata(FileCategory.InterimMappingDb, new EntityTimestampPayload(entity, version)));
        }
    }
}
