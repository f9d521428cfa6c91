namespace Lannoto.Contracts.Data.CBT
{
    using System;
    using System.Globalization;
    using System.IO;
    using System.Text;

    /// <summary>
    ///     This class is used to write information to the log file and also create a new log file once the file size reaches a
    ///     certain limit.
    ///     File names are given a 4 digit increment at the end of the filename starting at 0001, i.e
    ///     18-Jun-14-disk.0001.cbt
    /// </summary>
    public class CbtWriterRotator
    {
        /// <summary>
        /// Extension to append to log files
        /// </summary>
        private const string Extension = ".cbt";

        /// <summary>
        /// Default maximum log file size - 20mb
        /// </summary>
        private const long DefaultMaxSize = 1024 * 1024 * 20;

        /// <summary>
        /// Object used to ensure file access is thread safe, so that only one thread may write at any given time.
        /// </summary>
        private readonly object fileLock = new object();

        /// <summary>
        /// Base file name of the log
        /// </summary>
        private readonly string baseFileName;

        /// <summary>
        /// Maximum size of the file
        /// </summary>
        private readonly long maxBytesLimit;

        /// <summary>
        /// Root path for log files
        /// </summary>
        private readonly string rootPath;

        /// <summary>
        /// Writes into the file.
        /// </summary>
        private StreamWriter currentWriter;

        /// <summary>
        /// Current amount of bytes stored in the file.
        /// </summary>
        private long currentBytes;

        /// <summary>
        /// The current rotation count, and subsequently also the rotational label.
        /// </summary>
        private int currentRotationCount;

        /// <summary>
        ///     Constructor, sets filename, maxsize and path for logging files.
        /// </summary>
        /// <param name="snapshotId">Id of snapshot</param>
        /// <param name="changesetId">Changeset of snapshot</param>
        /// <param name="vmId">Id of virtual machine</param>
        /// <param name="driveId">Id of drive</param>
        /// <param name="rootPath">Path to where logs should be written to</param>
        public CbtWriterRotator(string snapshotId, string changesetId, string vmId, string driveId, string rootPath)
        {
            this.currentBytes = 0;
            this.baseFileName = changesetId;
            this.rootPath = rootPath;
            this.SnapshotId = snapshotId;
            this.ChangeSetId = changesetId;
            this.VmId = vmId;
            this.DriveId = driveId;
            this.maxBytesLimit = DefaultMaxSize;
            this.CanWrite = false;
        }

        /// <summary>
        /// Gets or sets whether or not a log can be written.
        /// </summary>
        private bool CanWrite { get; set; }

        /// <summary>
        /// Gets the full path used to store all log files
        /// </summary>
        public string FullPath { get; private set; }

        /// <summary>
        /// Id of snapshot
        /// </summary>
        public string SnapshotId { get; set; }

        /// <summary>
        /// Id of change set
        /// </summary>
        public string ChangeSetId { get; set; }

        /// <summary>
        /// Id of virtual machine
        /// </summary>
        public string VmId { get; private set; }

        /// <summary>
        /// Id of drive
        /// </summary>
        public string DriveId { get; private set; }

        /// <summary>
        ///     Initialise the writer.
        /// </summary>
        public void Initialize()
        {
            lock (this.fileLock)
            {
                try
                {
                    // The logs for each drive go in rootPath\VmId\DriveId; CreateDirectory makes
                    // any missing levels and does nothing if they already exist.
                    this.FullPath = Path.Combine(this.rootPath, Path.Combine(this.VmId, this.DriveId));
                    Directory.CreateDirectory(this.FullPath);
                    // GetNewFilename increments the rotation count, so the first file is numbered
                    // 0001.
                    this.currentWriter = new StreamWriter(this.GetNewFilename());
                    this.CanWrite = true;
                }
                catch(Exception ex)
                {
                    var exception = new Exception("Unable to Initialize Writer", ex);
                    // FullPath can still be null here if Path.Combine failed on a null id;
                    // Data.Add accepts a null value.
                    exception.Data.Add("fullpath", this.FullPath);
                    exception.Data.Add("basefilename", this.baseFileName);
                    exception.Data.Add("currentrotation", this.currentRotationCount.ToString(CultureInfo.InvariantCulture));
                    throw exception;
                }
            }
        }

        /// <summary>
        ///     Close the current filestream.
        /// </summary>
        public void CloseWriter()
        {
            lock (this.fileLock)
            {
                // If Initialize has not run, currentWriter is null and this throws. After a close,
                // WriteEntry throws until Initialize is called again.
                this.currentWriter.Close();
                this.CanWrite = false;
            }
        }

        /// <summary>
        ///     Write an entry into the current log file.
        /// </summary>
        /// <param name="line">Line to write into file</param>
        public void WriteEntry(string line)
        {
            lock (this.fileLock)
            {
                if (!this.CanWrite)
                {
                    // This is thrown before Initialize and after CloseWriter.
                    var exception = new InvalidOperationException("File canWrite setting is false");
                    exception.Data.Add("fullpath", this.FullPath);
                    exception.Data.Add("filename", this.baseFileName);
                    exception.Data.Add("rotationcount", this.currentRotationCount.ToString("D4"));
                    throw exception;
                }

                try
                {
                    // determine whether we have reached file limit which will require a rotation of the log file.
                    if (this.currentBytes + line.Length > this.maxBytesLimit)
                    {
                        this.currentWriter.Flush();
                        this.currentWriter.Close();
                        this.currentWriter.Dispose();
                        // Each rotation opens the next number, e.g. 0001 then 0002. "D4" sets a
                        // minimum width only, so after 9999 the label grows to 5 digits.
                        this.currentWriter = new StreamWriter(this.GetNewFilename());
                        this.currentBytes = 0;
                    }

                    // add the message to the file and update the total file bytes.
                    this.currentWriter.WriteLine(line);
                    // Flushing after every line keeps the file current if the process dies, at the
                    // cost of one write for each entry.
                    this.currentWriter.Flush();
                    this.currentBytes += line.Length;
                }
                catch(Exception ex)
                {
                    var exception = new Exception("Exception during WriteEntry", ex);
                    exception.Data.Add("fullpath", this.FullPath);
                    exception.Data.Add("filename", this.baseFileName);
                    exception.Data.Add("rotationcount", this.currentRotationCount.ToString("D4"));
                    throw exception;
                }
            }
        }

        /// <summary>
        ///     Get a new filename for the log.
        ///     The filename is a combination of a base filename, a rotational count label and a file extension.
        ///     e.g.
        ///     filename = 18-jun-14-disk  (this should be the date and number for the disk
        ///     rotational label = 0001
        ///     file extension = .cbt
        /// </summary>
        /// <returns>Full file name and path name</returns>
        private string GetNewFilename()
        {
            var sb = new StringBuilder();
            sb.Append(this.FullPath);
            // The backslash separator is hard coded instead of using Path.Combine, so the path is
            // built Windows style.
            sb.Append(@"\");
            sb.Append(this.baseFileName);
            sb.Append(".");
            sb.Append(this.GetNextRotationLabel());
            sb.Append(Extension);
            return sb.ToString();
        }

        /// <summary>
        ///     Get the next rotation count.
        /// </summary>
        /// <returns>Rotation count</returns>
        private string GetNextRotationLabel()
        {
            this.currentRotationCount++;
            return this.currentRotationCount.ToString("D4");
        }
    }
}
