/*
 * Exposes one native export from FilterTools.dll that takes an altitude, a Unicode string buffer
 * and its size, and returns a bool.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Lannoto.Providers.HyperCbt.Helpers
{
    public class FilterToolsWrapper
    {
        [DllImport("FilterTools.dll", CharSet = CharSet.Unicode, EntryPoint = "IsDriverAltitudeAvailable")]
        public static extern bool IsDriverAltitudeAvailable(int altitudeToCheck,[MarshalAs(UnmanagedType.LPWStr)] StringBuilder tchDriversAltitudes, int bufferSize);
    }
}
