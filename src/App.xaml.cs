/*
 * Enforces a single running instance at startup by counting processes named "SolvaTo". When only
 * this process exists, it opens the main window. Otherwise it locates the existing window by its
 * title, restores it and brings it forward, then shuts this instance down without showing any
 * window.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Diagnostics;
using System.Threading;

namespace MSeriesControllerGUI
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);
        [DllImport("User32.dll", SetLastError = true)]
        static extern IntPtr FindWindow([MarshalAs(UnmanagedType.LPStr)] String lpClassName, [MarshalAs(UnmanagedType.LPStr)] String lpWindowName);

        [STAThread]
        private void Custom_Application_Startup(object sender, StartupEventArgs e)
        {
            Console.WriteLine("Attempting to start MSeries app");
            // The check passes only on exactly one match, which is this process itself; zero or
            // several matches both take the else branch.
            if (Process.GetProcessesByName("SolvaTo").Length == 1)
            {
                Console.WriteLine("We're the only instance! App now starting");
                var mainWindow = new MainWindow();
                mainWindow.Show();
            }
            else
            { 
                Console.WriteLine("Instance of MSeries app already running!");
                Console.WriteLine("Bringing other window instance to the front");

                // A null class name lets any window class match, so only the exact title decides;
                // when no window matches, the handle is zero.
                IntPtr handle = FindWindow(null, "FENSANIA M-Series"); // Find window given string lpWindowName (window title)

                Console.WriteLine("Handle to other window address: " + handle.ToString());
                // A command value of 1 is the Win32 normal-show command, which restores a
                // minimized window before it is raised.
                Console.WriteLine("ShowWindow: " + ShowWindow(handle,1).ToString());
                Console.WriteLine("SetForegroundWindow: " + SetForegroundWindow(handle).ToString());
                Thread.Sleep(1000);
                Application.Current.Shutdown();
            }
        }
    }
}
