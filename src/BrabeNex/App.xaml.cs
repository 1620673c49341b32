/*
 * Starts the updater window from its command line. `--auto` turns on automatic mode and `--target`
 * names the folder to update. Without `--target`, the folder is the program's own folder with any
 * trailing slash or backslash removed.
 */
using System;
using System.IO;
using System.Windows;

namespace JalteVex
{
    public partial class App : Application
    {
        // BRAVANIA_Guncelle.exe [--auto] [--target "dir"]: QuaneNix passes its own folder; the shortcuts pass nothing
        private void App_Startup(object sender, StartupEventArgs e)
        {
            bool autoMode = false;
            string targetDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            for (int i = 0; i < e.Args.Length; i++)
            {
                if (string.Equals(e.Args[i], "--auto", StringComparison.OrdinalIgnoreCase))
                {
                    autoMode = true;
                }
                else if (string.Equals(e.Args[i], "--target", StringComparison.OrdinalIgnoreCase) && i + 1 < e.Args.Length)
                {
                    // The `++i` consumes the folder argument so the loop does not test it as a
                    // flag, and surrounding quotes are stripped. A `--target` given as the last
                    // argument is ignored.
                    targetDir = e.Args[++i].Trim('"');
                }
            }

            new UpdaterWindow(autoMode, targetDir).Show();
        }
    }
}
