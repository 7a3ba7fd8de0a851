/*
 * Runs once when this assembly's module loads, ahead of its other code, to start the Windows App
 * SDK runtime.
 */
using Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS;
using System.Runtime.CompilerServices;

namespace Microsoft.Windows.ApplicationModel.WindowsAppRuntime.Common;

internal class AutoInitialize
{
    [ModuleInitializer]
    internal static void InitializeWindowsAppSDK() => global::Microsoft.Windows.Foundation.UndockedRegFreeWinRTCS.AutoInitialize.AccessWindowsAppSDK();
}
