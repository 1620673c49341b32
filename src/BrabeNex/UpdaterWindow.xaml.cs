/*
 * Checks an update server for the newest encoder version, compares it with the file version of the
 * installed QuaneNix.exe, and downloads and installs the package into a target directory. When the
 * window loads it deletes ".old_" leftovers and then reads version.json, falling back to
 * version.txt. It also sends HEAD requests to candidate package URLs to learn a size, and in auto
 * mode it starts the install straight away. Installing closes running QuaneNix processes, streams
 * the payload to a temp folder, then either extracts it as a zip or runs it as a silent setup.
 * Afterwards it recreates desktop shortcuts and relaunches the app. The version check writes
 * _downloadUrl, _remoteVersion and the two availability flags that the buttons and the download
 * read, and _isBusy blocks close, recheck and a second install while one is running.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Input;

namespace JalteVex
{
    public partial class UpdaterWindow : Window
    {
        /// <summary>
        /// Every server address is built from this base: the version files, the fallback package
        /// names and the error texts.
        /// </summary>
        public const string BaseUpdateUrl = "https://cdn1.updates.example/encoder";

        private readonly bool _autoMode;
        private readonly string _targetDir;
        
        /// <summary>
        /// Default package address; a "url" string in version.json replaces it, and both the size
        /// probe and the download try it before the fixed fallbacks.
        /// </summary>
        private string _downloadUrl = $"{BaseUpdateUrl}/BRAVANIA_Encoder_Setup.exe"; 
        private string _localVersion = "1.4.0";
        /// <summary>
        /// Replaced only when the server supplies a version, so a failed check leaves the value
        /// from the last successful one.
        /// </summary>
        private string _remoteVersion = "1.4.0";
        private bool _isUpdateAvailable = false;
        private bool _isServerPackageReachable = false;
        /// <summary>
        /// Stays true for the whole install; close, recheck, the update button and
        /// StartDownloadAndInstallAsync itself all return early while it is set.
        /// </summary>
        private bool _isBusy = false;

        public UpdaterWindow(bool autoMode, string targetDir)
        {
            InitializeComponent();
            _autoMode = autoMode;
            _targetDir = targetDir;

            // Read before the window is shown, so the installed version is on screen before any
            // network call.
            _localVersion = ReadInstalledEncoderVersion(_targetDir);
            TxtInstalledVersion.Text = $"v{_localVersion}";

            this.Loaded += OnWindowLoaded;
        }

        /// <summary>
        /// Handlers for async void events cannot surface exceptions to a caller; both awaited
        /// methods catch their own failures and report them in the status texts.
        /// </summary>
        private async void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            // Leftovers from a previous update are removed before anything new is written into the
            // target folder.
            CleanupOldFiles(_targetDir);
            await CheckServerVersionAsync();

            // Auto mode installs whatever the check found, even when no newer version or reachable
            // package was reported.
            if (_autoMode)
            {
                await StartDownloadAndInstallAsync(forceEvenIfSameVersion: true);
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove is only valid while the left button is down, so the handler checks the
            // button state before calling it.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        private void BtnMinimize_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            // Closing is refused during an install so the window cannot disappear mid-download or
            // mid-extraction.
            if (_isBusy) return;
            Close();
        }

        private async void BtnRecheck_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;
            await CheckServerVersionAsync();
        }

        private async void BtnUpdateNow_Click(object sender, RoutedEventArgs e)
        {
            if (_isBusy) return;

            // The confirmation prompt appears only when both flags are false; if either a newer
            // version or a reachable package was found, the install starts directly.
            if (!_isUpdateAvailable && !_isServerPackageReachable)
            {
                var msg = $"Şu anda bilgisayarınızda kurulu olan sürüm (v{_localVersion}) ile sunucu sürümü aynı görünüyor veya sunucuda yeni bir güncelleme paketi bulunamadı.\n\n" +
                          $"Yine de sunucudan ({BaseUpdateUrl}) indirmeyi denemek ister misiniz?";
                var result = MessageBox.Show(this, msg, "BRAVANIA ENCODER Güncelleme", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            await StartDownloadAndInstallAsync(forceEvenIfSameVersion: true);
        }

        private static string ReadInstalledEncoderVersion(string dir)
        {
            try
            {
                var exePath = Path.Combine(dir, "QuaneNix.exe");
                if (File.Exists(exePath))
                {
                    var info = FileVersionInfo.GetVersionInfo(exePath);
                    if (!string.IsNullOrWhiteSpace(info.FileVersion))
                    {
                        var parts = info.FileVersion.Split('.');
                        if (parts.Length >= 3) return $"{parts[0]}.{parts[1]}.{parts[2]}";
                        return info.FileVersion;
                    }
                }
            }
            catch { }
            return "1.1.0";
        }

        private static HttpClient CreateHttpClient(TimeSpan timeout)
        {
            var handler = new HttpClientHandler
            {
                AutomaticDecompression = System.Net.DecompressionMethods.All,
                UseCookies = false
            };

            var client = new HttpClient(handler) { Timeout = timeout };
            // No-cache headers, together with the nocache query values, keep proxies and caches
            // from serving an old version file or package.
            client.DefaultRequestHeaders.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true, NoStore = true };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("QuaneNix-Updater/1.1");
            return client;
        }

        /// <summary>
        /// Both flags are reset first, so a failed or partial check never leaves a stale "update
        /// available" state for the buttons.
        /// </summary>
        private async Task CheckServerVersionAsync()
        {
            BtnRecheck.IsEnabled = false;
            TxtStatusHeadline.Text = "⏳ Sunucudan son versiyon bilgisi kontrol ediliyor...";
            TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21));
            TxtLatestVersion.Text = "...";
            _isUpdateAvailable = false;
            _isServerPackageReachable = false;

            try
            {
                using var client = CreateHttpClient(TimeSpan.FromSeconds(10));
                // The Unix-seconds value makes each check request a new URL. The same value is
                // passed to the size probe.
                long cacheBust = DateTimeOffset.UtcNow.ToUnixTimeSeconds();

                var jsonUrl = $"{BaseUpdateUrl}/version.json?nocache={cacheBust}";
                var txtUrl = $"{BaseUpdateUrl}/version.txt?nocache={cacheBust}";
                
                bool foundVersionInfo = false;
                string notes = "";

                using (var resp = await client.GetAsync(jsonUrl))
                {
                    if (resp.IsSuccessStatusCode)
                    {
                        var json = await resp.Content.ReadAsStringAsync();
                        using var doc = JsonDocument.Parse(json);
                        var root = doc.RootElement;
                        
                        // GetString throws for non-string JSON values such as a number, which
                        // sends the whole check to the catch block below.
                        if (root.TryGetProperty("version", out var v) && v.GetString() is string rv && !string.IsNullOrWhiteSpace(rv))
                        {
                            // A leading v is stripped, so "v2.0.1" is stored as "2.0.1".
                            _remoteVersion = rv.Trim().TrimStart('v', 'V');
                            foundVersionInfo = true;
                        }
                        if (root.TryGetProperty("url", out var u) && u.GetString() is string ru && !string.IsNullOrWhiteSpace(ru))
                        {
                            // The replaced address stays in the field and is tried first by the
                            // later probe and download.
                            _downloadUrl = ru.Trim();
                        }
                        if (root.TryGetProperty("notes", out var n) && n.GetString() is string nt)
                        {
                            notes = nt.Trim();
                        }
                    }
                }

                // The text file is only consulted when version.json answered with an error status
                // or had no usable version; malformed JSON throws and skips this step.
                if (!foundVersionInfo)
                {
                    using (var resp = await client.GetAsync(txtUrl))
                    {
                        if (resp.IsSuccessStatusCode)
                        {
                            var txt = (await resp.Content.ReadAsStringAsync()).Trim().TrimStart('v', 'V');
                            // Only short bodies of at most 20 characters after trimming are
                            // accepted as a version.
                            if (!string.IsNullOrWhiteSpace(txt) && txt.Length <= 20)
                            {
                                _remoteVersion = txt;
                                foundVersionInfo = true;
                            }
                        }
                    }
                }

                // Check file availability on server for payload size
                var remoteSize = await TryGetRemotePackageSizeAsync(client, cacheBust);
                // The size comes from the first candidate whose HEAD response reports more than
                // 1024 bytes. For example, 15728640 bytes / 1048576 = 15.00 MB.
                if (remoteSize.HasValue && remoteSize.Value > 0)
                {
                    _isServerPackageReachable = true;
                    double sizeMb = remoteSize.Value / 1048576.0;
                    TxtTotalMb.Text = $"{sizeMb:0.00} MB";
                    TxtPackageSizeSub.Text = $"Paket Boyutu: {sizeMb:0.00} MB";
                }
                else
                {
                    // Fallback label when the size query fails
                    TxtPackageSizeSub.Text = "encoder.updates.example";
                }

                if (foundVersionInfo)
                {
                    TxtLatestVersion.Text = $"v{_remoteVersion}";
                    // The comparison sets the flag read by the update button, so an equal or older
                    // remote version leaves it false.
                    _isUpdateAvailable = IsNewerVersion(_remoteVersion, _localVersion);

                    if (_isUpdateAvailable)
                    {
                        TxtStatusHeadline.Text = $"🔔 YENİ GÜNCELLEME MEVCUT! (v{_remoteVersion} İndirmeye Hazır)";
                        TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128));
                        TxtReleaseNotes.Text = string.IsNullOrWhiteSpace(notes) 
                            ? $"• Yeni sürüm (v{_remoteVersion}) sunucuda hazır.\n• 'GÜNCELLEMEYİ İNDİR VE YÜKLE' butonuna tıkladığınızda yeni sürüm otomatik indirilecek ve kurulacaktır."
                            : notes;
                        BtnUpdateNow.Content = $"⬇ GÜNCELLEMEYİ İNDİR VE YÜKLE (v{_remoteVersion})";
                        TxtProgressStage.Text = "Güncelleme indirilmeye hazır";
                    }
                    else
                    {
                        TxtStatusHeadline.Text = $"✔ Sürümünüz Güncel (v{_localVersion})";
                        TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                        TxtReleaseNotes.Text = string.IsNullOrWhiteSpace(notes)
                            ? $"Bilgisayarınızda yüklü olan v{_localVersion} sürümü sunucudaki son versiyon ile aynıdır.\nDilerseniz aşağıdaki butonla paketi yeniden indirip güncelleyebilirsiniz."
                            : notes;
                        BtnUpdateNow.Content = $"⬇ GÜNCELLEMEYİ İNDİR VE YÜKLE";
                        TxtProgressStage.Text = "Programınız güncel durumda";
                    }
                }
                else
                {
                    // With no version from the server, the local version is shown as the latest
                    // one.
                    TxtLatestVersion.Text = $"v{_localVersion}";
                    TxtStatusHeadline.Text = _isServerPackageReachable ? "✔ Sunucuda güncelleme paketi hazır." : "ℹ Sunucuda henüz yeni bir sürüm yayınlanmadı.";
                    TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));
                    TxtReleaseNotes.Text = _isServerPackageReachable 
                        ? "Güncelleme paketini indirmek ve kurmak için 'GÜNCELLEMEYİ İNDİR VE YÜKLE' butonuna tıklayabilirsiniz."
                        : $"Sunucu adresi: {BaseUpdateUrl}\nYüklü versiyonunuz: v{_localVersion}. Yeni bir güncelleme yayınlandığında burada otomatik görünecektir.";
                    TxtProgressStage.Text = "Hazır";
                }
            }
            catch (Exception ex)
            {
                TxtLatestVersion.Text = $"v{_localVersion}";
                TxtStatusHeadline.Text = "⚠ Güncelleme sunucusuna şu an ulaşılamadı.";
                TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(251, 191, 36));
                TxtReleaseNotes.Text = $"Sunucu ({BaseUpdateUrl}) kontrol edilirken bağlantı kurulamadı ({ex.Message}).\nİnternet bağlantınızı kontrol edip 'Kontrol Et' butonuna tıklayabilirsiniz.";
                TxtProgressStage.Text = "Bağlantı bekleniyor";
            }
            finally
            {
                // Recheck is re-enabled on every path, including a failed check.
                BtnRecheck.IsEnabled = true;
            }
        }

        /// <summary>
        /// Probes the candidates in order with HEAD requests and returns the first Content-Length
        /// over 1024 bytes. Distinct drops a case-insensitive duplicate, for example when
        /// _downloadUrl equals the default Setup.exe address. Exceptions from a single candidate
        /// are ignored, and the method returns null when none qualifies.
        /// </summary>
        private async Task<long?> TryGetRemotePackageSizeAsync(HttpClient client, long cacheBust)
        {
            var urlsToTry = new[] {
                $"{_downloadUrl}?nocache={cacheBust}",
                $"{BaseUpdateUrl}/BRAVANIA_Encoder_Setup.exe?nocache={cacheBust}",
                $"{BaseUpdateUrl}/BRAVANIA%20Encoder%20Setup.exe?nocache={cacheBust}",
                $"{BaseUpdateUrl}/update.zip?nocache={cacheBust}"
            };

            foreach (var url in urlsToTry.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                try
                {
                    using var req = new HttpRequestMessage(HttpMethod.Head, url);
                    using var headResp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);
                    if (headResp.IsSuccessStatusCode)
                    {
                        var len = headResp.Content.Headers.ContentLength;
                        // A missing length or one of 1024 bytes or fewer is not accepted, and the
                        // loop moves on to the next candidate.
                        if (len is > 1024) return headResp.Content.Headers.ContentLength;
                    }
                }
                catch { /* ignore failing URL attempts */ }
            }
            return null;
        }

        /// <summary>
        /// Maps a percentage onto the fill bar width, keeping 3 pixels of the track free. With a
        /// 533-pixel track at 50%, the width is (533 − 3) × 0.5 = 265. A track not yet laid out (10
        /// pixels or less) is treated as 530 wide.
        /// </summary>
        private void SetProgressUi(double percent, double downloadedMb, double totalMb, string stageText)
        {
            percent = Math.Clamp(percent, 0, 100);
            double trackWidth = ProgressTrackBorder.ActualWidth;
            if (trackWidth <= 10) trackWidth = 530;
            
            double targetWidth = Math.Max(0, (trackWidth - 3) * (percent / 100.0));
            ProgressFillBar.Width = targetWidth;
            
            // The percent sign precedes the number, and the value is rounded, so 49.6 shows as
            // "%50".
            TxtProgressPercent.Text = $"%{(int)Math.Round(percent)}";
            TxtDownloadedMb.Text = $"{downloadedMb:0.00} MB";
            
            // A total of zero leaves the previously shown total untouched.
            if (totalMb > 0) TxtTotalMb.Text = $"{totalMb:0.00} MB";
            TxtProgressStage.Text = stageText;
        }

        /// <summary>
        /// Runs the four stages in order: close the app, download, install, then relaunch. Any
        /// exception from a stage lands in the catch block, which restores the buttons and shows
        /// the error.
        /// </summary>
        private async Task StartDownloadAndInstallAsync(bool forceEvenIfSameVersion)
        {
            if (_isBusy) return;
            _isBusy = true;
            BtnUpdateNow.IsEnabled = false;
            BtnRecheck.IsEnabled = false;
            BtnCancelClose.IsEnabled = false;

            // The temp folder gets a unique name made from the first 8 of the 32 hex digits of a
            // new Guid.
            string tempWorkDir = Path.Combine(Path.GetTempPath(), "QuaneNix_Update_" + Guid.NewGuid().ToString("N").Substring(0,8));
            Directory.CreateDirectory(tempWorkDir);

            try
            {
                TxtStatusHeadline.Text = "⏳ 1/4 - Açık BRAVANIA ENCODER programı kapatılıyor...";
                TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21));
                SetProgressUi(3, 0, 0, "Açık QuaneNix.exe işlemleri kapatılıyor...");

                // Close running instances of the main app so its files can be replaced
                await Task.Run(() =>
                {
                    foreach (var p in Process.GetProcessesByName("QuaneNix"))
                    {
                        try { p.CloseMainWindow(); if (!p.WaitForExit(1200)) { p.Kill(); p.WaitForExit(2000); } } catch { }
                    }
                    Thread.Sleep(350);
                });

                TxtStatusHeadline.Text = "⬇ 2/4 - Güncelleme paketi sunucudan indiriliyor...";
                TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(56, 189, 248));

                var (downloadedFile, finalMb) = await DownloadPayloadWithLiveMbProgressAsync(tempWorkDir);

                TxtStatusHeadline.Text = "⚙ 3/4 - Yeni sürüm dosyaları otomatik kuruluyor...";
                TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(250, 204, 21));

                // A zip is detected by its extension or by its "PK" header, so a zip served under
                // an .exe address is still extracted.
                if (downloadedFile.EndsWith(".zip", StringComparison.OrdinalIgnoreCase) || IsZipFileHeader(downloadedFile))
                {
                    await ExtractZipNeverLockingAsync(downloadedFile, _targetDir, finalMb);
                }
                else
                {
                    SetProgressUi(90, finalMb, finalMb, "Kurulum paketi sessiz modda çalıştırılıyor...");
                    await Task.Run(() =>
                    {
                        var psi = new ProcessStartInfo
                        {
                            FileName = downloadedFile,
                            UseShellExecute = false
                        };
                        // ArgumentList passes each entry as one argument, so a target path
                        // containing spaces stays intact.
                        psi.ArgumentList.Add("--silent");
                        psi.ArgumentList.Add("--dir");
                        psi.ArgumentList.Add(_targetDir);
                        using var p = Process.Start(psi);
                        // A missing process or no exit within 60 seconds throws, as does a
                        // non-zero exit code; both end in the catch block below.
                        if (p == null || !p.WaitForExit(60000)) throw new Exception("Kurulum paketi 60 saniye içinde tamamlanmadı.");
                        if (p.ExitCode != 0) throw new Exception($"Kurulum paketi hata koduyla sonlandı ({p.ExitCode}).");
                    });
                }

                // Shortcuts are created after installation, so only executables that now exist get
                // one.
                EnsureShortcuts(_targetDir);

                SetProgressUi(100, finalMb, finalMb, "✔ Güncelleme tamamlandı! BRAVANIA ENCODER başlatılıyor...");
                TxtStatusHeadline.Text = "✔ 4/4 - Güncelleme başarıyla tamamlandı! Program açılıyor...";
                TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(74, 222, 128));

                // The short pause keeps the 100% state visible before the app starts and the
                // window closes.
                await Task.Delay(800);

                var mainExe = Path.Combine(_targetDir, "QuaneNix.exe");
                if (File.Exists(mainExe))
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = mainExe,
                        WorkingDirectory = _targetDir,
                        UseShellExecute = true
                    });
                }

                // Failure to delete the temp folder is ignored; the update still counts as
                // finished.
                try { Directory.Delete(tempWorkDir, true); } catch { }
                _isBusy = false;
                this.Close();
            }
            catch (Exception ex)
            {
                TxtStatusHeadline.Text = "❌ Güncelleme paketi indirilemedi.";
                TxtStatusHeadline.Foreground = new SolidColorBrush(Color.FromRgb(248, 113, 113));
                TxtReleaseNotes.Text = $"Hata Detayı: {ex.Message}\n\nLütfen {BaseUpdateUrl} adresine 'BRAVANIA_Encoder_Setup.exe' ve 'version.json' dosyalarının yüklendiğinden emin olun.";
                TxtProgressStage.Text = "İndirme durduruldu";
                BtnUpdateNow.IsEnabled = true;
                BtnRecheck.IsEnabled = true;
                BtnCancelClose.IsEnabled = true;
                _isBusy = false;
            }
        }

        /// <summary>
        /// Tries each distinct candidate URL up to twice; an exception waits 800 ms before the next
        /// attempt. An error status stops that URL at once and moves on. A completed download of
        /// 1024 bytes or fewer neither returns nor stops, so the same URL is fetched once more
        /// before the next one. When every URL fails, the last recorded exception is thrown.
        /// </summary>
        private async Task<(string filePath, double sizeMb)> DownloadPayloadWithLiveMbProgressAsync(string tempWorkDir)
        {
            long cacheBust = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var urlsToTry = new[]
            {
                $"{_downloadUrl}?nocache={cacheBust}",
                $"{BaseUpdateUrl}/BRAVANIA_Encoder_Setup.exe?nocache={cacheBust}",
                $"{BaseUpdateUrl}/BRAVANIA%20Encoder%20Setup.exe?nocache={cacheBust}",
                $"{BaseUpdateUrl}/update.zip?nocache={cacheBust}"
            };

            Exception? lastEx = null;

            foreach (var url in urlsToTry.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                // 2 attempts per URL when the download throws
                for (int attempt = 1; attempt <= 2; attempt++)
                {
                    try
                    {
                        using var client = CreateHttpClient(TimeSpan.FromMinutes(15));
                        using var resp = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                        
                        if (!resp.IsSuccessStatusCode)
                        {
                            lastEx = new Exception($"Sunucuda güncelleme dosyası bulunamadı (HTTP {(int)resp.StatusCode})");
                            break; // try next URL
                        }

                        // Any URL containing ".exe" is saved as payload.exe and every other one as
                        // payload.zip; the header check later decides how it is installed.
                        var payloadExt = url.Contains(".exe", StringComparison.OrdinalIgnoreCase) ? ".exe" : ".zip";
                        var filePath = Path.Combine(tempWorkDir, "payload" + payloadExt);

                        // A missing Content-Length becomes 0, which switches the loop below to a
                        // fixed 40% display.
                        var totalBytes = resp.Content.Headers.ContentLength ?? 0;
                        double totalMb = totalBytes > 0 ? totalBytes / 1048576.0 : 0;

                        await using var srcStream = await resp.Content.ReadAsStreamAsync();
                        // FileMode.Create overwrites a payload left by an earlier failed attempt
                        // in the same folder.
                        await using var dstStream = new FileStream(filePath, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true);

                        var buffer = new byte[65536];
                        long totalRead = 0;
                        int bytesRead;

                        var sw = Stopwatch.StartNew();
                        long lastUiUpdateMs = 0;

                        while ((bytesRead = await srcStream.ReadAsync(buffer)) > 0)
                        {
                            await dstStream.WriteAsync(buffer.AsMemory(0, bytesRead));
                            totalRead += bytesRead;

                            long elapsedMs = sw.ElapsedMilliseconds;
                            // The UI is updated at most every 40 ms, plus once on the final chunk
                            // when the length is known. The awaits resume on the UI context, so
                            // SetProgressUi runs on the UI thread.
                            if (elapsedMs - lastUiUpdateMs >= 40 || totalRead == totalBytes)
                            {
                                lastUiUpdateMs = elapsedMs;
                                double downloadedMb = totalRead / 1048576.0;
                                // Speed is shown only after 100 ms; for example, 12 MB after 4000
                                // ms gives 3.0 MB/sn.
                                double speedMbPerSec = elapsedMs > 100 ? downloadedMb / (elapsedMs / 1000.0) : 0;

                                if (totalBytes > 0)
                                {
                                    // The download fills 5–75% of the bar: half of the bytes gives
                                    // 5 + 35 = 40%.
                                    double realPercent = 5.0 + (totalRead * 70.0 / totalBytes);
                                    SetProgressUi(realPercent, downloadedMb, totalMb, $"İndiriliyor... ({speedMbPerSec:0.0} MB/sn)");
                                }
                                else
                                {
                                    SetProgressUi(40, downloadedMb, downloadedMb, $"İndiriliyor... ({speedMbPerSec:0.0} MB/sn)");
                                }
                            }
                        }

                        await dstStream.FlushAsync();
                        double finalMb = totalRead / 1048576.0;
                        // A result of 1024 bytes or fewer is not treated as a package.
                        if (totalRead > 1024)
                        {
                            SetProgressUi(75, finalMb, finalMb, "İndirme tamamlandı, dosyalar çıkartılıyor...");
                            return (filePath, finalMb);
                        }
                    }
                    catch (Exception ex)
                    {
                        lastEx = ex;
                        await Task.Delay(800);
                    }
                }
            }

            throw lastEx ?? new Exception("Sunucuda indirilebilir güncelleme paketi (update.zip) bulunamadı.");
        }

        /// <summary>
        /// Extracts every file entry into the target folder on a pool thread and moves the bar from
        /// 75% towards 99%. Any entry whose resolved path falls outside the target folder aborts
        /// the whole extraction with an IOException.
        /// </summary>
        private async Task ExtractZipNeverLockingAsync(string zipPath, string targetDir, double totalMb)
        {
            Directory.CreateDirectory(targetDir);

            await Task.Run(() =>
            {
                using var archive = ZipFile.OpenRead(zipPath);
                // Math.Max keeps the percentage division from dividing by zero for an empty
                // archive.
                int total = Math.Max(1, archive.Entries.Count);
                int current = 0;
                // The trailing separator stops a sibling folder such as "C:\AppOther" from passing
                // the check meant for "C:\App".
                string targetPrefix = Path.GetFullPath(targetDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;

                foreach (var entry in archive.Entries)
                {
                    current++;
                    // Directory entries have an empty Name; they are skipped but still counted
                    // toward progress.
                    if (string.IsNullOrEmpty(entry.Name)) continue;

                    // Resolving the full path turns ".." segments into a real location, which the
                    // prefix test then checks.
                    string destPath = Path.GetFullPath(Path.Combine(targetDir, entry.FullName));
                    if (!destPath.StartsWith(targetPrefix, StringComparison.OrdinalIgnoreCase))
                        throw new IOException($"Güncelleme paketindeki dosya hedef klasörün dışına yazılamaz: {entry.FullName}");
                    string? dirName = Path.GetDirectoryName(destPath);
                    if (!string.IsNullOrEmpty(dirName)) Directory.CreateDirectory(dirName);

                    try
                    {
                        entry.ExtractToFile(destPath, overwrite: true);
                    }
                    catch
                    {
                        // File may still be locked: move it aside to an ".old_" name and extract again.
                        string oldPath = $"{destPath}.old_{Environment.TickCount64}";
                        // The current file is moved to a tick-stamped ".old_" name so the new one
                        // can be written under the original name; CleanupOldFiles deletes these on
                        // the next start.
                        try
                        {
                            if (File.Exists(oldPath)) File.Delete(oldPath);
                            if (File.Exists(destPath)) File.Move(destPath, oldPath);
                            entry.ExtractToFile(destPath, overwrite: true);
                        }
                        catch (Exception ex) { throw new IOException($"{entry.FullName} kurulamadı: {ex.Message}", ex); }
                    }

                    // For example, entry 50 of 200 gives 75 + 6 = 81%.
                    double pct = 75.0 + (current * 24.0 / total);
                    // Invoke blocks the pool thread until the UI has updated, so the captured
                    // current and pct values are still the ones for this entry.
                    Dispatcher.Invoke(() =>
                    {
                        SetProgressUi(pct, totalMb, totalMb, $"Dosyalar kuruluyor ({current}/{total}): {entry.Name}");
                    });
                }
            });
        }

        /// <summary>
        /// Reports true only when the file is at least 4 bytes long and starts with the zip
        /// signature bytes 0x50 0x4B; any open or read error gives false.
        /// </summary>
        private static bool IsZipFileHeader(string filePath)
        {
            try
            {
                using var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                if (fs.Length < 4) return false;
                return fs.ReadByte() == 0x50 && fs.ReadByte() == 0x4B;
            }
            catch { return false; }
        }

        // Removes ".old_" leftovers from previous updates
        private static void CleanupOldFiles(string dir)
        {
            // Searches all subfolders; a missing folder returns early, and a file that cannot be
            // deleted is skipped.
            try
            {
                if (!Directory.Exists(dir)) return;
                foreach (var f in Directory.GetFiles(dir, "*.old_*", SearchOption.AllDirectories))
                {
                    try { File.Delete(f); } catch { }
                }
            }
            catch { }
        }

        /// <summary>
        /// Creates desktop shortcuts for the main exe and the updater exe, each only if it exists
        /// in the target folder; any failure is ignored.
        /// </summary>
        private static void EnsureShortcuts(string targetDir)
        {
            try
            {
                var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
                var mainExe = Path.Combine(targetDir, "QuaneNix.exe");
                var updaterExe = Path.Combine(targetDir, "BRAVANIA_Guncelle.exe");

                if (File.Exists(mainExe)) CreateShortcut(Path.Combine(desktopPath, "BRAVANIA ENCODER.lnk"), mainExe, targetDir, "BRAVANIA ENCODER - Radyo Canlı Yayın ve RTÜK Kayıt Sistemi");
                if (File.Exists(updaterExe)) CreateShortcut(Path.Combine(desktopPath, "BRAVANIA ENCODER Güncelle.lnk"), updaterExe, targetDir, "BRAVANIA ENCODER - Otomatik Güncelleme Aracı");
            }
            catch { }
        }

        /// <summary>
        /// Uses the Windows Script Host shell through late-bound COM. It returns without effect
        /// when that ProgID is not registered, and it ignores every other failure.
        /// </summary>
        private static void CreateShortcut(string shortcutPath, string targetExePath, string workingDir, string description)
        {
            try
            {
                var wshType = Type.GetTypeFromProgID("WScript.Shell");
                if (wshType == null) return;
                dynamic shell = Activator.CreateInstance(wshType);
                if (shell == null) return;
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = targetExePath;
                shortcut.WorkingDirectory = workingDir;
                shortcut.Description = description;
                shortcut.Save();
            }
            catch { }
        }

        /// <summary>
        /// Compares numerically when both sides parse: "1.10" against "1.9" becomes 1.10.0 against
        /// 1.9.0, which is true. If either side fails to parse, any textual difference counts as
        /// newer, so "1.4-beta" against "1.4.0" returns true.
        /// </summary>
        private static bool IsNewerVersion(string remoteVersion, string localVersion)
        {
            var r = remoteVersion.Trim().TrimStart('v', 'V');
            var l = localVersion.Trim().TrimStart('v', 'V');

            if (Version.TryParse(NormalizeVersion(r), out var vr) && Version.TryParse(NormalizeVersion(l), out var vl))
            {
                return vr > vl;
            }
            return !string.Equals(r, l, StringComparison.OrdinalIgnoreCase);
        }

        private static string NormalizeVersion(string v)
        {
            var parts = v.Split('.', StringSplitOptions.RemoveEmptyEntries);
            return parts.Length switch
            {
                1 => $"{parts[0]}.0.0",
                2 => $"{parts[0]}.{parts[1]}.0",
                _ => string.Join(".", parts.Take(4))
            };
        }
    }
}
