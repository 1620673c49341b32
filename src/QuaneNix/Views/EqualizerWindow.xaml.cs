/*
 * Lets the user edit the equalizer while audio runs. The constructor repairs the config, builds
 * ten vertical band sliders in code and loads the stored values into them. After that, every
 * slider or checkbox change writes the rounded value into the shared AppConfig's Equalizer and
 * hands it to the BroadcastEngine at once. Both buttons save the config to disk and close the
 * window.
 */
using QuaneNix.Audio;
using QuaneNix.Models;
using System;
using System.Windows;
using System.Windows.Controls;

namespace QuaneNix.Views;

public partial class EqualizerWindow : Window
{
    private readonly AppConfig       _config;
    private readonly BroadcastEngine _engine;
    private readonly Slider[]        _bandSliders    = new Slider[10];
    private readonly TextBlock[]     _bandValueTexts = new TextBlock[10];
    /// <summary>
    /// Stays true until the constructor has loaded the stored values. While it is set, the handlers
    /// only update labels, so the clamped, tick-snapped values set at load are not written back
    /// into the config or sent to the engine.
    /// </summary>
    private          bool            _isInitializing = true;

    public EqualizerWindow(AppConfig config, BroadcastEngine engine)
    {
        InitializeComponent();
        _config = config;
        _engine = engine;

        // BandGainsDb dizisinin 10 elemanlı olduğundan emin ol
        _config.EnsureValid();

        // Must run before the values are loaded, since the loop below indexes `_bandSliders` and
        // `_bandValueTexts`.
        BuildBandSliders();

        var eq = _config.Equalizer;
        ChkEqEnabled.IsChecked = eq.Enabled;
        // Stored values outside the sliders' -12 to +12 dB range are clamped for display only. The
        // config keeps the stored value until that slider is moved.
        SldPreamp.Value        = Math.Clamp(eq.PreampDb, -12.0, 12.0);
        TxtPreampValue.Text    = FormatDb(SldPreamp.Value);
        for (int i = 0; i < 10; i++)
        {
            _bandSliders[i].Value    = Math.Clamp(eq.BandGainsDb[i], -12.0, 12.0);
            _bandValueTexts[i].Text  = FormatDb(_bandSliders[i].Value);
        }

        _isInitializing = false;
    }

    // 10 dikey bant sürgüsü: üstte dB değeri, ortada sürgü, altta frekans etiketi
    private void BuildBandSliders()
    {
        BandsGrid.Children.Clear();
        for (int i = 0; i < 10; i++)
        {
            // Copied on each pass so each handler gets its own band. A lambda capturing `i` would
            // see 10 after the loop and index past the arrays.
            int bandIndex = i;

            var valueText = new TextBlock
            {
                Text = FormatDb(0),
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var slider = new Slider
            {
                Orientation = Orientation.Vertical,
                Minimum = -12,
                Maximum = 12,
                TickFrequency = 0.5,
                IsSnapToTickEnabled = true,
                Height = 180,
                Margin = new Thickness(0, 4, 0, 4),
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = EqualizerConfig.BandLabels[i]
            };
            slider.ValueChanged += (_, _) => OnBandChanged(bandIndex);

            var label = new TextBlock
            {
                Text = EqualizerConfig.BandLabels[i],
                FontWeight = FontWeights.Bold,
                FontSize = 11,
                HorizontalAlignment = HorizontalAlignment.Center
            };

            var column = new StackPanel();
            column.Children.Add(valueText);
            column.Children.Add(slider);
            column.Children.Add(label);

            _bandSliders[i]    = slider;
            _bandValueTexts[i] = valueText;
            BandsGrid.Children.Add(column);
        }
    }

    /// <summary>
    /// The format has three sections: positive, negative and zero. For example, 3.5 gives "+3.5
    /// dB", -2 gives "-2.0 dB" and 0 gives "0.0 dB".
    /// </summary>
    private static string FormatDb(double val) => $"{val:+0.0;-0.0;0.0} dB";

    // ── UI Event Handlers ──

    private void OnBandChanged(int index)
    {
        // Rounding to one decimal keeps floating-point noise from the slider out of both the label
        // and the stored gain.
        var val = Math.Round(_bandSliders[index].Value, 1);
        _bandValueTexts[index].Text = FormatDb(val);

        if (!_isInitializing)
        {
            _config.Equalizer.BandGainsDb[index] = val;
            _engine.ApplyEqualizerConfig(_config.Equalizer);
        }
    }

    private void ChkEqEnabled_Changed(object sender, RoutedEventArgs e)
    {
        if (_isInitializing) return;
        _config.Equalizer.Enabled = ChkEqEnabled.IsChecked == true;
        _engine.ApplyEqualizerConfig(_config.Equalizer);
    }

    private void SldPreamp_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The preamp slider's ValueChanged can fire while InitializeComponent is still loading the
        // window, before the text block exists.
        if (TxtPreampValue == null) return;
        var val = Math.Round(SldPreamp.Value, 1);
        TxtPreampValue.Text = FormatDb(val);

        if (!_isInitializing)
        {
            _config.Equalizer.PreampDb = val;
            _engine.ApplyEqualizerConfig(_config.Equalizer);
        }
    }

    private void BtnFlat_Click(object sender, RoutedEventArgs e)
    {
        // Her sürgü kendi ValueChanged olayıyla config'e yazar ve canlı uygular
        SldPreamp.Value = 0.0;
        foreach (var slider in _bandSliders)
            slider.Value = 0.0;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        // Either button saves before closing, so changes already applied live are kept on disk.
        _config.Save();
        this.Close();
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        _config.Save();
        this.Close();
    }
}
