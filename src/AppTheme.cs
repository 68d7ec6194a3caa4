using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace Pelvovo.Intelligence;

// The app sits on a near-black #131211 surface. Every palette slot has a dark
// and a light value, and `Publish` writes the active one into the application
// resources under the slot's key.
//
// Windows that are already built are walked by `Apply`: brushes whose color
// belongs to the palette are swapped for the active mode's brush, and a few
// stock colors (white, black, the light greys) are mapped onto palette slots.
//
// `StyleTitleBar` reaches what the resources cannot: the title bar is drawn
// by Windows rather than WPF. `DWMWA_USE_IMMERSIVE_DARK_MODE` gives the caption
// buttons their dark rendering, `DWMWA_CAPTION_COLOR` gives the caption the
// window's own background color, and `DWMWA_TEXT_COLOR` gives the caption text
// the app's foreground color.
public static class AppTheme
{
    /// <summary>
    /// The value is passed by reference with an explicit byte size; every attribute set below uses
    /// a four-byte int payload.
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint hwnd, int attribute, ref int value, int size);

    /// <summary>
    /// Only "Dark" and "Light" are ever stored here; `Get` treats anything but "Light" as dark.
    /// </summary>
    public static string Mode { get; private set; } = "Dark";

    /// <summary>
    /// Switches the published theme resources and applies the same mode to
    /// the given window, the main window and every other open window.
    /// </summary>
    public static void SetMode(string mode, Window? activeWindow = null)
    {
        // Any other string would publish dark brushes while `Mode` claimed otherwise, so it is
        // rejected before anything changes.
        if (mode is not ("Dark" or "Light"))
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        Mode = mode;
        // Resources are published before windows are walked, so brushes resolved from them already
        // carry the new mode.
        Publish();

        if (Application.Current is not { } application)
        {
            return;
        }

        // The active window is styled first; it is styled again if it is also in `Windows`, which
        // is harmless because remapping a palette brush is idempotent.
        activeWindow ??= application.MainWindow;
        if (activeWindow is not null)
        {
            Apply(activeWindow);
        }

        foreach (Window window in application.Windows)
        {
            Apply(window);
        }
    }

    // Every palette slot: key, dark, light. The key is the one `Get` takes
    // and the one `Publish` writes into the application resources.
    //
    // `Accent` and `AccentHover` differ between the modes too, and
    // `AccentText` is the foreground paired with an amber fill.
    private static readonly (string Key, string Dark, string Light)[] Slots =
    [
        ("Bg",           "#131211", "#F6F2EA"),
        ("Deep",         "#0E0D0C", "#EDE7DB"),
        ("Surface",      "#1A1816", "#EFE9DE"),
        ("Panel",        "#1F1D1A", "#FFFDF8"),
        ("Btn",          "#2A2723", "#E9E2D4"),
        ("Line",         "#34302B", "#DDD4C3"),
        ("LineStrong",   "#4A443C", "#C4B8A2"),
        ("Text",         "#F1ECE3", "#231F18"),
        ("Body",         "#CFC8BC", "#4A4336"),
        ("Muted",        "#9A9285", "#7A7160"),
        ("Subtle",       "#6F685D", "#8C8372"),
        ("Accent",       "#E0A93B", "#A16E0B"),
        ("AccentHover",  "#EDBB55", "#B8820F"),
        ("AccentSoft",   "#3A2E14", "#F4E8CB"),
        ("AccentText",   "#1A1408", "#FFFFFF"),
        ("Selected",     "#2E2513", "#EBDDB8"),
        ("Warning",      "#E88A5B", "#B2491B"),
        ("Error",        "#EF7B7B", "#C0392B"),
        ("Overlay",      "#1FFFFFFF", "#14000000"),
    ];

    // Returns the frozen brush for a slot in the active mode, cached per mode.
    public static SolidColorBrush Get(string key)
    {
        // The mode is part of the cache key, for example "Light:Bg", so switching modes never
        // returns a brush from the other palette.
        string cacheKey = Mode + ":" + key;
        if (Cache.TryGetValue(cacheKey, out SolidColorBrush? cached))
        {
            return cached;
        }

        // `First` throws for an unknown key, so only keys listed in `Slots` may be passed.
        var (_, dark, light) = Slots.First(x => x.Key == key);
        var brush = new SolidColorBrush(
            (Color)ColorConverter.ConvertFromString(Mode == "Light" ? light : dark)!);
        // Frozen brushes are immutable and can be shared between windows and threads, which the
        // cache relies on.
        brush.Freeze();
        Cache[cacheKey] = brush;
        return brush;
    }

    // Returns the `Get` brush when `hex` is one of the palette's colors, and a
    // plain solid brush otherwise. No match, no behaviour change.
    public static SolidColorBrush Themed(string hex)
    {
        // An unparsable string throws here.
        Color color = (Color)ColorConverter.ConvertFromString(hex)!;
        string? key = Find(color);
        return key is null ? new SolidColorBrush(color) : Get(key);
    }

    // Slots the palette is deliberately not allowed to match.
    //
    // `Overlay` is translucent, not a surface at all.
    //
    // `AccentText` exists only to pair with `Accent`, and in the light set it
    // is `#FFFFFF`, a perfectly ordinary value everywhere else. Matched, every
    // white foreground in the app would be taken for accent text.
    private static readonly HashSet<string> NotMatched = ["Overlay", "AccentText"];

    private static string? Find(Color color)
    {
        // Alpha is dropped from the comparison, so a translucent version of a palette color still
        // matches its slot.
        string hex = Hex(color);
        // Slots are scanned in order, so if two slots ever share a value the earlier key wins.
        foreach (var (key, dark, light) in Slots)
        {
            if (!NotMatched.Contains(key)
                    && (string.Equals(hex, dark, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(hex, light, StringComparison.OrdinalIgnoreCase)))
            {
                return key;
            }
        }
        return null;
    }

    private static readonly Dictionary<string, SolidColorBrush> Cache = [];

    /// <summary>
    /// Pushes the active palette into the application's resources. Safe to call
    /// before any view exists.
    /// </summary>
    public static void Publish()
    {
        // No application yet means nothing to publish; `Get` still works and fills the cache.
        ResourceDictionary? resources = Application.Current?.Resources;
        if (resources is null)
        {
            return;
        }

        foreach (var slot in Slots)
        {
            // Assigning by key replaces the previous mode's brush, and anything referencing these
            // keys dynamically picks up the change.
            resources[slot.Key] = Get(slot.Key);
        }
    }

    // Draws the window's caption in the active theme: the dark-mode flag, the
    // caption surface and the caption text, from the same DWM attributes for
    // both modes.
    private static void StyleTitleBar(Window window)
    {
        // `COLORREF` stores red in the low byte, so #131211 becomes 0x111213.
        static int Bgr(Color color) =>
            color.R | (color.G << 8) | (color.B << 16);

        try
        {
            // `EnsureHandle` creates the native window if needed, so the caption can be styled
            // before the window is shown.
            nint hwnd = new WindowInteropHelper(window).EnsureHandle();
            int dark = Mode == "Dark" ? 1 : 0;
            // `DWMWA_USE_IMMERSIVE_DARK_MODE` is 20; its `BOOL` payload is 4 bytes.
            DwmSetWindowAttribute(hwnd, 20, ref dark, sizeof(int));

            // `DWMWA_CAPTION_COLOR` is 35, a four-byte `COLORREF`.
            int caption = Bgr(Get("Bg").Color);
            DwmSetWindowAttribute(hwnd, 35, ref caption, sizeof(uint));

            // `DWMWA_TEXT_COLOR` is 36, also a `COLORREF`.
            int foreground = Bgr(Get("Text").Color);
            DwmSetWindowAttribute(hwnd, 36, ref foreground, sizeof(uint));
        }
        catch
        {
            // Not supported by this Windows version, or the window has no
            // handle yet. Either way the caption keeps its default look.
        }
    }

    /// <summary>
    /// Styles the title bar, sets the window's own brushes and remaps the
    /// brushes of everything inside it.
    /// </summary>
    public static void Apply(Window window)
    {
        StyleTitleBar(window);
        // Setting these directly replaces any local brush the window had, whatever its color.
        window.Background = Get("Bg");
        window.Foreground = Get("Text");

        if (window.Content is DependencyObject root)
        {
            // Reference equality keeps the visited set from being fooled by elements that override
            // `Equals`.
            ApplyChildren(root, new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance));
        }
    }

    // Walks both the logical and the visual tree once per node. Elements that
    // belong to a control template are left to the template.
    private static void ApplyChildren(DependencyObject parent, HashSet<DependencyObject> visited)
    {
        // A node reached through both the logical and the visual tree is handled only once.
        if (!visited.Add(parent))
        {
            return;
        }

        // Template parts are skipped for styling but still walked, so their logical or visual
        // children are reached.
        if (parent is not FrameworkElement { TemplatedParent: not null })
        {
            ApplyElement(parent);
        }

        try
        {
            // Logical children that are plain data, such as strings, are filtered out by the type
            // check.
            foreach (DependencyObject child in LogicalTreeHelper.GetChildren(parent).OfType<DependencyObject>())
            {
                ApplyChildren(child, visited);
            }
        }
        catch (InvalidOperationException)
        {
        }

        int count;
        try
        {
            // Some objects in a logical tree are not visuals; asking for their visual children
            // throws, and then only the logical walk counts.
            count = VisualTreeHelper.GetChildrenCount(parent);
        }
        catch (InvalidOperationException)
        {
            return;
        }

        for (int i = 0; i < count; i++)
        {
            ApplyChildren(VisualTreeHelper.GetChild(parent, i), visited);
        }
    }

    // A button's background is mapped first, so an amber fill gets
    // `AccentText` as its foreground rather than the label color.
    private static void ApplyElement(DependencyObject element)
    {
        switch (element)
        {
            // Only a brush set on the text block itself is remapped. An inherited one, such as an
            // accent button's text color, is not pinned, so it keeps following its parent.
            case TextBlock text when text.ReadLocalValue(TextBlock.ForegroundProperty) != DependencyProperty.UnsetValue:
                text.Foreground = MapForeground(text.Foreground);
                break;
            case Button button:
            {
                // The mapped background is kept so the accent test below sees the final brush, not
                // the original.
                Brush background = MapBackground(button.Background);
                button.Background = background;
                button.BorderBrush = MapBorder(button.BorderBrush);
                button.Foreground = IsAccent(background) ? Get("AccentText") : MapForeground(button.Foreground);
                break;
            }
            case Control control:
                control.Foreground = MapForeground(control.Foreground);
                control.Background = MapBackground(control.Background);
                control.BorderBrush = MapBorder(control.BorderBrush);
                break;
            case Border border:
                border.Background = MapBackground(border.Background);
                border.BorderBrush = MapBorder(border.BorderBrush);
                break;
            case Panel panel:
                panel.Background = MapBackground(panel.Background);
                break;
        }
    }

    /// <summary>
    /// A fully transparent brush never counts as accent even if its RGB matches.
    /// </summary>
    private static bool IsAccent(Brush brush) =>
        brush is SolidColorBrush { Color.A: > 0 } solid && Find(solid.Color) == "Accent";

    // A palette color maps to its slot; plain white, black and dim grey text
    // map to the text slots. Everything else is left alone.
    private static Brush MapForeground(Brush brush)
    {
        // Gradients, image brushes, null and fully transparent brushes pass through unchanged.
        if (brush is not SolidColorBrush { Color.A: not 0 } solid)
        {
            return brush;
        }

        string? key = Find(solid.Color);
        if (key is not null)
        {
            return Get(key);
        }

        // Hex is always upper-case with six digits, so these literals compare exactly.
        return Hex(solid.Color) switch
        {
            "#FFFFFF" or "#000000" => Get("Text"),
            "#696969" => Get("Muted"),
            _ => brush,
        };
    }

    // A palette color maps to its slot; white and the stock light greys map
    // to `Surface`. Everything else is left alone.
    private static Brush MapBackground(Brush brush)
    {
        if (brush is not SolidColorBrush { Color.A: not 0 } solid)
        {
            return brush;
        }

        string? key = Find(solid.Color);
        if (key is not null)
        {
            return Get(key);
        }

        // Pure white maps to `Surface` here but to `Text` as a foreground, so the same color is
        // treated differently by role.
        return Hex(solid.Color) switch
        {
            "#FFFFFF" or "#F0F0F0" or "#EFEFEF" or "#F5F5F5" => Get("Surface"),
            _ => brush,
        };
    }

    private static Brush MapBorder(Brush brush)
    {
        if (brush is not SolidColorBrush { Color.A: not 0 } solid)
        {
            return brush;
        }

        string? key = Find(solid.Color);
        // Borders have no fallback map; only palette colors change.
        return key is null ? brush : Get(key);
    }

    private static string Hex(Color color) =>
        $"#{color.R:X2}{color.G:X2}{color.B:X2}";

    /// <summary>
    /// Index 0 is the "Bg" slot; reordering `Slots` would change this result.
    /// </summary>
    public static string? BackgroundColor(string mode) =>
        mode switch
        {
            "Dark" => Slots[0].Dark,
            "Light" => Slots[0].Light,
            _ => throw new ArgumentOutOfRangeException(nameof(mode)),
        };
}
