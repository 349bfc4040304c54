// Plain stand-in written for this project: the current theme name and the resource keys of the
// theme brushes that the program overrides.
using System.Windows;

namespace ActiproSoftware.Windows.Themes;

/// <summary>Only the name is kept; the stand-in has no theme resources to switch.</summary>
public static class ThemeManager
{
    public static string CurrentTheme { get; set; }
}

public static class AssetResourceKeys
{
    public static readonly ResourceKey ButtonBackgroundHoverBrushKey = Key(nameof(ButtonBackgroundHoverBrushKey));
    public static readonly ResourceKey ButtonBorderHoverBrushKey = Key(nameof(ButtonBorderHoverBrushKey));
    public static readonly ResourceKey ContainerBackgroundLowBrushKey = Key(nameof(ContainerBackgroundLowBrushKey));
    public static readonly ResourceKey ContainerBackgroundMidBrushKey = Key(nameof(ContainerBackgroundMidBrushKey));
    public static readonly ResourceKey RibbonBackgroundNormalBrushKey = Key(nameof(RibbonBackgroundNormalBrushKey));
    public static readonly ResourceKey ToolBarTrayBackgroundNormalBrushKey = Key(nameof(ToolBarTrayBackgroundNormalBrushKey));
    public static readonly ResourceKey WindowBorderActiveBrushKey = Key(nameof(WindowBorderActiveBrushKey));
    public static readonly ResourceKey WindowBorderInactiveBrushKey = Key(nameof(WindowBorderInactiveBrushKey));
    public static readonly ResourceKey WindowTitleBarBackgroundActiveBrushKey = Key(nameof(WindowTitleBarBackgroundActiveBrushKey));
    public static readonly ResourceKey WindowTitleBarBackgroundInactiveBrushKey = Key(nameof(WindowTitleBarBackgroundInactiveBrushKey));
    public static readonly ResourceKey WindowTitleBarForegroundActiveBrushKey = Key(nameof(WindowTitleBarForegroundActiveBrushKey));
    public static readonly ResourceKey WindowTitleBarForegroundInactiveBrushKey = Key(nameof(WindowTitleBarForegroundInactiveBrushKey));

    private static ResourceKey Key(string name) => new ComponentResourceKey(typeof(AssetResourceKeys), name);
}
