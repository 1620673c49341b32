/*
 * A settings window for choosing an audio capture mode (loopback, input or test tone), a device
 * for that mode and an input gain; most changes go to the running BroadcastEngine immediately
 * instead of waiting for Save. The constructor loads values from AppConfig, fills the device list,
 * then starts a 35 ms timer that polls the engine's VU levels and capture status until the window
 * closes. _isInitializing silences handlers while controls are set from code, and
 * _isApplyingSelection blocks re-entry into ApplyLiveSelection. Both the Save and Close buttons
 * write the config.
 */
using QuaneNix.Audio;
using QuaneNix.Models;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace QuaneNix.Views;

public partial class AudioSettingsWindow : Window
{
    private readonly AppConfig             _config;
    private readonly BroadcastEngine       _engine;
    private readonly DispatcherTimer       _meterTimer;
    /// <summary>
    /// Starts true because setting IsChecked and SldGain.Value in the constructor raises Checked
    /// and ValueChanged, which must not write config or touch the engine yet.
    /// </summary>
    private          bool                  _isInitializing       = true;
    private          bool                  _isApplyingSelection  = false;

    public AudioSettingsWindow(AppConfig config, BroadcastEngine engine)
    {
        InitializeComponent();
        _config = config;
        _engine = engine;

        // A null mode falls back to Loopback; an unknown string leaves every radio button
        // unchecked, while GetCurrentMode still reports Loopback.
        var mode = _config.Audio.CaptureMode ?? "Loopback";
        RbLoopback.IsChecked   = mode == "Loopback";
        RbInput.IsChecked      = mode == "Input";
        RbTestTone.IsChecked   = mode == "TestTone";

        // Clamped to the slider range, so a stored 25 shows as 20.
        SldGain.Value          = Math.Clamp(_config.Audio.InputGainDb, -20.0, 20.0);
        // Positive, negative and zero sections give "+3.0 dB", "-3.0 dB" and "0.0 dB".
        TxtGainValue.Text      = $"{SldGain.Value:+0.0;-0.0;0.0} dB";

        PopulateDeviceList(mode, _config.Audio.DeviceId);

        _isInitializing = false;

        _meterTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(35)
        };
        _meterTimer.Tick += OnMeterTimerTick;
        _meterTimer.Start();

        this.Closed += (_, _) => 
        { 
            // Stops polling the engine once the window is gone.
            _meterTimer.Stop(); 
        };
    }

    private void OnMeterTimerTick(object? sender, EventArgs e)
    {
        // Engine levels are scaled by 100 and clamped, so 0.42 gives 42 and 1.3 gives 100.
        PbLeft.Value  = Math.Clamp(_engine.VuLeft  * 100.0, 0, 100);
        PbRight.Value = Math.Clamp(_engine.VuRight * 100.0, 0, 100);
        // Aktif kaynağı her tick'te güncelle (döngü yok, sadece okuma)
        TxtActiveStatus.Text = "Aktif Kaynak: " + _engine.ActiveCaptureStatus;
    }

    // ── UI Event Handlers ──

    private string GetCurrentMode()
    {
        if (RbInput.IsChecked == true) return "Input";
        if (RbTestTone.IsChecked == true) return "TestTone";
        return "Loopback";
    }

    private void PopulateDeviceList(string mode, string selectedId)
    {
        // Restoring the previous value keeps constructor calls silent and later calls live, while
        // the SelectionChanged raised by ItemsSource and SelectedItem below is ignored.
        bool wasInitializing = _isInitializing;
        _isInitializing = true;
        try
        {
            var devices = BroadcastEngine.GetAvailableDevices(mode);
            CmbDevices.ItemsSource = devices;

            var match = devices.FirstOrDefault(d => d.Id == (selectedId ?? ""));
            // With no matching id the first device is chosen, or nothing when the list is empty.
            CmbDevices.SelectedItem = match ?? devices.FirstOrDefault();
        }
        finally
        {
            _isInitializing = wasInitializing;
        }
    }

    private void CaptureMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        var mode = GetCurrentMode();
        // An empty id usually selects the new mode's first device, which ApplyLiveSelection then
        // applies once.
        PopulateDeviceList(mode, "");
        ApplyLiveSelection();
    }

    private void CmbDevices_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_isInitializing) return;
        ApplyLiveSelection();
    }

    private void BtnRefreshDevices_Click(object sender, RoutedEventArgs e)
    {
        var mode = GetCurrentMode();
        var currentId = (CmbDevices.SelectedItem as AudioDeviceItem)?.Id ?? "";
        // SelectionChanged is suppressed here, so refreshing only updates the list; the engine
        // keeps its device until the next live selection or Save.
        PopulateDeviceList(mode, currentId);
    }

    private void SldGain_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire during InitializeComponent before the label exists.
        if (TxtGainValue == null) return;
        var val = Math.Round(SldGain.Value, 1);
        TxtGainValue.Text = $"{val:+0.0;-0.0;0.0} dB";

        if (!_isInitializing)
        {
            _config.Audio.InputGainDb = val;
            _engine.Dsp.UpdateParameters(val, _config.Equalizer, 48000);
        }
    }

    private void BtnResetGain_Click(object sender, RoutedEventArgs e)
    {
        SldGain.Value = 0.0;
    }

    // ── ApplyLiveSelection: Canlı Seçimi Uygula ──
    // Kaydetme butonuna basmadan seçimi BroadcastEngine'e anlık yansıtır.
    private void ApplyLiveSelection()
    {
        // Prevents a nested call if the engine update raises UI events that route back here.
        if (_isApplyingSelection) return;
        _isApplyingSelection = true;
        try
        {
            var mode = GetCurrentMode();
            var selectedDevice = CmbDevices.SelectedItem as AudioDeviceItem;
            _config.Audio.CaptureMode  = mode;
            _config.Audio.DeviceId     = selectedDevice?.Id             ?? "";
            _config.Audio.DeviceName   = selectedDevice?.FriendlyName   ?? "";
            _config.Audio.InputGainDb  = Math.Round(SldGain.Value, 1);

            _engine.ApplyAudioDeviceConfig(_config.Audio);
        }
        finally
        {
            _isApplyingSelection = false;
        }
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Applying first makes the saved config match what the engine is using.
        ApplyLiveSelection();
        _config.Save();
        this.Close();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _config.Save();
        this.Close();
    }
}
