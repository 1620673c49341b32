/*
 * Holds a fixed list of ten colour themes and hands one out by position. Each entry is an AppTheme
 * built from an index, a Turkish display name, a Turkish description and ten colours given as RGB
 * triples. GetByIndex is the lookup path: any index outside the list returns the first theme
 * instead of throwing, so every lookup yields a usable theme. The list is built once, when the
 * class is first touched, and shared by all callers.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace QuaneNix.Models;

/// <summary>
/// Static, so the themes are shared across the program with no instance to create or own.
/// </summary>
public static class ThemeCatalog
{
    /// <summary>
    /// GetByIndex looks themes up by list position, and each entry's first argument repeats that
    /// position from 0 to 9; moving, inserting or removing an entry means renumbering the ones
    /// after it to keep the two in step. The first entry is also the fallback for out-of-range
    /// lookups. Color.FromRgb sets alpha to 255, so every colour here is fully opaque.
    /// </summary>
    public static readonly IReadOnlyList<AppTheme> Themes = new List<AppTheme>
    {
        // 1. Klasik Stüdyo Gümüş (Varsayılan)
        new AppTheme(
            0,
            "1. Klasik Stüdyo Gümüş (Varsayılan)",
            "Parlak beyaz ve metalik gümüş geçişli klasik stüdyo görünümü",
            Color.FromRgb(255, 255, 255), Color.FromRgb(241, 245, 249), Color.FromRgb(203, 213, 225),
            Color.FromRgb(15, 23, 42), Color.FromRgb(30, 58, 138), Color.FromRgb(51, 65, 85), Color.FromRgb(15, 23, 42),
            Color.FromRgb(51, 65, 85), Color.FromRgb(202, 138, 4), Color.FromRgb(15, 23, 42)),

        // 2. Gece Siyahı & Altın (Dark Gold)
        new AppTheme(
            1,
            "2. Gece Siyahı & Altın (Dark Gold)",
            "Koyu obsidyen zemin üzerinde altın sarısı stüdyo vurguları",
            Color.FromRgb(11, 15, 25), Color.FromRgb(17, 24, 39), Color.FromRgb(30, 41, 59),
            Color.FromRgb(120, 53, 15), Color.FromRgb(17, 24, 39), Color.FromRgb(234, 179, 8), Color.FromRgb(254, 240, 138),
            Color.FromRgb(226, 232, 240), Color.FromRgb(250, 204, 21), Color.FromRgb(9, 13, 22)),

        // 3. Karbon & Kırmızı (Broadcast Pro)
        new AppTheme(
            2,
            "3. Karbon & Kırmızı (Broadcast Pro)",
            "Profesyonel yayıncılar için koyu karbon ve canlı kırmızı tema",
            Color.FromRgb(24, 24, 27), Color.FromRgb(39, 39, 42), Color.FromRgb(24, 24, 27),
            Color.FromRgb(153, 27, 27), Color.FromRgb(24, 24, 27), Color.FromRgb(220, 38, 38), Color.FromRgb(254, 226, 226),
            Color.FromRgb(212, 212, 216), Color.FromRgb(239, 68, 68), Color.FromRgb(15, 15, 18)),

        // 4. Okyanus Mavisi (Deep Ocean)
        new AppTheme(
            3,
            "4. Okyanus Mavisi (Deep Ocean)",
            "Derin lacivert ve okyanus mavisi stüdyo atmosferi",
            Color.FromRgb(8, 47, 73), Color.FromRgb(12, 74, 110), Color.FromRgb(15, 23, 42),
            Color.FromRgb(3, 105, 161), Color.FromRgb(15, 23, 42), Color.FromRgb(56, 189, 248), Color.FromRgb(224, 242, 254),
            Color.FromRgb(186, 230, 253), Color.FromRgb(56, 189, 248), Color.FromRgb(7, 25, 46)),

        // 5. Zümrüt Yeşili (Emerald Studio)
        new AppTheme(
            4,
            "5. Zümrüt Yeşili (Emerald Studio)",
            "Göz yormayan zümrüt yeşili ve koyu orman tonları",
            Color.FromRgb(5, 46, 22), Color.FromRgb(6, 78, 59), Color.FromRgb(15, 23, 42),
            Color.FromRgb(21, 128, 61), Color.FromRgb(6, 78, 59), Color.FromRgb(74, 222, 128), Color.FromRgb(220, 252, 231),
            Color.FromRgb(187, 247, 208), Color.FromRgb(74, 222, 128), Color.FromRgb(4, 31, 16)),

        // 6. Siber Mor & Neon (Cyber Violet)
        new AppTheme(
            5,
            "6. Siber Mor & Neon (Cyber Violet)",
            "Modern mor ve neon pembe/mavi dijital radyo teması",
            Color.FromRgb(30, 27, 75), Color.FromRgb(49, 16, 66), Color.FromRgb(15, 23, 42),
            Color.FromRgb(109, 40, 217), Color.FromRgb(157, 23, 77), Color.FromRgb(192, 132, 252), Color.FromRgb(243, 232, 255),
            Color.FromRgb(233, 213, 255), Color.FromRgb(232, 121, 249), Color.FromRgb(19, 16, 48)),

        // 7. Buz Mavisi & Platin (Arctic Light)
        new AppTheme(
            6,
            "7. Buz Mavisi & Platin (Arctic Light)",
            "Ferah açık buz mavisi ve platin geçişli aydınlık tema",
            Color.FromRgb(240, 249, 255), Color.FromRgb(224, 242, 254), Color.FromRgb(186, 230, 253),
            Color.FromRgb(2, 132, 199), Color.FromRgb(30, 64, 175), Color.FromRgb(2, 132, 199), Color.FromRgb(12, 74, 110),
            Color.FromRgb(3, 105, 161), Color.FromRgb(2, 132, 199), Color.FromRgb(12, 74, 110)),

        // 8. Kehribar Lambalı Amfi (Vintage Tube)
        new AppTheme(
            7,
            "8. Kehribar Lambalı Amfi (Vintage Tube)",
            "Sıcak kahve ve kehribar tonlarında analog radyo stüdyosu",
            Color.FromRgb(39, 23, 10), Color.FromRgb(69, 26, 3), Color.FromRgb(28, 25, 23),
            Color.FromRgb(180, 83, 9), Color.FromRgb(69, 26, 3), Color.FromRgb(245, 158, 11), Color.FromRgb(254, 243, 199),
            Color.FromRgb(253, 230, 138), Color.FromRgb(245, 158, 11), Color.FromRgb(24, 15, 7)),

        // 9. Titanyum Çelik (Titanium Slate)
        new AppTheme(
            8,
            "9. Titanyum Çelik (Titanium Slate)",
            "Endüstriyel metalik çelik grisi profesyonel konsol görünümü",
            Color.FromRgb(51, 65, 85), Color.FromRgb(30, 41, 59), Color.FromRgb(15, 23, 42),
            Color.FromRgb(71, 85, 105), Color.FromRgb(15, 23, 42), Color.FromRgb(148, 163, 184), Color.FromRgb(248, 250, 252),
            Color.FromRgb(203, 213, 225), Color.FromRgb(250, 204, 21), Color.FromRgb(15, 23, 42)),

        // 10. Kraliyet Bordosu (Royal Crimson)
        new AppTheme(
            9,
            "10. Kraliyet Bordosu (Royal Crimson)",
            "Zengin bordo ve altın detaylı özel stüdyo teması",
            Color.FromRgb(59, 7, 20), Color.FromRgb(76, 5, 25), Color.FromRgb(24, 10, 15),
            Color.FromRgb(159, 18, 57), Color.FromRgb(76, 5, 25), Color.FromRgb(251, 113, 133), Color.FromRgb(255, 228, 230),
            Color.FromRgb(254, 205, 211), Color.FromRgb(250, 204, 21), Color.FromRgb(35, 4, 12))
    };

    /// <summary>
    /// Looks a theme up by position in Themes and never throws for a bad index.
    /// </summary>
    public static AppTheme GetByIndex(int index)
    {
        // Guards both ends: with ten themes, -1 and 10 each fall back to Themes[0], while 0
        // through 9 pass through.
        if (index < 0 || index >= Themes.Count) return Themes[0];
        // The returned entry's own index field matches this position as long as the list stays
        // numbered in order.
        return Themes[index];
    }
}
