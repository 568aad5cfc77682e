using System.Runtime.InteropServices;

namespace DorsaNia.mHome.Api
{
    /// <summary>
    /// Wraps the Windows multimedia timer; the value is milliseconds since system start and wraps
    /// around.
    /// </summary>
    internal class HiPrecisionTimer
    {
        /// <summary>
        /// Very high-resolution timer, part of WINMM.DLL
        /// </summary>
        [DllImport("Winmm.dll")]
        public static extern int timeGetTime();
    }
}
