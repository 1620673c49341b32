/*
 * Immutable theme record holding an index, name, description and the WPF colors for each themed
 * window surface.
 */
using System.Windows.Media;

namespace QuaneNix.Models;

public sealed record AppTheme(
    int Index,
    string Name,
    string Description,
    Color BgTop,
    Color BgMiddle,
    Color BgBottom,
    Color HeaderLeft,
    Color HeaderRight,
    Color FrameBorder,
    Color TitleText,
    Color SubText,
    Color VuBorder,
    Color FooterBg
);
