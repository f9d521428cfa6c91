namespace Lannoto.Contracts.Data.CBT
{
    /// <summary>
    ///     Stealth Mode state.
    /// </summary>
    public class CbtStealthMode
    {
        /// <summary>
        ///     Whether stealth mode is enabled (true) or disabled (false).
        /// </summary>
        public static bool Enabled = false;
    }
}
