using System;
using System.Runtime.Serialization;
using System.Text;

namespace Lannoto.Vmb.SharedContracts.Data.Config
{
    [DataContract]
    public class ServerBackupLocation : BackupLocation
    {
        [DataMember]
        public UserAccountCredential Credential { get; set; }

        [DataMember]
        public string ServerAddress { get; set; }

        [IgnoreDataMember]
        public int ControlPort
        {
            // Only the nullable fields are serialized. Data that lacks them reads back as the
            // defaults 36001 and 36000.
            get => ControlPortV9 ?? 36001;
            set => ControlPortV9 = value;
        }

        [IgnoreDataMember]
        public int DataPort
        {
            get => DataPortV9 ?? 36000;
            set => DataPortV9 = value;
        }

        /// <summary>
        /// This field is private but still serialized, because DataContract serialization includes
        /// private members marked with DataMember.
        /// </summary>
        [DataMember]
        private int? ControlPortV9 { get; set; }

        [DataMember]
        private int? DataPortV9 { get; set; }

        [DataMember]
        public int? ReplicationDataPort { get; set; }

        [DataMember]
        public int SeedingThreshold { get; set; }

        [DataMember]
        public ServerBackupLocationType ServerType { get; set; }

        [DataMember]
        public string RealmFolderPath { get; set; }


        public ServerBackupLocation()
        {
            LocationType = LocationType.Server;
            ServerType = ServerBackupLocationType.None;

            ControlPort = 36001;
            DataPort = 36000;

            SeedingThreshold = 0;
        }

        /// <summary>
        /// Builds a text block for logging that shows the user name but leaves out the password.
        /// </summary>
        public string GetDetailsForLogging()
        {
            const string Newline = "\r\n";
            var sb = new StringBuilder("--- ServerBackupLocation ---" + Newline + Newline);
            try
            {
                sb.Append("ServerAddress = " + ServerAddress + Newline);
                if (Credential != null)
                {
                    sb.Append("Credential Username = " + Credential.Username + Newline);
                }
                else
                {
                    sb.Append("Credential = " + "null" + Newline);
                }

                sb.Append("ControlPort = " + ControlPort.ToString() + Newline);
                sb.Append("DataPort = " + DataPort.ToString() + Newline);
                // An empty ReplicationDataPort prints as an empty value.
                sb.Append("ReplicationDataPort = " + ReplicationDataPort.ToString() + Newline);
                sb.Append("SeedingThreshold = " + SeedingThreshold.ToString() + Newline);
            }
            catch (Exception ex)
            {
                // If building the text fails, none of the partial output is returned, only the
                // error message.
                return Newline + "Cannot convert RemoteDataTransferConnectionDetails to string: " + ex.Message;
            }

            sb.Append(Newline + Newline);
            return sb.ToString();
        }

        public override string ToString()
        {
            return ServerAddress;
        }

        public override bool IsLannotoShared()
        {
            // A server location location is not a networking drive visible to windows that Lannoto could use.
            return false;
        }

        /// <summary>
        /// Sets the server address for the server backup location. No validation is performed to check whether the
        /// address input is valid pr not - only a null and empty check is performed.
        /// </summary>
        /// <param name="serverAddress">Server IP address or host name (FQDN).</param>
        /// <exception cref="ArgumentNullException">Thrown when the serverAddress is null or empty.</exception>
        public void SetServerAddress(string serverAddress)
        {
            // Checks only for null or empty; the format of the address is not checked.
            if (string.IsNullOrEmpty(serverAddress))
            {
                throw new ArgumentNullException(nameof(serverAddress));
            }
            ServerAddress = serverAddress;
        }
    }
}
