namespace Lannoto.Providers.Deduplication.Contracts
{
  using System;
  using System.Reflection;
  using Lannoto.Base;
  using Lannoto.Base.Streams;
  using Lannoto.Base.Utilities;
  using Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers;
  using Lannoto.Contracts.Interfaces.DataTransfer.Dedup;
  using Lannoto.Contracts.Interfaces.Logging;
  using Lannoto.Providers.Deduplication.Providers;
  using Lannoto.Providers.Deduplication.Stores.Databases;
  using RealmPathProvider = Lannoto.Contracts.Data.DataTransfer.Dedup.Helpers.RealmPathProvider;

  /// <summary>A raw data file context.</summary>
  public class RdfContext : IDisposable
  {
    /// <summary>The logger.</summary>
    private readonly ILogProvider logger;

    /// <summary>The raw data file.</summary>
    public readonly RawDataFile Rdf;

    /// <summary>The rdf lock.</summary>
    private FileLocker Lock;

    /// <summary>Initializes a new instance of the RdfContext class.</summary>
    /// <param name="realmPathProvider">Filesystem paths</param>
    /// <param name="rawDataFileId">Identifier for the raw data file.</param>
    /// <param name="logger">The logger.</param>
    public RdfContext(RealmPathProvider realmPathProvider, long rawDataFileId, ILogProvider logger)
    {
      this.logger = logger;
      this.Rdf = new RawDataFile(realmPathProvider, rawDataFileId, logger);
    }

    /// <summary>Opens.</summary>
    /// <param name="repository">The repository.</param>
    /// <param name="cfg">The configuration.</param>
    public void Open(RepositoryProvider repository, IConfigurationProvider cfg)
    {
      // Calling Open again first releases the earlier lock and file.
      if (this.Lock != null)
      {
        this.Close();
      }

      // The lock is taken on the free-space database path for this file id; checked throws if the
      // id does not fit in an int.
      this.Lock = repository.CreateFileLocker(repository.SelectedRealmPathProvider.GetFreeSpaceDbPath(checked((int)this.Rdf.Id)), true);

      // Shared lock: others may still read and write while this restore reads.
      this.Lock.LockAllowSharedReadWrite(cfg.DedupFileLockShortTimeout, System.IO.FileAccess.Read);

      this.Rdf.OpenForRestore();
    }

    /// <summary>Closes this object.</summary>
    public void Close()
    {
      // The file is disposed before the lock is released, so it is never open without the lock.
      this.Rdf.Dispose();
      if (this.Lock != null)
      {
        this.Lock.Unlock();
        this.Lock = null;
      }
    }

    /// <summary>Disposes this object.</summary>
    public void Dispose()
    {
      // Errors on close are logged, never thrown.
      try
      {
        this.Close();
      }
      catch (Exception ex)
      {
        this.logger.Trace(this, MethodBase.GetCurrentMethod(), "Failed to dispose", ex);
      }
    }
  }
}
