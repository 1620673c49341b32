/*
 * Installs the application by extracting a zip archive embedded as a manifest resource into a
 * target folder, either silently from the command line or through a Windows Forms dialog. Main
 * reads the arguments and then either calls InstallSilently or runs SetupWizardForm, whose install
 * button repeats the same steps on a worker thread and reports progress. Both paths first kill
 * running processes that have the main executable's name, create the folder, extract each entry
 * through ExtractEntryNeverLocking, and then call CreateAppShortcuts, which builds .lnk files via
 * CreateShortcut. Only the dialog path also writes or removes the per-user Run registry value and
 * can start the program afterwards.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BRAVANIASetup
{
    /// <summary>
    /// Entry point that chooses between the silent install and the wizard dialog.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Windows Forms and the COM-based folder dialog and shortcut creation need a
        /// single-threaded apartment on this thread.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            bool silentMode = false;
            // Per-user default folder; the form computes the same path again for its text box, so
            // a change here has to be made there as well.
            string installDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BRAVANIA Encoder");

            // Switches match case-insensitively with either a "--" or "/" prefix, in any order,
            // and unknown arguments are ignored; for example "/dir C:\X --silent" installs
            // silently into C:\X.
            for (int i = 0; i < args.Length; i++)
            {
                if (string.Equals(args[i], "--silent", StringComparison.OrdinalIgnoreCase) || string.Equals(args[i], "/silent", StringComparison.OrdinalIgnoreCase))
                {
                    silentMode = true;
                }
                else if (string.Equals(args[i], "--dir", StringComparison.OrdinalIgnoreCase) || string.Equals(args[i], "/dir", StringComparison.OrdinalIgnoreCase))
                {
                    // A --dir given as the last argument with no value is ignored and the default
                    // stays; ++i consumes the value so it is not read again as a switch, and Trim
                    // strips quotes from both ends.
                    if (i + 1 < args.Length)
                    {
                        installDir = args[++i].Trim('\"');
                    }
                }
            }

            // The silent path returns before any UI setup and reports failure only through
            // Environment.ExitCode.
            if (silentMode)
            {
                SetupWizardForm.InstallSilently(installDir);
                return;
            }

            // Visual styles must be enabled before the first control is created, which is why this
            // precedes constructing the form.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new SetupWizardForm());
        }
    }

    /// <summary>
    /// Dialog whose constructor builds all controls once; BtnInstall_Click later reads the folder
    /// text box and the four check boxes and drives the status label and progress bar.
    /// </summary>
    public sealed class SetupWizardForm : Form
    {
        private readonly TextBox _txtInstallDir;
        private readonly CheckBox _chkDesktopShortcut;
        private readonly CheckBox _chkStartMenuShortcut;
        private readonly CheckBox _chkAutoStartWindows;
        private readonly CheckBox _chkLaunchAfterInstall;
        private readonly ProgressBar _progressBar;
        private readonly Label _lblStatus;
        private readonly Button _btnInstall;
        private readonly Button _btnClose;

        public SetupWizardForm()
        {
            Text = "BRAVANIA ENCODER - Kurulum Sihirbazı (v1.4)";
            Size = new System.Drawing.Size(580, 445);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = System.Drawing.Color.FromArgb(241, 245, 249);
            Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Regular);

            // If the icon cannot be extracted, the exception is swallowed and the form keeps its
            // default icon.
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // Header
            Panel headerPanel = new Panel { Dock = DockStyle.Top, Height = 82 };
            // Runs on every repaint of the header; the brush and fonts are created and disposed
            // within each call through using declarations.
            headerPanel.Paint += (_, e) =>
            {
                using var gradient = new System.Drawing.Drawing2D.LinearGradientBrush(
                    headerPanel.ClientRectangle, System.Drawing.Color.FromArgb(153, 27, 27), System.Drawing.Color.FromArgb(30, 58, 138), System.Drawing.Drawing2D.LinearGradientMode.Horizontal);
                e.Graphics.FillRectangle(gradient, headerPanel.ClientRectangle);
                
                using var titleFont = new System.Drawing.Font("Segoe UI", 18f, System.Drawing.FontStyle.Bold);
                using var subtitleFont = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Regular);
                e.Graphics.DrawString("BRAVANIA ENCODER KURULUM SİHİRBAZI", titleFont, System.Drawing.Brushes.White, 20f, 14f);
                e.Graphics.DrawString("Shoutcast v1/v2, Icecast v2 & BRAVANIACast Canlı Yayın Sistemi", subtitleFont, System.Drawing.Brushes.LightGray, 22f, 48f);
            };
            Controls.Add(headerPanel);

            // Config GroupBox
            Panel configPanel = new Panel { Location = new System.Drawing.Point(18, 96), Size = new System.Drawing.Size(528, 240), BackColor = System.Drawing.Color.White, BorderStyle = BorderStyle.FixedSingle };
            
            Label lblDir = new Label { Text = "Kurulum Klasörü (.NET veya ek yazılım gerektirmez, tüm kütüphaneler dahildir):", Location = new System.Drawing.Point(16, 14), Size = new System.Drawing.Size(495, 20), Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(30, 41, 59) };
            configPanel.Controls.Add(lblDir);

            // Main does not pass a --dir value into the form, so the wizard always starts with
            // this path in the text box.
            string defaultInstallDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "BRAVANIA Encoder");
            _txtInstallDir = new TextBox { Text = defaultInstallDir, Location = new System.Drawing.Point(16, 40), Size = new System.Drawing.Size(405, 27), Font = new System.Drawing.Font("Segoe UI", 9.5f) };
            configPanel.Controls.Add(_txtInstallDir);

            Button btnBrowse = new Button { Text = "Gözat...", Location = new System.Drawing.Point(428, 38), Size = new System.Drawing.Size(82, 29), BackColor = System.Drawing.Color.FromArgb(226, 232, 240), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            btnBrowse.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(203, 213, 225);
            btnBrowse.Click += BtnBrowse_Click;
            configPanel.Controls.Add(btnBrowse);

            _chkDesktopShortcut = new CheckBox { Text = "Masaüstüne 'BRAVANIA ENCODER' ve 'BRAVANIA ENCODER Güncelle' kısayollarını oluştur", Checked = true, Location = new System.Drawing.Point(18, 82), Size = new System.Drawing.Size(495, 24), Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(15, 23, 42) };
            configPanel.Controls.Add(_chkDesktopShortcut);

            _chkStartMenuShortcut = new CheckBox { Text = "Başlat Menüsüne 'BRAVANIA ENCODER' ve 'Güncelleme' kısayollarını ekle", Checked = true, Location = new System.Drawing.Point(18, 110), Size = new System.Drawing.Size(495, 24) };
            configPanel.Controls.Add(_chkStartMenuShortcut);

            _chkAutoStartWindows = new CheckBox { Text = "Windows açıldığında BRAVANIA ENCODER programını otomatik başlat", Checked = false, Location = new System.Drawing.Point(18, 138), Size = new System.Drawing.Size(480, 24) };
            configPanel.Controls.Add(_chkAutoStartWindows);

            _chkLaunchAfterInstall = new CheckBox { Text = "Kurulum tamamlandığında BRAVANIA ENCODER programını hemen çalıştır", Checked = true, Location = new System.Drawing.Point(18, 166), Size = new System.Drawing.Size(480, 24), Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(22, 101, 52) };
            configPanel.Controls.Add(_chkLaunchAfterInstall);

            _lblStatus = new Label { Text = "Kuruluma hazır. 'KURULUMU BAŞLAT' butonuna tıklayın.", Location = new System.Drawing.Point(16, 196), Size = new System.Drawing.Size(495, 18), Font = new System.Drawing.Font("Segoe UI", 8.5f), ForeColor = System.Drawing.Color.FromArgb(71, 85, 105) };
            configPanel.Controls.Add(_lblStatus);

            // Range 0–100: the install sets 5 while processes are checked, 10 to 90 during
            // extraction, and 100 on success.
            _progressBar = new ProgressBar { Location = new System.Drawing.Point(16, 216), Size = new System.Drawing.Size(494, 14), Minimum = 0, Maximum = 100, Value = 0 };
            configPanel.Controls.Add(_progressBar);

            Controls.Add(configPanel);

            // Action Buttons
            _btnInstall = new Button { Text = "✔ KURULUMU BAŞLAT", Location = new System.Drawing.Point(256, 350), Size = new System.Drawing.Size(185, 38), BackColor = System.Drawing.Color.FromArgb(22, 163, 74), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 10.5f, System.Drawing.FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnInstall.FlatAppearance.BorderSize = 0;
            _btnInstall.Click += BtnInstall_Click;
            Controls.Add(_btnInstall);

            _btnClose = new Button { Text = "İptal / Kapat", Location = new System.Drawing.Point(450, 350), Size = new System.Drawing.Size(96, 38), BackColor = System.Drawing.Color.FromArgb(100, 116, 139), ForeColor = System.Drawing.Color.White, Font = new System.Drawing.Font("Segoe UI", 9.5f, System.Drawing.FontStyle.Bold), FlatStyle = FlatStyle.Flat, Cursor = Cursors.Hand };
            _btnClose.FlatAppearance.BorderSize = 0;
            // This button is disabled while an install runs, so it cannot close the form
            // mid-extraction.
            _btnClose.Click += (_, _) => Close();
            Controls.Add(_btnClose);
        }

        /// <summary>
        /// Opens the folder picker at the current text; cancelling or returning a blank path leaves
        /// the text box unchanged.
        /// </summary>
        private void BtnBrowse_Click(object sender, EventArgs e)
        {
            using var dialog = new FolderBrowserDialog
            {
                Description = "BRAVANIA ENCODER Kurulum Klasörünü Seçin",
                SelectedPath = _txtInstallDir.Text,
                ShowNewFolderButton = true
            };
            if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
            {
                _txtInstallDir.Text = dialog.SelectedPath;
            }
        }

        /// <summary>
        /// Never throws; any failure, including a missing embedded archive, sets the process exit
        /// code to 1, and on success both desktop and Start Menu shortcuts are always requested.
        /// </summary>
        public static void InstallSilently(string targetDir)
        {
            try
            {
                // Çalışan QuaneNix.exe işlemlerini kapat
                foreach (var proc in Process.GetProcessesByName("QuaneNix"))
                {
                    // Errors from killing, such as a process that has already exited, are ignored;
                    // waiting up to two seconds gives the process time to release its files before
                    // they are overwritten.
                    try { proc.Kill(); proc.WaitForExit(2000); } catch { }
                }

                if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

                // Returns null when no resource has exactly this manifest name, which is handled
                // by the else branch below.
                using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRAVANIASetup.payload.zip");
                if (resourceStream != null)
                {
                    using var archive = new ZipArchive(resourceStream, ZipArchiveMode.Read);
                    foreach (var entry in archive.Entries)
                    {
                        // An entry with an empty Name is a directory entry; it is skipped here, so
                        // only folders that contain files get created via GetDirectoryName.
                        if (string.IsNullOrEmpty(entry.Name)) continue;
                        // FullName keeps the entry's relative path, so subfolders in the archive
                        // are reproduced under targetDir.
                        string destFile = Path.Combine(targetDir, entry.FullName);
                        string? destDir = Path.GetDirectoryName(destFile);
                        if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                        // Bypass Win32 file lock issues: rename the old file if extraction fails
                        ExtractEntryNeverLocking(entry, destFile);
                    }

                    // Masaüstü ve Başlat menüsü kısayollarını da sessiz kurulumda oluştur
                    CreateAppShortcuts(targetDir, true, true);
                }
                else Environment.ExitCode = 1;
            }
            catch { Environment.ExitCode = 1; }
        }

        /// <summary>
        /// Tries a plain overwrite first; if that fails for any reason, it renames the existing
        /// file to "&lt;path&gt;.old_&lt;ticks&gt;" and extracts again. The renamed copy is left in
        /// place. A second failure is rethrown as an IOException carrying the entry name, with the
        /// original as inner exception, so the silent path sets exit code 1 and the wizard shows
        /// its error box.
        /// </summary>
        private static void ExtractEntryNeverLocking(ZipArchiveEntry entry, string fullPath)
        {
            try
            {
                entry.ExtractToFile(fullPath, true);
            }
            catch
            {
                // The tick suffix gives each attempt a distinct name, for example "app.dll"
                // becomes "app.dll.old_" followed by the current tick count.
                string oldPath = fullPath + ".old_" + DateTime.Now.Ticks;
                try
                {
                    if (File.Exists(oldPath)) File.Delete(oldPath);
                    if (File.Exists(fullPath)) File.Move(fullPath, oldPath);
                    entry.ExtractToFile(fullPath, true);
                }
                catch (Exception ex) { throw new IOException(entry.FullName + " kurulamadı: " + ex.Message, ex); }
            }
        }



        /// <summary>
        /// Shortcuts to the main executable are created even if that file is missing, while updater
        /// shortcuts are created only if the updater file exists after extraction. Fixed .lnk names
        /// mean a re-install overwrites earlier shortcuts in the user's desktop and Start Menu
        /// Programs folders.
        /// </summary>
        private static void CreateAppShortcuts(string targetDir, bool createDesktop, bool createStartMenu)
        {
            string mainExe = Path.Combine(targetDir, "QuaneNix.exe");
            string updateExe = Path.Combine(targetDir, "BRAVANIA_Guncelle.exe");

            if (createDesktop)
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                CreateShortcut(Path.Combine(desktopPath, "BRAVANIA ENCODER.lnk"), mainExe, targetDir, "BRAVANIA ENCODER - Radyo Canlı Yayın ve RTÜK Kayıt Sistemi");

                if (File.Exists(updateExe))
                    CreateShortcut(Path.Combine(desktopPath, "BRAVANIA ENCODER Güncelle.lnk"), updateExe, targetDir, "BRAVANIA ENCODER - Otomatik Güncelleme Aracı");
            }

            if (createStartMenu)
            {
                string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                CreateShortcut(Path.Combine(startMenuPath, "BRAVANIA ENCODER.lnk"), mainExe, targetDir, "BRAVANIA ENCODER - Radyo Canlı Yayın ve RTÜK Kayıt Sistemi");

                if (File.Exists(updateExe))
                    CreateShortcut(Path.Combine(startMenuPath, "BRAVANIA ENCODER Güncelle.lnk"), updateExe, targetDir, "BRAVANIA ENCODER - Otomatik Güncelleme Aracı");
            }
        }

        /// <summary>
        /// async void so the extraction can be awaited without blocking the UI thread; both buttons
        /// stay disabled until success closes the form or an error re-enables them.
        /// </summary>
        private async void BtnInstall_Click(object sender, EventArgs e)
        {
            // Whitespace-only input becomes empty after Trim and is rejected before any process is
            // killed.
            string targetDir = _txtInstallDir.Text.Trim();
            if (string.IsNullOrWhiteSpace(targetDir))
            {
                MessageBox.Show(this, "Lütfen geçerli bir kurulum klasörü seçin.", "BRAVANIA ENCODER", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _btnInstall.Enabled = false;
            _btnClose.Enabled = false;
            _progressBar.Value = 5;
            _lblStatus.Text = "Açık BRAVANIA ENCODER işlemleri kontrol ediliyor...";

            try
            {
                // Açık BRAVANIA ENCODER işlemlerini kapat
                foreach (var proc in Process.GetProcessesByName("QuaneNix"))
                {
                    try { proc.Kill(); proc.WaitForExit(2000); } catch { }
                }

                if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);

                using var resourceStream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BRAVANIASetup.payload.zip");
                // This early return bypasses the catch block, so the buttons are re-enabled here;
                // the progress bar stays at 5.
                if (resourceStream == null)
                {
                    MessageBox.Show(this, "Kurulum paketi verisi (payload.zip) bulunamadı.", "Hata", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    _btnInstall.Enabled = true;
                    _btnClose.Enabled = true;
                    return;
                }

                using var archive = new ZipArchive(resourceStream, ZipArchiveMode.Read);
                // Math.Max guards against division by zero in the progress formula when the
                // archive has no entries.
                int totalEntries = Math.Max(1, archive.Entries.Count);
                int current = 0;

                // Extraction runs on a thread-pool thread, so every control update inside goes
                // through Invoke; the archive and stream stay open until the method ends because
                // their using scope is the whole method.
                await Task.Run(() =>
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Counts every entry, directories included, so the final entry brings
                        // current up to totalEntries.
                        current++;
                        string destFile = Path.Combine(targetDir, entry.FullName);
                        string? destDir = Path.GetDirectoryName(destFile);
                        if (!string.IsNullOrEmpty(destDir)) Directory.CreateDirectory(destDir);

                        if (!string.IsNullOrEmpty(entry.Name))
                        {
                            ExtractEntryNeverLocking(entry, destFile);
                        }

                        // For 10 entries, the third gives 10 + (int)(3 * 80.0 / 10) = 34 and the
                        // tenth gives 90; the clamp below keeps the bar between 10 and 90.
                        int pct = 10 + (int)(current * 80.0 / totalEntries);
                        // Invoke is synchronous, so the worker waits for each UI update and the
                        // captured current and entry still hold this iteration's values.
                        this.Invoke(() =>
                        {
                            _progressBar.Value = Math.Min(Math.Max(pct, 10), 90);
                            // Directory entries have an empty Name, so their status line ends
                            // without a file name.
                            _lblStatus.Text = $"Dosyalar kuruluyor ({current}/{totalEntries}): {entry.Name}";
                        });
                    }
                });

                // Shortcuts Creation
                string mainExe = Path.Combine(targetDir, "QuaneNix.exe");

                // After the await, execution continues on the UI thread, so the check boxes are
                // read and the COM shortcut calls run there.
                CreateAppShortcuts(targetDir, _chkDesktopShortcut.Checked, _chkStartMenuShortcut.Checked);
                try
                {
                    // Writes under HKCU, so the setting applies only to the current user. The path
                    // is quoted so spaces in it survive, unchecking removes any earlier value, and
                    // DeleteValue with false does not throw if the value is absent. Registry
                    // errors are swallowed so the install still reports success.
                    using (var regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                    {
                        if (regKey != null)
                        {
                            if (_chkAutoStartWindows.Checked)
                                regKey.SetValue("QuaneNix", $"\"{mainExe}\"");
                            else
                                regKey.DeleteValue("QuaneNix", false);
                        }
                    }
                }
                catch { }

                _progressBar.Value = 100;
                _lblStatus.Text = "✔ Kurulum başarıyla tamamlandı!";

                MessageBox.Show(this, "BRAVANIA ENCODER ve Güncelleme Aracı başarıyla kuruldu!\n\nKurulum Konumu:\n" + targetDir + "\n\nMasaüstüne 'BRAVANIA ENCODER' ve 'BRAVANIA ENCODER Güncelle' kısayolları eklendi.", "BRAVANIA ENCODER Kurulumu Tamamlandı", MessageBoxButtons.OK, MessageBoxIcon.Information);

                // The program is started only when the option is checked and the executable was
                // actually extracted; UseShellExecute launches it through the shell with targetDir
                // as working directory.
                if (_chkLaunchAfterInstall.Checked && File.Exists(mainExe))
                {
                    Process.Start(new ProcessStartInfo { FileName = mainExe, WorkingDirectory = targetDir, UseShellExecute = true });
                }

                // Closing the only form ends Application.Run, which ends the setup process.
                Close();
            }
            catch (Exception ex)
            {
                // Files already extracted stay in place and the progress bar is not reset;
                // re-enabling the buttons lets the user change the folder and retry.
                MessageBox.Show(this, "Kurulum sırasında hata oluştu:\n" + ex.Message, "Kurulum Hatası", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _btnInstall.Enabled = true;
                _btnClose.Enabled = true;
            }
        }

        /// <summary>
        /// Creates a .lnk through the late-bound WScript.Shell COM object; Save writes or
        /// overwrites the file. Any failure, including a missing ProgID, returns silently, so
        /// callers never learn that a shortcut was not made.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetExePath, string workingDir, string description)
        {
            try
            {
                Type? shellType = Type.GetTypeFromProgID("WScript.Shell");
                if (shellType is null) return;
                dynamic shell = Activator.CreateInstance(shellType)!;
                if (shell == null) return;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetExePath;
                shortcut.WorkingDirectory = workingDir;
                shortcut.Description = description;
                shortcut.Save();
            }
            catch { }
        }
    }
}
