/*
 * Checks a fixed update location for a newer build and starts an external updater.
 * CheckForUpdatesAsync reads version.json and compares its version with the assembly's through
 * IsNewerVersion. It falls back to version.txt only when the JSON request returns a non-success
 * status. LaunchUpdaterAndExit runs the updater from the application folder with that folder as
 * --target and, in auto mode, shuts the app down. CleanupOldUpdateFiles deletes leftover "*.old_*"
 * files there.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;

namespace QuaneNix.Services
{
    /// <summary>
    /// CheckForUpdatesAsync replaces both versions with the assembly version. On any failure
    /// IsUpdateAvailable stays false, and the download URL and notes keep these defaults.
    /// </summary>
    public sealed class UpdateInfo
    {
        public bool IsUpdateAvailable { get; set; }
        public string CurrentVersion { get; set; } = "1.4.1";
        public string LatestVersion { get; set; } = "1.4.1";
        public string DownloadUrl { get; set; } = "https://cdn1.updates.example/encoder/BRAVANIA_Encoder_Setup.exe";
        public string ReleaseNotes { get; set; } = "Mikrofon ve harici ses kartı geçişlerinde %100 kararlılık ve donanım uyumluluğu düzeltmeleri.";
        public string PublishedAt { get; set; } = "";
    }

    public static class UpdateService
    {
        public const string BaseUpdateUrl = "https://cdn1.updates.example/encoder";
        public const string UpdaterExeName = "BRAVANIA_Guncelle.exe";

        public static string GetCurrentVersion()
        {
            try
            {
                var ver = Assembly.GetExecutingAssembly().GetName().Version;
                if (ver != null)
                {
                    // Build is -1 when the assembly version has only two parts, and Max turns it
                    // into 0, so 2.3 gives "2.3.0". Revision is dropped.
                    return $"{ver.Major}.{ver.Minor}.{Math.Max(0, ver.Build)}";
                }
            }
            catch { }
            return "1.4.1";
        }

        public static void CleanupOldUpdateFiles()
        {
            try
            {
                string appDir = AppDomain.CurrentDomain.BaseDirectory;
                // The search includes subfolders. Each failed delete, such as a locked file, is
                // ignored on its own so it doesn't stop the rest.
                var oldFiles = Directory.GetFiles(appDir, "*.old_*", SearchOption.AllDirectories);
                foreach (var file in oldFiles)
                {
                    try { File.Delete(file); } catch { }
                }
            }
            catch { }
        }

        public static async Task<UpdateInfo> CheckForUpdatesAsync()
        {
            string currentVer = GetCurrentVersion();
            var result = new UpdateInfo
            {
                CurrentVersion = currentVer,
                LatestVersion = currentVer,
                IsUpdateAvailable = false
            };

            try
            {
                var handler = new HttpClientHandler
                {
                    AutomaticDecompression = DecompressionMethods.All,
                    UseCookies = false
                };

                // This client is created and disposed on each call, with a longer timeout than the
                // listener probes.
                using var client = new HttpClient(handler)
                {
                    Timeout = TimeSpan.FromSeconds(10)
                };
                client.DefaultRequestHeaders.CacheControl = new CacheControlHeaderValue { NoCache = true, NoStore = true };
                client.DefaultRequestHeaders.UserAgent.ParseAdd("QuaneNix-Updater/1.1");

                // Unix seconds in the query make each check a distinct URL, so caches along the
                // way can't return an old file.
                long cacheBuster = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                string url = $"{BaseUpdateUrl}/version.json?nocache={cacheBuster}";

                using var response = await client.GetAsync(url);
                if (response.IsSuccessStatusCode)
                {
                    var jsonStr = await response.Content.ReadAsStringAsync();
                    using var jsonDoc = JsonDocument.Parse(jsonStr);
                    var root = jsonDoc.RootElement;

                    string remoteVer = currentVer;
                    if (root.TryGetProperty("version", out var vProp))
                    {
                        var val = vProp.GetString();
                        // A leading v is stripped, so "v1.5" becomes "1.5". A blank value keeps
                        // the current version, which means no update.
                        if (!string.IsNullOrWhiteSpace(val)) remoteVer = val.Trim().TrimStart('v', 'V');
                    }

                    if (root.TryGetProperty("url", out var uProp))
                    {
                        var val = uProp.GetString();
                        if (!string.IsNullOrWhiteSpace(val)) result.DownloadUrl = val.Trim();
                    }

                    if (root.TryGetProperty("notes", out var nProp))
                    {
                        var val = nProp.GetString();
                        if (!string.IsNullOrWhiteSpace(val)) result.ReleaseNotes = val.Trim();
                    }

                    if (root.TryGetProperty("date", out var dProp))
                    {
                        var val = dProp.GetString();
                        // Unlike the other fields, an empty date is kept.
                        if (val != null) result.PublishedAt = val.Trim();
                    }

                    result.LatestVersion = remoteVer;
                    result.IsUpdateAvailable = IsNewerVersion(remoteVer, currentVer);
                    return result;
                }

                // Reached only when the JSON request returned a non-success status. A parse error
                // or network failure jumps to the catch and skips this fallback.
                url = $"{BaseUpdateUrl}/version.txt?nocache={cacheBuster}";
                using var txtResp = await client.GetAsync(url);
                if (txtResp.IsSuccessStatusCode)
                {
                    var txtVal = (await txtResp.Content.ReadAsStringAsync()).Trim().TrimStart('v', 'V');
                    // The 20-character limit rejects bodies, such as HTML pages, that are too long
                    // to be a version string.
                    if (!string.IsNullOrWhiteSpace(txtVal) && txtVal.Length <= 20)
                    {
                        result.LatestVersion = txtVal;
                        result.IsUpdateAvailable = IsNewerVersion(txtVal, currentVer);
                    }
                }
            }
            catch { }

            return result;
        }

        public static bool IsNewerVersion(string remoteVersion, string localVersion)
        {
            if (string.IsNullOrWhiteSpace(remoteVersion)) return false;

            string remote = remoteVersion.Trim().TrimStart('v', 'V');
            string local = localVersion.Trim().TrimStart('v', 'V');

            // For example, "1.5" against "1.4.9" becomes "1.5.0" > "1.4.9", which is true. If
            // either side doesn't parse, such as "1.5-beta", any case-insensitive difference
            // counts as newer.
            if (Version.TryParse(NormalizeVersionString(remote), out var vRemote) &&
                Version.TryParse(NormalizeVersionString(local), out var vLocal))
            {
                return vRemote > vLocal;
            }

            return !string.Equals(remote, local, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeVersionString(string v)
        {
            var parts = v.Split(new[] { '.' }, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1) return $"{parts[0]}.0.0";
            if (parts.Length == 2) return $"{parts[0]}.{parts[1]}.0";
            return string.Join(".", parts.Take(4));
        }

        public static void LaunchUpdaterAndExit(bool autoMode = true)
        {
            try
            {
                // The trailing separator is removed so the quoted --target value doesn't end in
                // \", which Windows command-line parsing reads as an escaped quote.
                string appDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string updaterPath = Path.Combine(appDir, UpdaterExeName);

                if (!File.Exists(updaterPath))
                {
                    MessageBox.Show($"Güncelleme aracı bulunamadı:\n{updaterPath}", "BRAVANIA ENCODER Güncelleme", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                string args = autoMode ? $"--auto --target \"{appDir}\"" : $"--target \"{appDir}\"";
                var psi = new ProcessStartInfo
                {
                    FileName = updaterPath,
                    Arguments = args,
                    WorkingDirectory = appDir,
                    UseShellExecute = true
                };

                Process.Start(psi);
                // Only auto mode shuts the app down; otherwise it keeps running alongside the
                // updater.
                if (autoMode)
                {
                    Application.Current.Shutdown();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Güncelleme aracı başlatılamadı:\n{ex.Message}", "BRAVANIA ENCODER Güncelleme Hatası", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
