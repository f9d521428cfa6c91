/*
 * Checks a backup location and reports all the problems it finds at once. TestConnection runs the
 * container check, then a round trip that uploads, downloads, compares and deletes a small UTF-8
 * payload, then a sweep of stale test files, then a final check. Failures from each step go into
 * one shared list, which is thrown as an AggregateException at the end. Subclasses hook in through
 * TestContainer, TestTheRestCore and the virtual upload, download and cleanup methods.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lannoto.Common.Backup;
using Lannoto.Common.Core.Collections;
using Lannoto.Common.Error;
using Lannoto.Common.Tracing;
using Lannoto.Store.Contracts;
using Lannoto.Store.Contracts.Locations;
using Lannoto.Store.Foundation.Contracts;
using Lannoto.Store.Foundation.Providers.Common.Paths;
using Lannoto.Store.Foundation.Providers.Resource.Properties;

namespace Lannoto.Store.Foundation.Providers.Common;

public abstract class BaseTestConnection : ITestConnection
{
    protected readonly IBackupLocationManager _backupLocationManager;
    protected readonly TestConnectionPathProvider _pathProvider;
    protected readonly BackupLocation _backupLocation;


    protected BaseTestConnection(
            IBackupLocationManager backupLocationManager,
            TestConnectionPathProvider pathProvider,
            BackupLocation backupLocation)
    {
        _backupLocationManager = backupLocationManager;
        _backupLocation = backupLocation;
        _pathProvider = pathProvider;
    }

    public void TestConnection(ProductProtocolVersion clientProtocolVersion)
    {
        Tracer.Info("Backup location", _backupLocation, this);
        // Shared by the steps below, so one run reports every failure rather than stopping at the
        // first one.
        List<Exception> failures = [];
        // This call is made before the try block. An exception thrown here escapes directly, so
        // overrides report problems by adding them to the list.
        TestContainer(failures);
        try
        {
            TestIO(failures);
            // Cleanup runs between the round trip and the final check. Its errors are only traced
            // and never added to the failures.
            Cleanup();
            TestTheRest(failures);
        }
        catch (Exception ex)
        {
            failures.Add(ex);
    }
    finally
    {
        // The run throws only when at least one failure was collected. An empty list means the
        // test passed.
        if (failures.Count > 0)
        {
            throw new AggregateException(failures);
        }
    }
}

    private void TestIO(IList<Exception> failures)
{
    try
    {
        // The object path comes from the current UTC time. ShouldDeleteFile later reads that
        // timestamp back to decide when a leftover file is stale.
        var testConectionFilePath = _pathProvider.GetTestConnectionObjectPath(DateTime.UtcNow);
        byte[] src = System.Text.Encoding.UTF8.GetBytes("SBL3TestConnection");
        TestIOCore(testConectionFilePath, src);
    }
    catch (Exception ex)
    {
        Tracer.Warn("Unexpected failure", ex, this);
        // Attaches a resource-keyed error info to the exception before it is recorded.
        ex.Add(new ErrorInfo("TestConnectionUnexpectedError", typeof(Resources)));
        failures.Add(ex);
    }
}

    private void Cleanup()
{
    try
    {
        CleanupTestConnectionFiles();
    }
    catch (Exception ex)
    {
        Tracer.Warn("Error while cleaning up test connection data", ex, this);
    }
}

    /// <summary>
    /// Returns true only for keys that parse as test connection files and are at least one day old.
    /// For example, a file stamped 25 hours ago is deleted, one stamped 23 hours ago is kept, and
    /// keys that do not parse are always kept.
    /// </summary>
    protected bool ShouldDeleteFile(string key)
{
    return BackupLocationPathParser.TryParseTestConnectionFile(key, out var timestamp) &&
           DateTime.UtcNow - timestamp >= TimeSpan.FromDays(1);
}

/// <summary>
/// The steps run in order: upload, verify, delete. A mismatch throws before the delete, so the file
/// stays behind until a later sweep finds it older than a day.
/// </summary>
protected virtual void TestIOCore(string testConectionFilePath, byte[] src)
{
    using (MemoryStream ms = new MemoryStream(src))
    {
        UploadTestFile(testConectionFilePath, ms);
    }

    DownloadAndVerifyTestFile(testConectionFilePath, src);
    DeleteTestFile(testConectionFilePath);
}

protected virtual void UploadTestFile(string path, Stream src)
{
    _backupLocationManager.UploadFile(src, path, fileSecured: false, checksum: null, fileInfo: null);
}

protected virtual void DownloadAndVerifyTestFile(string path, byte[] src)
{
    using (var dest = _backupLocationManager.DownloadFile(path, fileSecured: false))
    using (MemoryStream ms = new())
    {
        dest.CopyTo(ms);
        var received = ms.ToArray();
        // On mismatch, both byte arrays are traced before the exception is thrown.
        if (!ByteArray.EqualityComparer.Equals(received, src))
        {
            var msg = $"Data mismatch between uploaded and downloaded file {path}";
            Dictionary<string, byte[]> data = new() { { "Expected", src }, { "Received", received } };
            Tracer.Error(msg, data, this);
            throw new InvalidOperationException(msg);
        }
    }
}

    private void DeleteTestFile(string testConnectionFilePath)
{
    if (!TryDeleteTestFileAndFolder(testConnectionFilePath))
    {
        throw new LannotoError("TestConnectionDeleteError", typeof(Resources));
    }
}

    /// <summary>
    /// The folder is removed only after the file delete reports success. A folder that is not
    /// deleted only causes a warning, and the return value reflects the file alone.
    /// </summary>
    private bool TryDeleteTestFileAndFolder(string testConnectionFilePath)
{
    var deleted = _backupLocationManager.DeleteFile(testConnectionFilePath);
    if (deleted)
    {
        var folder = PathHelpers.GetDirectory(testConnectionFilePath);
        if (!_backupLocationManager.DeleteFolderIfEmpty(folder))
        {
            Tracer.Warn($"Could not delete test connection folder {folder}", this);
        }
    }
    return deleted;
}

protected virtual void CleanupTestConnectionFiles()
{
    var files = _backupLocationManager.ListFiles(_pathProvider.TestConnectionFolder, true);
    foreach (var file in files.Where(file => ShouldDeleteFile(file)))
    {
        // Each file has its own try, so one failed delete does not stop the rest of the sweep.
        try
        {
            if (!TryDeleteTestFileAndFolder(file))
            {
                Tracer.Warn($"Could not delete test file {file} from backup location", this);
            }
        }
        catch (Exception ex)
        {
            Tracer.Warn($"Error while deleting file {file}", ex, this);
        }
    }
}

/// <summary>
/// Does nothing by default.
/// </summary>
protected virtual void TestContainer(IList<Exception> failures)
{
}

/// <summary>
/// Any exception from the override is collected instead of thrown.
/// </summary>
protected void TestTheRest(IList<Exception> failures)
{
    try
    {
        TestTheRestCore();
    }
    catch (Exception ex)
    {
        failures.Add(ex);
    }
}

protected virtual void TestTheRestCore()
{
}

}
