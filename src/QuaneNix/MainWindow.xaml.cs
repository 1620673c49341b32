/*
 * Main window of an audio streaming app. It loads AppConfig once, builds a BroadcastEngine from it
 * and drives both from UI events. A 30 ms timer polls the engine's VU and peak levels to size the
 * meter bars and refresh the encoder and recording footer, and engine state events also refresh
 * the footer. Update checks run 2.5 s after load and then every 15 minutes. They show a banner,
 * plus a prompt once per version. Every settings dialog gets the same config and engine instances,
 * and closing the window stops the timers, saves the config and disposes the engine.
 */
using System;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

using QuaneNix.Audio;
using QuaneNix.Models;
using QuaneNix.Services;
using QuaneNix.Views;

namespace QuaneNix;

public partial class MainWindow : Window
{
    private readonly AppConfig _config;
    private readonly BroadcastEngine _engine;
    private readonly DispatcherTimer _uiTimer;
    private readonly DispatcherTimer _updateCheckTimer;
    
    /// <summary>
    /// True while the constructor seeds control values, so the handlers those assignments raise
    /// don't push volume to the engine or save the config.
    /// </summary>
    private bool _isInitializing = true;
    /// <summary>
    /// Last version the user was prompted for; later checks that find the same version only show
    /// the banner.
    /// </summary>
    private string _lastPromptedUpdateVersion = "";

    public MainWindow()
    {
        InitializeComponent();

        // Önceki güncellemeden kalan kalıntı/geçici dosyaları temizle
        UpdateService.CleanupOldUpdateFiles();

        // Versiyon rozetini güncelle
        TxtHeaderVersionBadge.Text = "v" + UpdateService.GetCurrentVersion();

        _config = AppConfig.Load();
        _engine = new BroadcastEngine(_config);
        
        // Queues the footer refresh on the window's dispatcher, so the engine can raise this event
        // from any thread without touching controls directly.
        _engine.EngineStateChanged += () =>
        {
            Dispatcher.BeginInvoke(new Action(UpdateFooterStatus));
        };

        // Configured values outside 0–200 are clamped, e.g. 250 becomes 200; the assignment raises
        // ValueChanged, which _isInitializing keeps away from the engine.
        SldEncoderVolume.Value = Math.Clamp(_config.Audio.EncoderVolumePercent, 0, 200);
        TxtEncoderVolPct.Text = $"%{(int)Math.Round(SldEncoderVolume.Value)}";
        ChkLockPcVol.IsChecked = _config.Audio.IndependentFromPcVolume;

        ApplyTheme(ThemeCatalog.GetByIndex(_config.ThemeIndex));
        _isInitializing = false;

        // VU metre yenileme döngüsü: 30 ms aralıkla UI çizim
        _uiTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(30) };
        _uiTimer.Tick += OnUiTimerTick;
        _uiTimer.Start();

