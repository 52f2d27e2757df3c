/*
 * Starts the Windows Forms application unless another process with the same name is already
 * running. In that case it brings that process's main window to the front, restoring it first if
 * minimized, and exits without opening Form1.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;

namespace MobiBackupManagerWin
{
    static class Program
    {     
        /// <summary>
        /// These are show-window command values for ShowWindowAsync, and only SW_RESTORE is used
        /// here.
        /// </summary>
        const int SW_HIDE = 0;
        const int SW_SHOWNORMAL = 1;
        const int SW_SHOWMINIMIZED = 2;
        const int SW_SHOWMAXIMIZED = 3;
        const int SW_SHOWNOACTIVATE = 4;
        const int SW_RESTORE = 9;
        const int SW_SHOWDEFAULT = 10;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindowAsync(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);
    
        /// <summary>
        /// Der Haupteinstiegspunkt für die Anwendung.
        /// </summary>
        [STAThread]
        static void Main()
        {
            string ProgramName = System.Diagnostics.Process.GetCurrentProcess().ProcessName;    
            // Processes are matched by name, so the result includes the current process and any
            // other process with the same executable name.
            System.Diagnostics.Process[] apps = System.Diagnostics.Process.GetProcessesByName(ProgramName);
            
            if (apps.Length > 1)
            {                                
                System.Diagnostics.Process app = System.Diagnostics.Process.GetCurrentProcess();
                
                int i = 0;
                // The array holds the current process too. If it sits at index 0, index 1 is taken
                // instead, so the chosen entry is always another instance.
                if (apps[0].Id == app.Id) i = 1;
                
                IntPtr mWnd = apps[i].MainWindowHandle;
                // A minimized window is restored before it is brought to the foreground.
                if (IsIconic(mWnd)) ShowWindowAsync(mWnd, SW_RESTORE);
                SetForegroundWindow(mWnd);
                return;
            }           
                                
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new Form1());
        }
    }
}
