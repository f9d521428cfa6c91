/*
 * Extends the data-transfer descriptor with the state a single running process needs: its process
 * type, logic object, pipe descriptors, backup-server factory, internal timestamps and control
 * flags. The constructor fills the collection and property objects so callers can use them without
 * null checks. ToString produces a multi-line dump for logs and then appends the base descriptor's
 * text.
 */
namespace Lannoto.Providers.V6DT
{
    using Contracts.BackupServer;
    using Contracts.Data.DataTransfer;
    using Base.IO;
    using Pipes;
    using ProcessLogic;
    using System;
    using System.Collections.Generic;

    class ProcessDescriptor : DataTransferDescriptor
    {
        public ProcessProperties.ProcessType ProcessType { get; set; }
        public BaseProcessLogic ProcessLogic { get; set; }
        public List<PipeDescriptor> PipeDescriptors { get; set; }
        public IBackupServerProviderFactory BackupServerProviderFactory;
        public ProcessProperties.InternalTimestamps InternalTimestamps { get; set; }
        
        public ProcessProperties.Control Control { get; set; }

        public ProcessDescriptor()
            : base()
        {
            // FileNames and FileSizes are base-class members, and they are created here as well so
            // that every process descriptor starts with them non-null.
            this.PipeDescriptors = new List<PipeDescriptor>();
            this.FileNames = new DataTransferProperties.FileNames();
            this.FileSizes = new DataTransferProperties.FileSizes();
            this.InternalTimestamps = new ProcessProperties.InternalTimestamps();
            this.Control = new ProcessProperties.Control();
        }

        public override string ToString()
        {
            string result = "\r\n\r\n\r\n--- PROCESS DESCRIPTOR ---\r\n\r\n";

            result += "Process type = " + this.ProcessType.ToString() + "\r\n";

            // Any exception while formatting pipes or timestamps is caught, and its message is
            // added to the output. The dump is therefore returned partial rather than failing the
            // logging call.
            try
            {
                result += "Pipe count = " + (this.PipeDescriptors == null ? "null" : this.PipeDescriptors.Count.ToString(System.Globalization.CultureInfo.InvariantCulture)) + "\r\n\r\n";
                if (this.PipeDescriptors != null)
                {
                    foreach (PipeDescriptor pipeDescriptor in this.PipeDescriptors)
                    {
                        // Null entries in the list add just a line break.
                        result += pipeDescriptor?.ToString() + "\r\n";
                    }
                }

                // The FILETIME is converted to a DateTime for display.
                result += "InternalTimestamps.ReaderSourceTime = " + FileTime.FileTime2DateTime(this.InternalTimestamps.ReaderSourceTime).ToString() + "\r\n";
                // A null nullable timestamp prints as an empty string.
                result += "InternalTimestamps.RestoreLatestTimestamp = " + this.InternalTimestamps.RestoreLatestTimestamp.ToString() + "\r\n";
            }
            catch (Exception e)
            {
                result += "\r\nCannot convert Process Descriptor to string: " + e.Message + " \r\n";
            }

            return result + "\r\n" + base.ToString();
        }
    }
}
