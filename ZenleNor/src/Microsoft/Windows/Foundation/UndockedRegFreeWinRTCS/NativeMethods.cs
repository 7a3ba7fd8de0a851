using System.Runtime.InteropServices;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal static class NativeMethods
{
    /// <summary>
    /// Does nothing but load the Windows App SDK runtime beside the app.
    /// </summary>
    [DllImport("Microsoft.WindowsAppRuntime.dll", ExactSpelling = true)]
    internal static extern int WindowsAppRuntime_EnsureIsLoaded();
}
