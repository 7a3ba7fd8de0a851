/*
 * Publishes the app's base directory and process id as environment variables, then asks the native
 * runtime to load.
 */
using System.Globalization;

namespace Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;

internal class AutoInitialize
{
    internal static void AccessWindowsAppSDK()
    {
        Environment.SetEnvironmentVariable(
            "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY",
            AppContext.BaseDirectory);
        Environment.SetEnvironmentVariable(
            "MICROSOFT_WINDOWSAPPRUNTIME_BASE_DIRECTORY_PID",
            Environment.ProcessId.ToString(CultureInfo.InvariantCulture));
        NativeMethods.WindowsAppRuntime_EnsureIsLoaded();
    }
}
