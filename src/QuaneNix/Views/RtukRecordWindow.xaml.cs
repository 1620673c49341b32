/*
 * Lets the user edit the Rtuk recording settings: on/off, output folder, daily subfolders,
 * bitrate, retention and a weekly 7×24 grid of hours to record. The constructor builds the grid,
 * fills it from `_config.Rtuk`, then polls the engine's recorder every 500 ms for the live status.
 * `_hourButtons` is the link between the grid and the config. `LoadFromConfig` copies
 * `WeeklySchedule` into the buttons, and the bulk-select handlers only change the buttons. Nothing
 * reaches the config, disk or engine until `SaveToConfigAndApply` runs from Save or Close.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.IO;
using System.Diagnostics;
using Forms = System.Windows.Forms;
using QuaneNix.Models;
using QuaneNix.Audio;

namespace QuaneNix.Views;

public partial class RtukRecordWindow : Window
{
    private readonly AppConfig _config;
    private readonly BroadcastEngine _engine;
    /// <summary>
    /// Polls the recorder instead of being notified, so the status can lag by up to one interval.
    /// </summary>
    private readonly DispatcherTimer _statusTimer;
    private static readonly string[] DayNames = ["Pazartesi", "Salı", "Çarşamba", "Perşembe", "Cuma", "Cumartesi", "Pazar"];
    /// <summary>
    /// Indexed [day, hour], with days in `DayNames` order and hours 0–23; it is filled only by
    /// `BuildScheduleGrid`.
    /// </summary>
    private readonly ToggleButton[,] _hourButtons = new ToggleButton[7, 24];

    public RtukRecordWindow(AppConfig config, BroadcastEngine engine)
    {
        InitializeComponent();
        _config = config;
        _engine = engine;

        // Runs before `BuildScheduleGrid` and `LoadFromConfig`, which index `WeeklySchedule[d][h]`
        // for every d < 7 and h < 24.
        _config.Rtuk.EnsureValid();

        BuildScheduleGrid();
        LoadFromConfig();
        UpdateLiveStatusUI();

        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
        // Status is painted once right away, so the window does not wait 500 ms for its first
        // value.
        _statusTimer.Tick += (_, __) => UpdateLiveStatusUI();
        _statusTimer.Start();

        // Stops the timer so it no longer reads the recorder or touches controls after the window
        // is gone.
        Closed += (_, __) => _statusTimer.Stop();
    }

    /// <summary>
    /// Lays out an 8-row by 25-column grid: row 0 and column 0 hold headers, and cell (day d, hour
    /// h) sits at row d+1, column h+1. Clearing first lets the method rebuild cleanly, but
    /// `_hourButtons` is then overwritten with new buttons.
    /// </summary>
    private void BuildScheduleGrid()
    {
        ScheduleMatrixGrid.Children.Clear();
        ScheduleMatrixGrid.RowDefinitions.Clear();
        ScheduleMatrixGrid.ColumnDefinitions.Clear();

        // Column definitions: 1 for days + 24 for hours
        ScheduleMatrixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
        for (int c = 0; c < 24; c++)
        {
            ScheduleMatrixGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        // Row definitions: 1 for header row + 7 for days
        ScheduleMatrixGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(28) });
        for (int r = 0; r < 7; r++)
        {
            ScheduleMatrixGrid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        }

        // Corner Header: GÜN / SAAT
        var cornerTxt = new TextBlock
        {
            Text = "GÜN / SAAT",
            FontWeight = FontWeights.Bold,
            FontSize = 11.5,
            Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(4, 0, 0, 0)
        };
        Grid.SetRow(cornerTxt, 0);
        Grid.SetColumn(cornerTxt, 0);
        ScheduleMatrixGrid.Children.Add(cornerTxt);

        // Hour Headers (Columns 1 to 24)
        for (int h = 0; h < 24; h++)
        {
            // The `for` variable is shared by all iterations, so this copy gives each click
            // handler its own hour.
            int hourIndex = h;
            var hourHeaderBtn = new Button
            {
                Content = $"{h:00}",
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59)),
                BorderThickness = new Thickness(0),
                Margin = new Thickness(1),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"{h:00}:00 - {(h + 1) % 24:00}:00 sütununu tüm günlerde seç/bırak"
            };
            hourHeaderBtn.Click += (_, __) => ToggleHourColumn(hourIndex);

            Grid.SetRow(hourHeaderBtn, 0);
            Grid.SetColumn(hourHeaderBtn, h + 1);
            ScheduleMatrixGrid.Children.Add(hourHeaderBtn);
        }

        // Day Rows (Rows 1 to 7) and Cell Buttons (Columns 1 to 24)
        for (int d = 0; d < 7; d++)
        {
            // Per-iteration copy for the same reason as `hourIndex` above.
            int dayIndex = d;
            
            // Day Name Header
            var dayHeaderBtn = new Button
            {
                Content = DayNames[d],
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(8, 0, 4, 0),
                Margin = new Thickness(1, 2, 4, 2),
                Background = new SolidColorBrush(Color.FromRgb(241, 245, 249)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                Cursor = System.Windows.Input.Cursors.Hand,
                ToolTip = $"{DayNames[d]} gününün tüm saatlerini seç/bırak"
            };
            dayHeaderBtn.Click += (_, __) => ToggleDayRow(dayIndex);
            
            Grid.SetRow(dayHeaderBtn, d + 1);
            Grid.SetColumn(dayHeaderBtn, 0);
            ScheduleMatrixGrid.Children.Add(dayHeaderBtn);

            // Hour cell toggle buttons for the day
            for (int h = 0; h < 24; h++)
            {
                var toggleBtn = new ToggleButton
                {
                    Content = $"{h:00}",
                    FontSize = 10.5,
                    FontWeight = FontWeights.SemiBold,
                    Margin = new Thickness(1.5),
                    Cursor = System.Windows.Input.Cursors.Hand,
                    ToolTip = $"{DayNames[d]} • Saat {h:00}:00 - {(h + 1) % 24:00}:00 Kayıt"
                };

                // Set dynamic colors when checked/unchecked
                toggleBtn.Checked += (_, __) => UpdateCellVisual(toggleBtn, true);
                // Every later `IsChecked` change repaints the cell through these handlers, so the
                // bulk-select methods only need to set `IsChecked`.
                toggleBtn.Unchecked += (_, __) => UpdateCellVisual(toggleBtn, false);

                _hourButtons[d, h] = toggleBtn;

                Grid.SetRow(toggleBtn, d + 1);
                Grid.SetColumn(toggleBtn, h + 1);
                ScheduleMatrixGrid.Children.Add(toggleBtn);
            }
        }
    }

    /// <summary>
    /// Gives a cell its selected (green) or unselected (gray) brushes; a new brush is made on each
    /// call.
    /// </summary>
    private static void UpdateCellVisual(ToggleButton btn, bool isChecked)
    {
        if (isChecked)
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74)); // Emerald
            btn.Foreground = Brushes.White;
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(21, 128, 61));
        }
        else
        {
            btn.Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)); // Soft Gray
            btn.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            btn.BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225));
        }
    }

    /// <summary>
    /// Pushes the config into the controls without writing anything back.
    /// </summary>
    private void LoadFromConfig()
    {
        var c = _config.Rtuk;
        ChkRtukEnabled.IsChecked = c.Enabled;
        TxtOutputFolder.Text = c.OutputFolder;
        ChkDailySubfolders.IsChecked = c.CreateDailySubfolders;

        // Select matching ComboBoxItem by Tag
        SelectComboByTag(CmbBitrate, c.Bitrate.ToString(), "64");
        // Values are matched against the items' Tag strings; a value with no matching item selects
        // the first item instead.
        SelectComboByTag(CmbRetention, c.RetentionDays.ToString(), "0");

        // Populate toggle grid
        for (int d = 0; d < 7; d++)
        {
            for (int h = 0; h < 24; h++)
            {
                bool isSelected = c.WeeklySchedule[d][h];
                _hourButtons[d, h].IsChecked = isSelected;
                // Needed because a new `ToggleButton` is already unchecked, and setting false
                // raises no `Unchecked` event. Without this call, unselected cells would never get
                // the gray look.
                UpdateCellVisual(_hourButtons[d, h], isSelected);
            }
        }
    }

    /// <summary>
    /// Order matters: the controls are copied into the config, the config is saved, and only then
    /// is it handed to the engine, so the engine never runs settings that were not written. The
    /// status is then refreshed at once instead of at the next timer tick.
    /// </summary>
    private void SaveToConfigAndApply()
    {
        var c = _config.Rtuk;
        c.Enabled = ChkRtukEnabled.IsChecked == true;
        c.OutputFolder = TxtOutputFolder.Text.Trim();
        c.CreateDailySubfolders = ChkDailySubfolders.IsChecked == true;

        // Parse selected settings
        if (int.TryParse(GetSelectedTag(CmbBitrate, "64"), out int br))
            c.Bitrate = br;
        // If the tag does not parse, the existing `Bitrate` or `RetentionDays` is kept unchanged.
        if (int.TryParse(GetSelectedTag(CmbRetention, "0"), out int ret))
            c.RetentionDays = ret;

        // Save toggle grid states
        for (int d = 0; d < 7; d++)
        {
            for (int h = 0; h < 24; h++)
            {
                c.WeeklySchedule[d][h] = _hourButtons[d, h].IsChecked == true;
            }
        }

        _config.Save();

        _engine.ApplyRtukConfig(c);
        UpdateLiveStatusUI();
    }

    /// <summary>
    /// Row toggle: one unchecked hour is enough to select the whole row. For example, 23 of 24
    /// checked becomes 24, and all 24 checked clears the row.
    /// </summary>
    private void ToggleDayRow(int dayIndex)
    {
        // If there's any unselected hour in this row, select all. Otherwise, deselect all.
        bool selectAll = false;
        for (int h = 0; h < 24; h++)
        {
            if (_hourButtons[dayIndex, h].IsChecked != true)
            {
                selectAll = true;
                break;
            }
        }

        for (int h = 0; h < 24; h++)
        {
            _hourButtons[dayIndex, h].IsChecked = selectAll;
        }
    }

    /// <summary>
    /// Same rule as `ToggleDayRow`, applied down one hour across all 7 days.
    /// </summary>
    private void ToggleHourColumn(int hourIndex)
    {
        // If there's any unselected day in this column, select all. Otherwise, deselect all.
        bool selectAll = false;
        for (int d = 0; d < 7; d++)
        {
            if (_hourButtons[d, hourIndex].IsChecked != true)
            {
                selectAll = true;
                break;
            }
        }

        for (int d = 0; d < 7; d++)
        {
            _hourButtons[d, hourIndex].IsChecked = selectAll;
        }
    }

    private void BtnSelectAllWeek_Click(object sender, RoutedEventArgs e)
    {
        for (int d = 0; d < 7; d++)
            for (int h = 0; h < 24; h++)
                _hourButtons[d, h].IsChecked = true;
    }

    /// <summary>
    /// Replaces the whole selection: days 0–4 get all 24 hours, and days 5–6 are cleared.
    /// </summary>
    private void BtnSelectWeekdays_Click(object sender, RoutedEventArgs e)
    {
        for (int d = 0; d < 7; d++)
            for (int h = 0; h < 24; h++)
                _hourButtons[d, h].IsChecked = (d < 5); // Pazartesi - Cuma
    }

    /// <summary>
    /// Replaces the whole selection with hours 8 through 19 on every day, which is 12 cells per day
    /// and 84 in total.
    /// </summary>
    private void BtnSelectDaytime_Click(object sender, RoutedEventArgs e)
    {
        for (int d = 0; d < 7; d++)
            for (int h = 0; h < 24; h++)
                _hourButtons[d, h].IsChecked = (h >= 8 && h < 20); // 08:00 - 20:00
    }

    private void BtnClearAll_Click(object sender, RoutedEventArgs e)
    {
        for (int d = 0; d < 7; d++)
            for (int h = 0; h < 24; h++)
                _hourButtons[d, h].IsChecked = false;
    }

    private void BtnBrowseFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new Forms.FolderBrowserDialog
        {
            Description = "RTÜK Saatlik Ses Kayıtlarının Kaydedileceği Klasörü Seçin",
            SelectedPath = TxtOutputFolder.Text,
            ShowNewFolderButton = true
        };

        // A cancelled dialog or a blank path leaves the current folder text unchanged.
        if (dialog.ShowDialog() == Forms.DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath))
        {
            TxtOutputFolder.Text = dialog.SelectedPath;
        }
    }

    /// <summary>
    /// A blank folder does nothing. Otherwise the folder is created if absent and opened through
    /// the shell, and any failure is shown as a warning instead of being thrown.
    /// </summary>
    private void BtnOpenFolder_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            string folder = TxtOutputFolder.Text.Trim();
            if (string.IsNullOrWhiteSpace(folder)) return;

            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo { FileName = folder, UseShellExecute = true });
        }
        catch (Exception ex)
        {
            System.Windows.MessageBox.Show(this, "Klasör açılamadı: " + ex.Message, "BRAVANIA ENCODER", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void UpdateLiveStatusUI()
    {
        var recorder = _engine.RtukRecorder;
        RecDot.Fill = recorder.IsRecording
            ? new SolidColorBrush(Color.FromRgb(22, 163, 74))
            : new SolidColorBrush(Color.FromRgb(148, 163, 184));
        // `StatusText` is copied as is, with no formatting of its own.
        TxtRtukLiveStatus.Text = recorder.StatusText;
    }

    private void BtnSave_Click(object sender, RoutedEventArgs e)
    {
        SaveToConfigAndApply();
        System.Windows.MessageBox.Show(this, "RTÜK Saatlik Kayıt ve Haftalık Zamanlayıcı ayarları kaydedildi.", "BRAVANIA ENCODER", MessageBoxButton.OK, MessageBoxImage.Information);
    }

    /// <summary>
    /// Closing through this button always saves and applies first.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        SaveToConfigAndApply();
        Close();
    }

    /// <summary>
    /// Matching ignores case. A blank `tagValue` is replaced by `fallbackTag`, and if no item
    /// matches, index 0 is selected when the list is not empty.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, string tagValue, string fallbackTag)
    {
        string val = string.IsNullOrWhiteSpace(tagValue) ? fallbackTag : tagValue;
        foreach (var item in combo.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Tag?.ToString(), val, StringComparison.OrdinalIgnoreCase))
            {
                combo.SelectedItem = item;
                return;
            }
        }
        if (combo.Items.Count > 0) combo.SelectedIndex = 0;
    }

    /// <summary>
    /// Returns `fallback` when nothing is selected, when the selection is not a `ComboBoxItem`, or
    /// when its Tag is null.
    /// </summary>
    private static string GetSelectedTag(ComboBox combo, string fallback)
    {
        if (combo.SelectedItem is ComboBoxItem item && item.Tag != null)
            return item.Tag.ToString() ?? fallback;
        return fallback;
    }
}
