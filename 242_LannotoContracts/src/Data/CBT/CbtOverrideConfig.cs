namespace Lannoto.Contracts.Data.CBT
{
    /// <summary>
    ///     Overrides which as set by the user to configure the agent behaviour.
    /// </summary>
    public class CbtOverrideConfig
    {
        /// <summary>
        ///     The customer's email address used when contacting the sales personnel.
        /// </summary>
        public string CustomerEmail { get; set; }

        /// <summary>
        ///     Whether or not we keep tracking information for each snapshot, should be set to false if you want to conserve disk
        ///     space.
        /// </summary>
        /// <remarks>This is used as part of the Agent's troubleshooting mechanism.</remarks>
        public bool CbtTrackingLog { get; set; }
    }
}
