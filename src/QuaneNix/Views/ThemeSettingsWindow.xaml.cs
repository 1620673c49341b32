/*
 * Shows one clickable preview card for each theme in `ThemeCatalog.Themes` and keeps a ring around
 * the current one. Clicking a card stores its index in the config, saves at once, moves the
 * highlight and passes the theme to the `onThemeSelected` callback. `_cardBorders` keeps the cards
 * in catalog order so that `HighlightSelectedCard` can find them by position.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaneNix.Models;

namespace QuaneNix.Views;

public partial class ThemeSettingsWindow : Window
{
    private readonly AppConfig _config;
    private readonly Action<AppTheme> _onThemeSelected;
    /// <summary>
    /// Parallel to `ThemeCatalog.Themes`: element i is the card for `Themes[i]`.
    /// </summary>
    private readonly List<Border> _cardBorders = [];

    public ThemeSettingsWindow(AppConfig config, Action<AppTheme> onThemeSelected)
    {
        InitializeComponent();
        _config = config;
        _onThemeSelected = onThemeSelected;

        BuildThemeCards();
        // Replaces the gray border each card starts with. A `ThemeIndex` outside the list leaves
        // no card ringed, and every card gets its theme's own frame color.
        HighlightSelectedCard(_config.ThemeIndex);
    }

    private void BuildThemeCards()
    {
        ThemesGrid.Children.Clear();
        _cardBorders.Clear();

        // Each card previews the theme with its top, middle and bottom background colors as a
        // diagonal gradient. It also shows a round swatch in the frame color and the theme name
        // and description in the theme's text colors.
        foreach (var theme in ThemeCatalog.Themes)
        {
            // ── Card Border ─────────────────────────────────────────────
            var cardBorder = new Border
            {
                CornerRadius = new CornerRadius(8),
                BorderThickness = new Thickness(2.5),
                BorderBrush = new SolidColorBrush(Color.FromRgb(203, 213, 225)),
                Margin = new Thickness(5),
                Padding = new Thickness(10, 6, 10, 6),
                Cursor = System.Windows.Input.Cursors.Hand
            };

            // Apply theme background gradient as card preview
            cardBorder.Background = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 1),
                GradientStops = new GradientStopCollection
                {
                    new GradientStop(theme.BgTop, 0.0),
                    new GradientStop(theme.BgMiddle, 0.55),
                    new GradientStop(theme.BgBottom, 1.0)
                }
            };

            // ── Card Content ─────────────────────────────────────────────
            var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };

            // The description's left margin of 22 matches the 14-wide swatch plus its 8-wide right
            // margin, so the description lines up under the name.
            var headerStack = new StackPanel { Orientation = Orientation.Horizontal };
            
            // Color Palette Swatch Indicator
            var swatch = new Border
            {
                Width = 14,
                Height = 14,
                CornerRadius = new CornerRadius(7),
                Background = new SolidColorBrush(theme.FrameBorder),
                BorderBrush = Brushes.White,
                BorderThickness = new Thickness(1.5),
                Margin = new Thickness(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center
            };

            var nameText = new TextBlock
            {
                Text = theme.Name,
                Foreground = new SolidColorBrush(theme.TitleText),
                FontWeight = System.Windows.FontWeights.Bold,
                FontSize = 13
            };

            headerStack.Children.Add(swatch);
            headerStack.Children.Add(nameText);

            var descText = new TextBlock
            {
                Text = theme.Description,
                Foreground = new SolidColorBrush(theme.SubText),
                FontSize = 11,
                Margin = new Thickness(22, 2, 0, 0),
                TextTrimming = TextTrimming.CharacterEllipsis
            };

            stack.Children.Add(headerStack);
            stack.Children.Add(descText);
            cardBorder.Child = stack;

            // ── Click Target Event ────────────────────────────────────────
            int idx = theme.Index;
            // Saves on every click instead of waiting for Close, so a selection is kept even if
            // the window is shut some other way. The highlight compares list positions with `idx`,
            // so it is correct only when `theme.Index` equals the theme's position in
            // `ThemeCatalog.Themes`.
            cardBorder.MouseLeftButtonDown += (_, __) =>
            {
                _config.ThemeIndex = idx;
                _config.Save();
                HighlightSelectedCard(idx);
                _onThemeSelected(theme);
            };

            _cardBorders.Add(cardBorder);
            ThemesGrid.Children.Add(cardBorder);
        }
    }

    /// <summary>
    /// The selected card gets a 3-wide green ring. All others return to their theme's frame color
    /// at 1.5 wide, so only one card is ever ringed.
    /// </summary>
    private void HighlightSelectedCard(int selectedIndex)
    {
        for (int i = 0; i < _cardBorders.Count; i++)
        {
            if (i == selectedIndex)
            {
                _cardBorders[i].BorderBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94)); // Emerald selected ring
                _cardBorders[i].BorderThickness = new Thickness(3);
            }
            else
            {
                _cardBorders[i].BorderBrush = new SolidColorBrush(ThemeCatalog.Themes[i].FrameBorder);
                _cardBorders[i].BorderThickness = new Thickness(1.5);
            }
        }
    }

    private void BtnClose_Click(object sender, RoutedEventArgs e)
    {
        // Clicks on cards have already saved, so this saves again without changing anything the
        // cards set.
        _config.Save();
        Close();
    }
}
