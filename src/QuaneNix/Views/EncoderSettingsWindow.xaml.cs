/*
 * Edits the four encoder slot settings in a tabbed form. Edits go into private working copies, and
 * only the commit buttons push them back to the shared AppConfig and BroadcastEngine. The
 * constructor clones four entries of _config.Encoders into _workingSlots, fills the form from slot
 * 0, and starts a 500 ms timer that repaints connection state and listener counts from
 * _engine.Slots. The controls hold only one tab's values at a time. Switching tabs reads the form
 * into the old slot and then loads the new one, and _isLoadingTab keeps the tab handler quiet
 * during the load. The connect, custom-title, save-all and close buttons each read the current
 * form, clone working slots back into the config, save it and hand the result to the engine.
 */
using Microsoft.Win32;
using QuaneNix.Audio;
using QuaneNix.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace QuaneNix.Views;

/// <summary>
/// 4 Bağımsız Encoder Ayar Penceresi
/// </summary>
public partial class EncoderSettingsWindow : Window
{
    /// <summary>
    /// Shared configuration; Encoders is indexed 0–3 here and its entries are replaced with fresh
    /// clones whenever settings are committed.
    /// </summary>
    private readonly AppConfig _config;
    /// <summary>
    /// Slots is indexed 0–3 for live state, while ApplyEncoderSlotConfig is given a 1-based slot
    /// number (index + 1).
    /// </summary>
    private readonly BroadcastEngine _engine;
    /// <summary>
    /// One working copy per tab, so form edits do not reach _config until a commit button clones
    /// them back.
    /// </summary>
    private readonly System.Collections.Generic.List<EncoderSlotConfig> _workingSlots = new();
    
    /// <summary>
    /// Tab whose values currently sit in the controls; it must match the last LoadSlotIntoForm
    /// call, or ReadFormIntoSlot would write into the wrong slot.
    /// </summary>
    private int _currentTabIndex = 0;
    /// <summary>
    /// True only while LoadSlotIntoForm is filling controls, so tab selection events raised during
    /// a load are ignored.
    /// </summary>
    private bool _isLoadingTab = false;

    private readonly DispatcherTimer _statusTimer;

    public EncoderSettingsWindow(AppConfig config, BroadcastEngine engine)
    {
        InitializeComponent();
        
        _config = config;
        _engine = engine;

        // Yapılandırmayı çalışma kopyasına al
        for (int i = 0; i < 4; i++)
        {
            // Assumes _config.Encoders holds at least four entries; fewer would throw here.
            _workingSlots.Add(CloneSlot(_config.Encoders[i]));
        }

        // İlk sekmeyi doldur
        LoadSlotIntoForm(0);
        // Paints status once right away so headers are not blank until the first timer tick 500 ms
        // later.
        UpdateLiveStatusUI();

        // CANLI DURUM VE İSTATİSTİK GÜNCELLEMESİ (500ms)
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        _statusTimer.Tick += (_, _) => UpdateLiveStatusUI();
        _statusTimer.Start();

        this.Closed += (_, _) => { _statusTimer.Stop(); };
    }

    /// <summary>
    /// Builds a new object with every field copied, so committing a working slot never hands the
    /// engine the object the form keeps editing. A blank MetadataMode becomes "CustomText", so a
    /// clone can differ from its source in that field.
    /// </summary>
    private static EncoderSlotConfig CloneSlot(EncoderSlotConfig src)
    {
        return new EncoderSlotConfig
        {
            SlotIndex = src.SlotIndex,
            Name = src.Name,
            Enabled = src.Enabled,
            ServerType = src.ServerType,
            Host = src.Host,
            Port = src.Port,
            StatsPort = src.StatsPort,
            Password = src.Password,
            Username = src.Username,
            StreamId = src.StreamId,
            Mountpoint = src.Mountpoint,
            UseSsl = src.UseSsl,
            Codec = src.Codec,
            Bitrate = src.Bitrate,
            SampleRate = src.SampleRate,
            Channels = src.Channels,
            StationName = src.StationName,
            StationGenre = src.StationGenre,
            StationUrl = src.StationUrl,
            StationDescription = src.StationDescription,
            IsPublic = src.IsPublic,
            AutoReconnect = src.AutoReconnect,
            MetadataMode = string.IsNullOrWhiteSpace(src.MetadataMode) ? "CustomText" : src.MetadataMode,
            MetadataDefaultTitle = src.MetadataDefaultTitle,
            MetadataTextFilePath = src.MetadataTextFilePath
        };
    }

