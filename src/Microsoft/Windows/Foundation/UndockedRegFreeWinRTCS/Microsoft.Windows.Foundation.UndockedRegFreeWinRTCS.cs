/*
 * Declares a P/Invoke to WindowsAppRuntime_EnsureIsLoaded in Microsoft.WindowsAppRuntime.dll,
 * which returns an int status. ExactSpelling stops the runtime from probing A/W-suffixed names.
 */
using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS
{
    internal static class NativeMethods
    {
        [DllImport(
            "Microsoft.WindowsAppRuntime.dll",
            EntryPoint = "WindowsAppRuntime_EnsureIsLoaded",
            SetLastError = false,
            ExactSpelling = true,
            CharSet = CharSet.Unicode)]
        internal static extern int WindowsAppRuntime_EnsureIsLoaded();
    }
}
