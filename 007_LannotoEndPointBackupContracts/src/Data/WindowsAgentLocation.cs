/*
 * Backup location in the form the Windows agent uses, built from local, network or Azure location
 * details. Setting Path or CloudLocationDetails also sets LocationType, so the order of
 * assignments decides the final type. The Network properties read and write through
 * NetworkCredentials.
 */
using Lannoto.WindowsAgent.Contracts.Data;
using Lannoto.WindowsAgent.Contracts.Data.Controllers;
using Lannoto.WindowsAgent.Contracts.Data.Locations;
using Lannoto.WindowsAgent.Contracts.Interfaces;
using System;

namespace Lannoto.EndPointBackup.Contracts.Data
{
    public class WindowsAgentLocation : LocationDetails, ILocationDetails
    {
        public WindowsAgentLocation(CloudLocationDetails cloudDetails) : base()
        {
            this.CloudLocationDetails = cloudDetails;
        }

        /// <summary>
        /// Dispatches on the runtime type. LocationDetails copies path, type and credentials, and
        /// the two Azure types are converted to cloud details. Any other type throws
        /// NotSupportedException.
        /// </summary>
        public WindowsAgentLocation(BaseLocation locationDetails)
        {
            if (locationDetails is LocationDetails location)
            {
                this.SetupLocation(location);
            }
            else if (locationDetails is AzureLocationDetails azureLocation )
            {
                this.CloudLocationDetails = azureLocation.ToWindowsAgentCloudLocation();
            }
            else if (locationDetails is AzureSasLocationDetails sasLocation)
            {
                this.CloudLocationDetails = sasLocation.ToWindowsAgentCloudLocation();
            }
            else
            {
                throw new NotSupportedException($"Type {locationDetails.GetType()} is not supported.");
            }
        }

        public WindowsAgentLocation(LocationDetails locationDetails)
        {
            this.SetupLocation(locationDetails);
        }

        /// <summary>
        /// Path is assigned first and its setter infers LocationType, then the source's
        /// LocationType overwrites that guess. The credentials are the same object as the source's,
        /// so the Network properties change the source's credentials too.
        /// </summary>
        private void SetupLocation(LocationDetails location)
        {
            this.Path = location.Path;
            this.LocationType = location.LocationType;
            this.NetworkCredentials = location.NetworkCredentials;
        }

        private string path;
        /// <summary>
        /// This Path hides the base LocationDetails.Path and has its own field, which stays null
        /// until assigned.
        /// </summary>
        public string Path
        {
            get { return path; }
            set
            {
                // The value must be non-null, since IndexOf is called on it. A path starting with
                // two backslashes, such as \\server\share, gives UNC; D:\Backups or any other
                // value gives LocalOrRemovable.
                path = value;

                if (path.IndexOf("\\\\") == 0)
                {
                    this.LocationType = LocationType.UNC;
                } else
                {
                    this.LocationType = LocationType.LocalOrRemovable;
                }
            }
        }

        public string NetworkDomain
        {
            get
            {
                return this.NetworkCredentials.Domain;
            }
            set
            {
                this.NetworkCredentials.Domain = value;
            }
        }
        public string NetworkUsername
        {
            get
            {
                return this.NetworkCredentials.Username;
            }
            set
            {
                this.NetworkCredentials.Username = value;
            }
        }
        public string NetworkPassword
        {
            get
            {
                return this.NetworkCredentials.Password;
            }
            set
            {
                this.NetworkCredentials.Password = value;
            }
        }

        private CloudLocationDetails cloudDetails;
        public CloudLocationDetails CloudLocationDetails
        {
            get
            {
                return this.cloudDetails;
            }
            // Assigning any value, including null, switches LocationType to
            // LannotoSecureOffsiteData.
            set
            {
                this.cloudDetails = value;
                this.LocationType = LocationType.LannotoSecureOffsiteData;
            }
        }

        /// <summary>
        /// Wraps the connection string and location ID in an AzureLocation and builds the location
        /// from it.
        /// </summary>
        public static WindowsAgentLocation CreateLocationFromConnString(string connectionString, string backupLocationId)
        {
            return new WindowsAgentLocation(new AzureLocation(connectionString, backupLocationId));
        }
    }
}
