/*
 * Written for this project: sent by GeneralSettingsModel when the theme setting changes. ThemeService
 * re-applies the theme, MapView restyles the map background and VideoViewModel reloads its button
 * images. It carries no value.
 */
namespace CircuitToolsV3.Implementations.Messages;

public class ThemeChangedMessage
{
    private ThemeChangedMessage() { }

    public static ThemeChangedMessage Create()
    {
        return new();
    }
}
