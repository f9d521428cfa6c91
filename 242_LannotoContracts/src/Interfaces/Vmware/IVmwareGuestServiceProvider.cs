using Lannoto.Vmb.SharedContracts.Data.Config;
using System;

namespace Lannoto.Contracts.Interfaces.Vmware
{
    /// <summary>
    /// Callback for InitialzeServiceOnGuestAsync
    /// </summary>
    /// <param name="Success">Success or failure</param>
    /// <param name="ex">Exception (if applicable)</param>
    /// <param name="guid">Per call identifier - same as passed to InitializeServiceOnGuestAsync</param>
    /// <param name="hostID">Host ID of the service</param>
    /// <param name="virtualMachine">Virtual machine of the guest</param>
    public delegate void InitializeServiceCallbackDelegate(Boolean Success, Exception ex, String guid, String hostID, VirtualMachineBase virtualMachine);

    /// <summary>
    /// Installs or starts the helper service inside a guest using guest credentials.
    /// </summary>
    public interface IVmwareGuestServiceProvider
    {
        /// <summary>
        /// Asynchronously initialises the service on the guest
        /// </summary>
        /// <param name="guestDomain">Guest domain</param>
        /// <param name="guestUsername">Guest username</param>
        /// <param name="guestPassword">Guest password</param>
        /// <param name="guid">Per call identifier</param>
        /// <param name="callback">Callback delegate</param>
        void InitializeServiceOnGuestAsync(String guestDomain, String guestUsername, String guestPassword, String guid, InitializeServiceCallbackDelegate callback);

        /// <summary>
        /// Synchronously initialises the service on the guest
        /// </summary>
        /// <param name="guestDomain">Guest domain</param>
        /// <param name="guestUsername">Guest username</param>
        /// <param name="guestPassword">Guest password</param>
        void InitializeServiceOnGuest(String guestDomain, String guestUsername, String guestPassword);
    }
}