    // --- SEKME SEÇİM OLAYI ---
    private void EncoderTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // IsLoaded skips selection events raised while the window is being built; _isLoadingTab
        // skips those raised during a load.
        if (!IsLoaded || _isLoadingTab) return;

        int newTabIndex = EncoderTabs.SelectedIndex;
        // Rejects -1 (no selection) and reselecting the current tab, which would otherwise read
        // and reload identical values.
        if (newTabIndex < 0 || newTabIndex > 3 || newTabIndex == _currentTabIndex) return;

        // Bulunduğumuz sekmenin inputlardaki değerlerini çalışma listesine yaz
        ReadFormIntoSlot(_currentTabIndex);

        // Yeni sekmeyi forma yükle
        _currentTabIndex = newTabIndex;
        LoadSlotIntoForm(_currentTabIndex);
        UpdateLiveStatusUI();
    }

    private void LoadSlotIntoForm(int index)
    {
        // The flag is cleared in finally so an exception partway through cannot leave tab
        // switching muted.
        _isLoadingTab = true;
        try
        {
            var slot = _workingSlots[index];

            ChkEnabled.IsChecked = slot.Enabled;
            // Fallback tags apply only to blank values; a non-blank value that matches no item
            // selects the first item instead.
            SelectComboByTag(CmbServerType, slot.ServerType, "ShoutcastV2");
            TxtHost.Text = slot.Host;
            TxtPort.Text = slot.Port.ToString();
            TxtPassword.Text = slot.Password;
            // A StreamId below 1 is displayed as 1, but the slot keeps its old value until the
            // form is read back.
            TxtStreamId.Text = Math.Max(1, slot.StreamId).ToString();
            TxtMountpoint.Text = string.IsNullOrWhiteSpace(slot.Mountpoint) ? "/live" : slot.Mountpoint;
            TxtUsername.Text = slot.Username;
            ChkAutoReconnect.IsChecked = slot.AutoReconnect;
            ChkUseSsl.IsChecked = slot.UseSsl;

            SelectComboByTag(CmbCodec, slot.Codec, "MP3");
            // Numbers are matched as strings against item tags. For example, Bitrate 128 selects
            // the item tagged "128", while a value like 100 with no matching tag falls back to the
            // first item.
            SelectComboByTag(CmbBitrate, slot.Bitrate.ToString(), "128");
            SelectComboByTag(CmbSampleRate, slot.SampleRate.ToString(), "44100");
            SelectComboByTag(CmbChannels, slot.Channels.ToString(), "2");

            TxtStationName.Text = slot.StationName;
            TxtStationGenre.Text = slot.StationGenre;
            TxtStationUrl.Text = slot.StationUrl;

            SelectComboByTag(CmbMetadataMode, slot.MetadataMode, "CustomText");
            TxtDefaultTitle.Text = slot.MetadataDefaultTitle;
            TxtMetadataFile.Text = slot.MetadataTextFilePath;
            ChkIsPublic.IsChecked = slot.IsPublic;

            // Called directly because the combo handlers return early before the window is loaded,
            // as during the constructor's first load.
            UpdateProtocolFieldHighlights();
            UpdateMetadataModeHighlights();
        }
        finally
        {
            _isLoadingTab = false;
        }
    }

    private void ReadFormIntoSlot(int index)
    {
        // An out-of-range index is ignored rather than throwing.
        if (index < 0 || index > 3) return;
        var slot = _workingSlots[index];

        slot.Enabled = ChkEnabled.IsChecked == true;
        slot.ServerType = GetSelectedTag(CmbServerType, "ShoutcastV2");
        
        var newHost = TxtHost.Text.Trim();
        // Port text that is non-numeric or outside 1–65535 (e.g. "0" or "70000") keeps the
        // previous port.
        var newPort = slot.Port;
        if (int.TryParse(TxtPort.Text.Trim(), out var p) && p > 0 && p <= 65535)
            newPort = p;

        // Host veya port değiştiyse önbelleği sıfırla (Keşif ile yeni IP adresini bulabilsin)
        if (!string.Equals(slot.Host, newHost, StringComparison.OrdinalIgnoreCase) || slot.Port != newPort)
        {
            // StatsPort is cleared only on a real change. The host is compared case-insensitively,
            // so "Radio" becoming "RADIO" on the same port keeps the cached value.
            slot.StatsPort = 0;
        }

        slot.Host = newHost;
        slot.Port = newPort;
        // The password is stored exactly as typed, unlike most text fields here, which are
        // trimmed.
        slot.Password = TxtPassword.Text; // Boşlukları otomatik trim etmeyelim

        // Non-numeric or sub-1 stream IDs leave the existing value untouched.
        if (int.TryParse(TxtStreamId.Text.Trim(), out var sid) && sid >= 1)
            slot.StreamId = sid;

        // A blank mountpoint is stored as "/live", matching the default shown by LoadSlotIntoForm.
        slot.Mountpoint = string.IsNullOrWhiteSpace(TxtMountpoint.Text) ? "/live" : TxtMountpoint.Text.Trim();
        slot.Username = TxtUsername.Text.Trim();
        slot.AutoReconnect = ChkAutoReconnect.IsChecked == true;
        slot.UseSsl = ChkUseSsl.IsChecked == true;

        slot.Codec = GetSelectedTag(CmbCodec, "MP3");
        // The fallback strings only matter when nothing is selected; a tag that fails to parse
        // leaves the old number in place.
        if (int.TryParse(GetSelectedTag(CmbBitrate, "128"), out var b)) slot.Bitrate = b;
        if (int.TryParse(GetSelectedTag(CmbSampleRate, "44100"), out var s)) slot.SampleRate = s;
        if (int.TryParse(GetSelectedTag(CmbChannels, "2"), out var c)) slot.Channels = c;

        slot.StationName = TxtStationName.Text.Trim();
        slot.StationGenre = TxtStationGenre.Text.Trim();
        slot.StationUrl = TxtStationUrl.Text.Trim();

        slot.MetadataMode = GetSelectedTag(CmbMetadataMode, "CustomText");
        slot.MetadataDefaultTitle = TxtDefaultTitle.Text.Trim();
        slot.MetadataTextFilePath = TxtMetadataFile.Text.Trim();
        slot.IsPublic = ChkIsPublic.IsChecked == true;
    }

    // --- FORM OLAYLARI ---
    private void CmbServerType_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events fired while the window is still being built.
        if (!IsLoaded) return;
        UpdateProtocolFieldHighlights();
    }

    private void CmbMetadataMode_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateMetadataModeHighlights();
    }

    private void UpdateMetadataModeHighlights()
    {
        var mode = GetSelectedTag(CmbMetadataMode, "CustomText");
        // Any mode other than "TxtFile" (case-insensitive) is treated as custom-text mode.
        bool isTxtFile = string.Equals(mode, "TxtFile", StringComparison.OrdinalIgnoreCase);

        LblCustomTitle.Text = isTxtFile ? "Varsayılan Yazı:" : "Özel Yayın Yazısı:";
        
        // In file mode the send button is disabled and the file controls are enabled; 0.45 opacity
        // marks whichever group is inactive.
        BtnSendCustomTitle.IsEnabled = !isTxtFile;
        BtnSendCustomTitle.Opacity = isTxtFile ? 0.45 : 1.0;

        TxtMetadataFile.IsEnabled = isTxtFile;
        BtnBrowseMetadataFile.IsEnabled = isTxtFile;
        LblMetadataFile.Opacity = isTxtFile ? 1.0 : 0.45;
        TxtMetadataFile.Opacity = isTxtFile ? 1.0 : 0.45;
        BtnBrowseMetadataFile.Opacity = isTxtFile ? 1.0 : 0.45;
    }

    private void UpdateProtocolFieldHighlights()
    {
        string protocol = GetSelectedTag(CmbServerType, "ShoutcastV2");
        // These protocol comparisons are case-sensitive, unlike the tag matching in
        // SelectComboByTag.
        bool isShoutcastV2 = protocol == "ShoutcastV2";
        bool isIcecastOrBRAVANIACast = protocol == "IcecastV2" || protocol == "BRAVANIACast";
        bool isShoutcastV1 = protocol == "ShoutcastV1";

        // Stream ID: Sadece Shoutcast V2 için aktif
        TxtStreamId.IsEnabled = isShoutcastV2;
        LblStreamId.Opacity = isShoutcastV2 ? 1.0 : 0.45;
        TxtStreamId.Opacity = isShoutcastV2 ? 1.0 : 0.45;

        // Mount Point: Icecast V2 ve BRAVANIACast için aktif
        TxtMountpoint.IsEnabled = isIcecastOrBRAVANIACast;
        LblMountpoint.Opacity = isIcecastOrBRAVANIACast ? 1.0 : 0.45;
        TxtMountpoint.Opacity = isIcecastOrBRAVANIACast ? 1.0 : 0.45;

        // The mountpoint tooltip is set only for the two mount-based protocols; the Shoutcast
        // branches leave it as it was.
        if (protocol == "BRAVANIACast")
        {
            LblUsername.Text = "BRAVANIACast Kullanıcı:";
            TxtUsername.ToolTip = "BRAVANIACast kullanıcı adı (Varsayılan: source)";
            TxtMountpoint.ToolTip = "BRAVANIACast yayın noktası (Örn: /live veya /stream)";
        }
        else if (protocol == "IcecastV2")
        {
            LblUsername.Text = "Icecast Kullanıcı:";
            TxtUsername.ToolTip = "Icecast kullanıcı adı (Varsayılan: source)";
            TxtMountpoint.ToolTip = "Icecast yayın noktası (Örn: /live veya /stream)";
        }
        else if (isShoutcastV1)
        {
            LblUsername.Text = "DJ Kullanıcı Adı:";
            TxtUsername.ToolTip = "sc_trans AutoDJ için DJ kullanıcı adı (örn: ornekdj). Standart Shoutcast 1 için boş bırakabilirsiniz.";
        }
        else
        {
            LblUsername.Text = "DJ Kullanıcı Adı:";
            TxtUsername.ToolTip = "Shoutcast 2 DJ girişi için kullanıcı adı (Normal sunucu şifresinde boş bırakabilirsiniz)";
        }
    }

    // --- CANLI DURUM VE İSTATİSTİKLERİN UI'A BASILMASI ---
    private void UpdateLiveStatusUI()
    {
        // Parallel arrays map slot index 0–3 to that slot's tab header, summary dot and listener
        // label.
        var tabItems = new[] { TabEnc1, TabEnc2, TabEnc3, TabEnc4 };
        var dots = new[] { DotSum1, DotSum2, DotSum3, DotSum4 };
        var listenersTexts = new[] { TxtListenersEnc1, TxtListenersEnc2, TxtListenersEnc3, TxtListenersEnc4 };

        int totalListeners = 0;

        for (int i = 0; i < 4; i++)
        {
            var slotInstance = _engine.Slots[i];
            // Slots that are not connected count as zero. For example, connected slots with 5 and
            // 3 listeners plus an erroring slot give a total of "8 Kişi".
            int currentListeners = slotInstance.State == EncoderConnectionState.Connected ? slotInstance.CurrentListeners : 0;
            totalListeners += currentListeners;

            // Durum Rozetlerini Sekme Başlıklarında Güncelle
            string stateIcon = slotInstance.State switch
            {
                EncoderConnectionState.Connected => "🟢",
                EncoderConnectionState.Connecting or EncoderConnectionState.Reconnecting => "🟠",
                EncoderConnectionState.Error => "🔴",
                _ => "⚪"
            };
            
            tabItems[i].Header = slotInstance.State == EncoderConnectionState.Connected
                ? $"{stateIcon} {i + 1}. ENCODER (🎧 {currentListeners})"
                : $"{stateIcon} {i + 1}. ENCODER";

            // Özet Monitöründeki Noktalar
            Color dotColor = slotInstance.State switch
            {
                EncoderConnectionState.Connected => Color.FromRgb(34, 197, 94),   // Yeşil
                EncoderConnectionState.Connecting or EncoderConnectionState.Reconnecting => Color.FromRgb(245, 158, 11), // Turuncu
                EncoderConnectionState.Error => Color.FromRgb(239, 68, 68),       // Kırmızı
                _ => Color.FromRgb(148, 163, 184)                                 // Gri
            };
            // A new brush is created for every control on every tick.
            dots[i].Fill = new SolidColorBrush(dotColor);
            listenersTexts[i].Text = slotInstance.State == EncoderConnectionState.Connected ? $"{currentListeners} Kişi" : "Kapalı";
            listenersTexts[i].Foreground = new SolidColorBrush(
                slotInstance.State == EncoderConnectionState.Connected
                    ? Color.FromRgb(74, 222, 128)
                    : Color.FromRgb(148, 163, 184));
        }

        // Üstteki Toplam Yazısı
        TxtTotalListenersTop.Text = $"{totalListeners} Kişi";

        // Seçili Sekmenin Alt Durum Barı Güncellemesi
        var activeSlot = _engine.Slots[_currentTabIndex];

        Color mainDotColor = activeSlot.State switch
        {
            EncoderConnectionState.Connected => Color.FromRgb(22, 163, 74),
            EncoderConnectionState.Connecting or EncoderConnectionState.Reconnecting => Color.FromRgb(245, 158, 11),
            EncoderConnectionState.Error => Color.FromRgb(220, 38, 38),
            _ => Color.FromRgb(148, 163, 184)
        };
        StatusDot.Fill = new SolidColorBrush(mainDotColor);
        
        TxtCurrentTabListeners.Text = activeSlot.State == EncoderConnectionState.Connected ? $"{activeSlot.CurrentListeners} Kişi" : "0";
        // The song title is appended only when the slot is connected and the title is non-blank.
        string songTag = activeSlot.State == EncoderConnectionState.Connected && !string.IsNullOrWhiteSpace(activeSlot.CurrentSongTitle)
            ? $"  •  🎵 {activeSlot.CurrentSongTitle}" : "";
        TxtLiveStatus.Text = activeSlot.StatusMessage + songTag;
    }

    private void BtnConnectNow_Click(object sender, RoutedEventArgs e)
    {
        // Checking Enabled before reading the form means the committed slot is enabled even if the
        // box was unchecked.
        ChkEnabled.IsChecked = true; // Etkinleştir
        ReadFormIntoSlot(_currentTabIndex);
        var slot = _workingSlots[_currentTabIndex];

        // Only the current slot is committed; unsaved edits on other tabs stay in _workingSlots.
        _config.Encoders[_currentTabIndex] = CloneSlot(slot);
        _config.Save();

        // Motoru bu slot için uyandır ve bağlan
        _engine.ApplyEncoderSlotConfig(_currentTabIndex + 1, _config.Encoders[_currentTabIndex], true);
        UpdateLiveStatusUI();
    }

    private void BtnDisconnectNow_Click(object sender, RoutedEventArgs e)
    {
        // Acts on the engine slot only; Enabled and the saved config are left unchanged.
        _engine.Slots[_currentTabIndex].Disconnect();
        UpdateLiveStatusUI();
    }

    /// <summary>
    /// This handler is async void. After showing the confirmation it waits 1.8 s and restores the
    /// button's text and colour, so quick repeated clicks can overlap these resets.
    /// </summary>
    private async void BtnSendCustomTitle_Click(object sender, RoutedEventArgs e)
    {
        // Forces custom-text mode before the form is read, so the saved slot records CustomText.
        SelectComboByTag(CmbMetadataMode, "CustomText", "CustomText");
        UpdateMetadataModeHighlights();

        var text = TxtDefaultTitle.Text.Trim();
        // Blank text focuses the box and returns before saving, though the mode combo has already
        // been switched.
        if (string.IsNullOrWhiteSpace(text))
        {
            TxtDefaultTitle.Focus();
            return;
        }

        ReadFormIntoSlot(_currentTabIndex);
        _config.Encoders[_currentTabIndex] = CloneSlot(_workingSlots[_currentTabIndex]);
        _config.Save();

        var slotInstance = _engine.Slots[_currentTabIndex];
        // The saved config is applied to the slot before the title is sent.
        slotInstance.UpdateConfig(_config.Encoders[_currentTabIndex]);
        slotInstance.SendCustomTitleNow(text);

        // The label is picked from the slot state right after the send call returns.
        BtnSendCustomTitle.Content = slotInstance.State == EncoderConnectionState.Connected ? "✔ Özel Yazı Yayına Gönderildi!" : "✔ Özel Yazı Kaydedildi";
        BtnSendCustomTitle.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74));
        await System.Threading.Tasks.Task.Delay(1800);
        BtnSendCustomTitle.Content = "📡 Özel Yazıyı Anında Yayına Gönder";
        BtnSendCustomTitle.Background = new SolidColorBrush(Color.FromRgb(2, 132, 199));
    }

    private void BtnBrowseMetadataFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Otomasyon Çalan Şarkı (.txt) Dosyasını Seçin",
            Filter = "Metin Dosyaları (*.txt)|*.txt|Tüm Dosyalar (*.*)|*.*"
        };
        // ShowDialog returns a nullable bool, and cancelling leaves the form unchanged. A chosen
        // file only changes the form; nothing is saved until a commit.
        if (dlg.ShowDialog(this) == true)
        {
            TxtMetadataFile.Text = dlg.FileName;
            SelectComboByTag(CmbMetadataMode, "TxtFile", "TxtFile");
            UpdateMetadataModeHighlights();
        }
    }

    private void BtnSaveAll_Click(object sender, RoutedEventArgs e)
    {
        // Only the visible tab needs reading, because the other tabs were written to _workingSlots
        // when they were left.
        ReadFormIntoSlot(_currentTabIndex);

        for (int i = 0; i < 4; i++)
        {
            _config.Encoders[i] = CloneSlot(_workingSlots[i]);
            // Each slot is applied with its own Enabled flag before saving, so the engine changes
            // even when Save fails, which is what the warning below reports.
            _engine.ApplyEncoderSlotConfig(i + 1, _config.Encoders[i], _config.Encoders[i].Enabled);
        }
        // Save's result is checked only here; the other commit paths ignore it.
        if (!_config.Save())
        {
            MessageBox.Show(this, "Aktif kanallar yayına yönlendirildi, ancak ayarlar dosyaya kaydedilemedi:\n" + AppConfig.ConfigFilePath, "BRAVANIA ENCODER", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        MessageBox.Show(this, "4 Encoder kanalının ayarları kaydedildi ve aktif kanallar yayına yönlendirildi.", "BRAVANIA ENCODER", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Commits all four slots and saves like BtnSaveAll_Click, but calls UpdateConfig on each
        // slot instead of ApplyEncoderSlotConfig.
        ReadFormIntoSlot(_currentTabIndex);
        for (int i = 0; i < 4; i++)
        {
            _config.Encoders[i] = CloneSlot(_workingSlots[i]);
            _engine.Slots[i].UpdateConfig(_config.Encoders[i]);
        }
        _config.Save();
        this.Close();
    }

    // --- YARDIMCI COMBOBOX METODLARI ---
    private static void SelectComboByTag(ComboBox combo, string tagValue, string fallbackTag)
    {
        // A blank value uses the fallback. Tags are compared as strings case-insensitively, and
        // items that are not ComboBoxItem are skipped. With no match the first item is selected,
        // so even a missing fallback tag still leaves something selected.
        var target = string.IsNullOrWhiteSpace(tagValue) ? fallbackTag : tagValue;
        foreach (ComboBoxItem item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), target, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }

        if (combo.Items.Count > 0)
            combo.SelectedIndex = 0;
    }

    private static string GetSelectedTag(ComboBox combo, string fallback)
    {
        // Returns the fallback when nothing is selected, the selection is not a ComboBoxItem, or
        // its Tag is null.
        return combo.SelectedItem is ComboBoxItem cbi && cbi.Tag is not null ? cbi.Tag.ToString() ?? fallback : fallback;
    }
}
