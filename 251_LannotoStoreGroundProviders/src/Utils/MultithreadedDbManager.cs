/*
 * Gives each thread its own mapping database opened on one file path, opening it lazily on that
 * thread's first access. Release then closes every instance created on any thread.
 */
namespace Lannoto.Store.Ground.Providers.Utils
{
    using System.IO;
    using System.Threading;
    using Lannoto.Common.Error;
    using Lannoto.Common.ThinDB;
    using Lannoto.Common.Tracing;
    using Lannoto.Common.Utils;
    using Lannoto.Store.Databases;

    internal class MultithreadedDbManager : Releasable
    {
        private readonly ThreadLocal<MappingDatabase> holder;

        public MultithreadedDbManager(string databasePath)
        {
            // Passing true tracks every created instance in Values, which Release relies on to
            // reach each thread's copy.
            this.holder = new ThreadLocal<MappingDatabase>(
                () =>
                    {
                        // Opening is serialized on the manager and cannot overlap with Release,
                        // which takes the same lock.
                        lock (this)
                        {
                            Tracer.Debug("Opening: " + databasePath, this, ".ctor");
                            var db = new MappingDatabase(databasePath);
                            db.Open(FileMode.Open);
                            return db;
                        }
                    },
                true);
        }

        public MappingDatabase ThreadInstance => this.holder.Value;

        public override void Release()
        {
            lock (this)
            {
                Aggregator errAggregator = null;
                Tracer.Info($"Releasing {this.holder.Values.Count} instances", this, nameof(Release));
                foreach (MappingDatabase mappingDatabase in this.holder.Values)
                {
                    try
                    {
                        mappingDatabase.Release();
                    }
                    catch (System.Exception ex)
                    {
                        Aggregator.Aggregate(ref errAggregator, ex);
                    }
                }

                // Errors are collected so every database gets a release attempt before any
                // collected error is raised.
                Aggregator.ThrowIfAny(errAggregator);
                this.holder.Dispose();
            }
        }
    }
}
