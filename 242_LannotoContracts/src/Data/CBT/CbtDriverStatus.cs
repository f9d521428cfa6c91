namespace Lannoto.Contracts.Data.CBT
{
    using System;

    /// <summary>
    ///     Value to store the status of a CBT driver
    /// </summary>
    public class CbtDriverStatus
    {
        /// <summary>
        ///     Whether or not we should immediately reboot (true), or allow the snapshot to continue (false).
        /// </summary>
        public bool RebootRequired { get; set; }

        /// <summary>
        ///     Date of the install
        /// </summary>
        public DateTime InstallDateTime { get; set; }
    }
}
