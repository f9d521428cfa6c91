namespace Lannoto.Extensions.CbtDeploy
{
    using System.Runtime.InteropServices;
    using System.Text;

    /// <summary>
    /// Library providing helper functions for querying available driver altitudes.
    /// </summary>
    public class FilterToolsWrapper
    {
        /// <summary>
        /// Checks if a given altitude is free to use.
        /// </summary>
        /// <param name="altitudeToCheck">Altitude value to check</param>
        /// <param name="tchDriversAltitudes">[in] All allowed altitudes. DWORD values are separated by NULL, with an additional NULL after the last entry.</param>
        /// <param name="bufferSize">buffer length</param>
        /// <returns>true if the given altitude is free, otherwise false.</returns>
        [DllImport("FilterTools.dll", EntryPoint = "IsDriverAltitudeAvailable", CharSet = CharSet.Unicode)]
        public static extern bool IsDriverAltitudeAvailable(int altitudeToCheck, [MarshalAs(UnmanagedType.LPWStr)] StringBuilder tchDriversAltitudes, int bufferSize);
    }
}