        // Otomatik güncelleme denetçisi her 15 dakikada bir çalışır
        _updateCheckTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(15) };
        // Each tick awaits a full check; errors are swallowed inside the check, so the timer keeps
        // running.
        _updateCheckTimer.Tick += async (_, _) => await CheckForUpdateInBackgroundAsync();
        _updateCheckTimer.Start();

        Loaded += OnMainWindowLoaded;
        Closing += OnMainWindowClosing;
    }

    /// <summary>
    /// Refreshes the footer, starts every enabled encoder, then waits 2.5 s before the first update
    /// check; later checks come only from the 15-minute timer.
    /// </summary>
    private async void OnMainWindowLoaded(object sender, RoutedEventArgs e)
    {
        UpdateFooterStatus();
        _engine.StartAllEnabledEncoders();

        // Ana pencere yüklenip görsel olarak hazır hale geldikten 2.5 saniye sonra açılış kontrolü yap
        await Task.Delay(2500);
        await CheckForUpdateInBackgroundAsync();
    }

    private async Task CheckForUpdateInBackgroundAsync()
    {
        try
        {
            UpdateInfo info = await UpdateService.CheckForUpdatesAsync();
            if (info.IsUpdateAvailable)
            {
                // Ana penceredeki güncelleme bandını göster
                TxtBannerUpdateInfo.Text = $"  (Yeni Sürüm: v{info.LatestVersion}) — Tek tıkla otomatik indirip kurabilirsiniz.";
                UpdateAlertBanner.Visibility = Visibility.Visible;

                // Kullanıcıya popup göster (Aynı sürüm için sadece bir kez)
                if (!string.Equals(_lastPromptedUpdateVersion, info.LatestVersion, StringComparison.OrdinalIgnoreCase))
                {
                    // Recorded before the dialog opens, so a timer tick during the modal dialog
                    // that finds the same version doesn't open a second one.
                    _lastPromptedUpdateVersion = info.LatestVersion;
                    var updateWin = new UpdateNotificationWindow(info)
                    {
                        Owner = this
                    };

                    // Only an accepted dialog starts the updater; declining leaves the banner
                    // visible for a manual start through BtnBannerUpdateNow_Click.
                    if (updateWin.ShowDialog() == true && updateWin.AcceptedUpdate)
                    {
                        UpdateService.LaunchUpdaterAndExit(true);
                    }
                }
            }
        }
        catch { /* Arkaplandaki kontrol uygulamanın akışını bozmamalıdır */ }
    }

    private void BtnBannerUpdateNow_Click(object sender, RoutedEventArgs e)
    {
        UpdateService.LaunchUpdaterAndExit(true);
    }

    /// <summary>
    /// Sets the gradient stops and assigns new brushes for the frame, labels, VU borders and
    /// footer; the theme dialog calls this through its callback to restyle the window.
    /// </summary>
    public void ApplyTheme(AppTheme theme)
    {
        BgStopTop.Color = theme.BgTop;
        BgStopMid.Color = theme.BgMiddle;
        BgStopBot.Color = theme.BgBottom;

        HeaderStopLeft.Color = theme.HeaderLeft;
        HeaderStopRight.Color = theme.HeaderRight;

        OuterFrameBorder.BorderBrush = new SolidColorBrush(theme.FrameBorder);

        TxtDbLeft.Foreground = new SolidColorBrush(theme.SubText);
        TxtDbRight.Foreground = new SolidColorBrush(theme.SubText);
        TxtVolLabel.Foreground = new SolidColorBrush(theme.SubText);

        VuLeftContainer.BorderBrush = new SolidColorBrush(theme.VuBorder);
        VuRightContainer.BorderBrush = new SolidColorBrush(theme.VuBorder);

        FooterBorder.Background = new SolidColorBrush(theme.FooterBg);
    }

    private void HeaderBorder_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove throws unless the left button is held, so the check limits it to real presses.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }
    private void BtnMinimizeWindow_Click(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void BtnCloseWindow_Click(object sender, RoutedEventArgs e) => Close();

    private void SldEncoderVolume_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while the XAML is still loading, before TxtEncoderVolPct exists;
        // the guard skips that call.
        if (TxtEncoderVolPct is null) return;

        // Rounded to a whole percent, e.g. 87.6 becomes 88, and the engine receives that rounded
        // value with the independence flag.
        double val = Math.Round(SldEncoderVolume.Value);
        TxtEncoderVolPct.Text = $"%{(int)val}";

        if (!_isInitializing)
        {
            _engine.SetEncoderVolume(val, ChkLockPcVol.IsChecked == true);
        }
    }

    private void SldEncoderVolume_MouseDoubleClick(object sender, MouseButtonEventArgs e)
    {
        SldEncoderVolume.Value = 100.0;
    }

    private void ChkLockPcVol_Changed(object sender, RoutedEventArgs e)
    {
        bool independent = ChkLockPcVol.IsChecked == true;
        TxtVolLabel.Text = independent ? "BAĞIMSIZ" : "NORMAL";
        if (_isInitializing) return;
        // Reapplies the current slider level under the new mode, then saves the config.
        _engine.SetEncoderVolume(Math.Round(SldEncoderVolume.Value), independent);
        _config.Save();
    }

    private void OnUiTimerTick(object? sender, EventArgs e)
    {
        // VU bar yükseklik kalibrasyonu
        double containerHeight = VuLeftContainer.ActualHeight;
        // ActualHeight is 0 before layout, so any height of 10 or less falls back to 250 to give
        // the bars a usable scale.
        if (containerHeight <= 10) containerHeight = 250;

        // Levels are clamped to 0–1 and raised to 0.55 to lift quiet signals: 0.25 gives about
        // 0.47, which is a 117 px bar in a 250 px container.
        double lPct = Math.Pow(Math.Clamp(_engine.VuLeft, 0f, 1f), 0.55);
        double rPct = Math.Pow(Math.Clamp(_engine.VuRight, 0f, 1f), 0.55);
        double lPeakPct = Math.Pow(Math.Clamp(_engine.PeakHoldLeft, 0f, 1f), 0.55);
        double rPeakPct = Math.Pow(Math.Clamp(_engine.PeakHoldRight, 0f, 1f), 0.55);

        // Ses seviyesi barlarını boyutlandır
        VuLeftBar.Height = Math.Max(4, lPct * containerHeight);
        VuRightBar.Height = Math.Max(4, rPct * containerHeight);

        // Tepe tutma çizgilerini konumlandır
        VuLeftPeakLine.Margin = new Thickness(0, 0, 0, Math.Clamp(lPeakPct * containerHeight - 3, 2, containerHeight - 4));
        VuRightPeakLine.Margin = new Thickness(0, 0, 0, Math.Clamp(rPeakPct * containerHeight - 3, 2, containerHeight - 4));

        // Logaritmik decibel göstergeleri
        double dbL = _engine.VuLeft > 0.0001f ? 20.0 * Math.Log10(_engine.VuLeft) : -60.0;
        double dbR = _engine.VuRight > 0.0001f ? 20.0 * Math.Log10(_engine.VuRight) : -60.0;

        // Anything at or below −58 dB (amplitude under about 0.00126) reads as −∞, so the −60
        // floor is never printed.
        TxtDbLeft.Text = dbL <= -58 ? "SOL (-∞)" : $"SOL ({dbL:0} dB)";
        TxtDbRight.Text = dbR <= -58 ? "SAĞ (-∞)" : $"SAĞ ({dbR:0} dB)";

        // Refreshing on every tick keeps listener counts and recorder status current even without
        // engine events.
        UpdateFooterStatus();
    }

    private void UpdateFooterStatus()
    {
        // Four fixed indicators are read against Slots[0..3], so Slots needs at least four
        // entries; the labels are numbered from 1.
        var dots = new Ellipse[] { DotEnc1, DotEnc2, DotEnc3, DotEnc4 };
        var lbls = new TextBlock[] { LblEnc1, LblEnc2, LblEnc3, LblEnc4 };

        for (int i = 0; i < 4; i++)
        {
            var slot = _engine.Slots[i];

            dots[i].Fill = slot.State switch
            {
                EncoderConnectionState.Connected => new SolidColorBrush(Color.FromRgb(34, 197, 94)), // Yeşil
                EncoderConnectionState.Connecting or EncoderConnectionState.Reconnecting => new SolidColorBrush(Color.FromRgb(245, 158, 11)), // Turuncu
                EncoderConnectionState.Error => new SolidColorBrush(Color.FromRgb(239, 68, 68)), // Kırmızı
                _ => new SolidColorBrush(Color.FromRgb(148, 163, 184)) // Gri (İnaktif)
            };

            // The listener count is shown only while the slot is connected.
            lbls[i].Text = slot.State == EncoderConnectionState.Connected ? $"ENC {i+1}: 🎧 {slot.CurrentListeners}" : $"ENC {i+1}";
        }

        var rtuk = _engine.RtukRecorder;
        // The dot is green only while IsRecording; the status text comes straight from the
        // recorder.
        DotRtuk.Fill = rtuk.IsRecording ? new SolidColorBrush(Color.FromRgb(34, 197, 94)) : new SolidColorBrush(Color.FromRgb(148, 163, 184));
        TxtFooterStatus.Text = rtuk.StatusText;
    }

    // ==========================================
    // DİYALOGLAR VE TEMA SEÇİMİ
    // ==========================================
    private void BtnEncoderSettings_Click(object sender, RoutedEventArgs e)
    {
        // Each dialog gets the shared config and engine, and the footer is refreshed once the
        // modal dialog returns.
        new EncoderSettingsWindow(_config, _engine) { Owner = this }.ShowDialog();
        UpdateFooterStatus();
    }
    private void BtnAudioSettings_Click(object sender, RoutedEventArgs e)
    {
        new AudioSettingsWindow(_config, _engine) { Owner = this }.ShowDialog();
        UpdateFooterStatus();
    }
    private void BtnEqualizer_Click(object sender, RoutedEventArgs e)
    {
        new EqualizerWindow(_config, _engine) { Owner = this }.ShowDialog();
    }
    private void BtnRtukRecord_Click(object sender, RoutedEventArgs e)
    {
        new RtukRecordWindow(_config, _engine) { Owner = this }.ShowDialog();
        UpdateFooterStatus();
    }
    private void BtnThemeSettings_Click(object sender, RoutedEventArgs e)
    {
        new ThemeSettingsWindow(_config, (th) => ApplyTheme(th)) { Owner = this }.ShowDialog();
    }
    private void BtnAbout_Click(object sender, RoutedEventArgs e)
    {
        new AboutWindow() { Owner = this }.ShowDialog();
    }

    private void BtnStartAll_Click(object sender, RoutedEventArgs e)
    {
        bool hasActive = false;
        // A single enabled encoder in the config is enough to go on.
        foreach (var enc in _config.Encoders) if (enc.Enabled) hasActive = true;

        if (!hasActive)
        {
            MessageBox.Show(this, 
                "Henüz hiçbir Encoder kanalı aktif edilmemiş.\n" +
                "Lütfen 'ENCODER AYARI' butonuna tıklayarak en az bir sunucu ayarını aktif edin.",
                "BRAVANIA ENCODER", MessageBoxButton.OK, MessageBoxImage.Information);
            
            // With none enabled, the encoder settings dialog opens after the message and the
            // handler returns without starting anything, so the user must press start again.
            BtnEncoderSettings_Click(sender, e);
            return;
        }

        // No explicit refresh here: the footer follows through EngineStateChanged and the UI
        // timer.
        _engine.StartAllEnabledEncoders();
    }

    private void BtnStopAll_Click(object sender, RoutedEventArgs e)
    {
        _engine.StopAllEncoders();
        UpdateFooterStatus();
    }

    private void OnMainWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // The timers stop first, so no tick reads the engine after Dispose; the config is saved
        // before the engine goes away.
        _uiTimer.Stop();
        _updateCheckTimer.Stop();
        _config.Save();
        _engine.Dispose();
    }
}
