/*
 * Drives a native process monitor in OWExplorerLauncher.dll. StartMonitor loads the library,
 * passes a log folder when one is given and starts monitoring, and StopMonitor stops it.
 */
using System;
using System.Runtime.InteropServices;

namespace LorreTo
{
    sealed class ProcessPerformanceManager
    {
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern IntPtr LoadLibrary(string lpFileName);

        [DllImport("OWExplorerLauncher.dll", CharSet = CharSet.Unicode)]
        static extern void StartProcessMontior();

        [DllImport("OWExplorerLauncher.dll", CharSet = CharSet.Unicode)]
        static extern void StopProcessMontior();

        [DllImport("OWExplorerLauncher.dll", CharSet = CharSet.Unicode)]
        static extern int SetLogFilePath(
            [MarshalAs(UnmanagedType.LPWStr)] string logFolder);

        public static void StartMonitor(string logFolder = "")
        {
            // The module is loaded by name first so the DllImport entries below can use it; the
            // returned handle is neither kept nor checked.
            LoadLibrary("OWExplorerLauncher.dll");

            UpdateLogFolderPath(logFolder);

            StartProcessMontior();
        }

        public static void StopMonitor()
        {
            // Any exception, such as a missing library or export, is swallowed, so stopping never
            // throws.
            try
            {
                StopProcessMontior();
            }
            catch
            {

            }
        }

        private static void UpdateLogFolderPath(string logFolder)
        {
            try
            {
                // A null or empty folder skips the native call, and the status returned by
                // SetLogFilePath is ignored.
                if (!string.IsNullOrEmpty(logFolder))
                    SetLogFilePath(logFolder);
            }
            catch
            {

            }
        }

    }
}
