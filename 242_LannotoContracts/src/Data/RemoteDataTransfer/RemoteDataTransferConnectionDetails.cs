/*
 * Holds the settings for a remote binary transfer channel. The constructor fills in fixed defaults
 * for address, port, channel name, buffer sizes and four five-minute timeouts, then calls
 * LoadFromConfigFile, which can override only those timeouts from the first line of a file under
 * ProgramData. ToString writes every setting on its own line for logging.
 */
using System;
using System.IO;

namespace Lannoto.Contracts.Data.RemoteDataTransfer
{
    public class RemoteDataTransferConnectionDetails
    {
        //-------------------------------------------------------------------------------------------------
        // Default constructor
        //-------------------------------------------------------------------------------------------------
        public RemoteDataTransferConnectionDetails()
        {
            MaxOutputDelay = new TimeSpan(0, 0, 30);
            ConnectionBufferSize = 256192;
            MaxReceivedMessageSize = 10485760L;
            MaxBufferSize = 4194304;
            StreamedTransfer = true;
			ThreadPoolBlockSize = 4194304;
			WcfChannelName = "RemoteBinaryTransferServiceV5";
			Port = "35109";
			ServerAddress = "localhost";
            OpenTimeout = new TimeSpan(0, 5, 0);
            CloseTimeout = new TimeSpan(0, 5, 0);
            SendTimeout = new TimeSpan(0, 5, 0);
            ReceiveTimeout = new TimeSpan(0, 5, 0);

            // This must run after the defaults above: it only overwrites the four timeouts, and if
            // the file is missing, empty or unreadable the defaults stay in place.
            LoadFromConfigFile();
        }
        //-------------------------------------------------------------------------------------------------
        public void LoadFromConfigFile()
        {
            // Every failure is caught here, including a missing directory or a non-numeric line,
            // so this method never makes construction throw.
            try
            {
                if (File.Exists("C:\\ProgramData\\Lannoto\\LannotoBackupProfile\\CustomTimeouts.dat"))
                {
                    using (var sr = File.OpenText("C:\\ProgramData\\Lannoto\\LannotoBackupProfile\\CustomTimeouts.dat"))
                    {
                        var timeout = sr.ReadLine();

                        // An empty file makes ReadLine return null, so the method exits and keeps
                        // the current timeouts.
                        if (timeout == null) { return; }

                        // The first line is read as a whole number of minutes, so "10" gives
                        // 00:10:00 for all four timeouts below. Text such as "ten", or an empty
                        // line, throws and jumps to the catch block before any timeout changes.
                        var newTimeout =
                            Int32.Parse(timeout);

                        OpenTimeout = new TimeSpan(0, newTimeout, 0);
                        ReceiveTimeout = new TimeSpan(0, newTimeout, 0);
                        SendTimeout = new TimeSpan(0, newTimeout, 0);
                        CloseTimeout = new TimeSpan(0, newTimeout, 0);

                        // CreateText overwrites the log on every load. If this write fails, the
                        // timeouts are already applied and the catch block then logs that error
                        // instead.
                        using (var logsr = File.CreateText("C:\\ProgramData\\Lannoto\\LannotoBackupProfile\\CustomTimeouts_ErrorLog.dat"))
                        {
                            logsr.WriteLine("Loaded Custom Timeouts: " + newTimeout.ToString());
                        }
                    }
                }
            } catch(Exception ex)
            {
                try
                {
                    // Overwrites the same log file with the exception message; a failure here is
                    // swallowed as well.
                    using (var sr = File.CreateText("C:\\ProgramData\\Lannoto\\LannotoBackupProfile\\CustomTimeouts_ErrorLog.dat"))
                    {
                        sr.WriteLine(ex.Message);
                    }
                }
                catch (Exception) { }
            }
        }

        //-------------------------------------------------------------------------------------------------
        public override string ToString()
        {
            var details = "--- RemoteDataTransferConnectionDetails ---\r\n\r\n";
            try
            {
                // Logging stuff that might be null - we can't format the whole thing as otherwise if anything throws and errors the entire thing throws and errors.
                details += "ServerAddress = " + this.ServerAddress + "\r\n";
                details += "Port = " + this.Port + "\r\n";
                details += "WcfChannelName = " + this.WcfChannelName + "\r\n";
                details += "ThreadPoolBlockSize = " + this.ThreadPoolBlockSize.ToString() + "\r\n";
                details += "StreamedTransfer = " + this.StreamedTransfer.ToString() + "\r\n";
                details += "MaxBufferSize = " + this.MaxBufferSize.ToString() + "\r\n";
                details += "MaxReceivedMessageSize = " + this.MaxReceivedMessageSize.ToString() + "\r\n";
                details += "ConnectionBufferSize = " + this.ConnectionBufferSize.ToString() + "\r\n";
                details += "MaxOutputDelay = " + this.MaxOutputDelay.ToString() + "\r\n";
                details += "OpenTimeout = " + this.OpenTimeout.ToString() + "\r\n";
                details += "CloseTimeout = " + this.CloseTimeout.ToString() + "\r\n";
                details += "SendTimeout = " + this.SendTimeout.ToString() + "\r\n";
                details += "ReceiveTimeout = " + this.ReceiveTimeout.ToString() + "\r\n";
            }
            catch (Exception ex)
            {
                // On failure the partly built text is dropped and only this message is returned.
                return "\r\nCannot convert RemoteDataTransferConnectionDetails to string: " + ex.Message;
            }

            return details + "\r\n\r\n";
        }

        public string ServerAddress { get; set; }

        public string Port { get; set; }

        public string WcfChannelName { get; set; }

        public int ThreadPoolBlockSize { get; set; }

        public bool StreamedTransfer { get; set; }

        public int MaxBufferSize { get; set; }

        public long MaxReceivedMessageSize { get; set; }

        public int ConnectionBufferSize { get; set; }

        public TimeSpan MaxOutputDelay { get; set; }

        public TimeSpan OpenTimeout { get; set; }

        public TimeSpan CloseTimeout { get; set; }

        public TimeSpan SendTimeout { get; set; }

        public TimeSpan ReceiveTimeout { get; set; }
    }
}
