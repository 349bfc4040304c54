/*
 * Switches the running application's look between the Light, Dark and Custom themes, on demand or
 * when a theme-changed message arrives, always reading the chosen theme from the general settings
 * model. Each switch runs on the UI thread and replaces the app's theme colour dictionary, picks
 * the matching Actipro theme, and writes or removes brushes kept directly in the application
 * resources. Custom resolves to a Light or Dark base, which drives the Actipro theme, the window
 * border colour and whether the dark-only control overrides are loaded. Every step first removes
 * what the previous switch added, so repeated calls don't pile up dictionaries.
 */
namespace CircuitToolsV3.Implementations.Services
{
    using System;
    using System.IO;
    using System.Linq;
    using System.Windows;
    using ActiproSoftware.Windows.Themes;
    using CircuitToolsV3.Implementations.Enums;
    using CircuitToolsV3.Implementations.Messages;
    using CircuitToolsV3.Implementations.Themes;
    using CircuitToolsV3.Interfaces.Models;
    using CircuitToolsV3.Interfaces.Services;
    using CommunityToolkit.Mvvm.Messaging;

    /// <summary>
    /// The two nullable fields hold the dictionaries this service added itself, so the next switch
    /// can remove exactly those instances.
    /// </summary>
    public class ThemeService : ServiceBase, IThemeService, IInitializeService, IRecipient<ThemeChangedMessage>
    {
        private readonly IGeneralSettingsModel generalSettingsModel;
        private const string ThemeDictionaryPath = "Implementations/Resources/Themes/";

        // Keep track of the current XML theme dictionary
        private ResourceDictionary? currentXmlThemeDictionary = null;

        // Track the native control overrides dictionary
        private ResourceDictionary? nativeControlOverrides = null;

        public ThemeService(IGeneralSettingsModel iGeneralSettingsModel)
        {
            this.generalSettingsModel = iGeneralSettingsModel;
        }

        /// <summary>
        /// Handlers are registered before the first apply, so a theme change sent from then on is
        /// not missed.
        /// </summary>
        public void Initialize()
        {
            // Register message handlers
            this.Messenger.RegisterAll(this);

            // Apply initial theme
            this.ApplyTheme(this.generalSettingsModel.Theme);
        }

        /// <summary>
        /// The message content is ignored and the theme is re-read from the settings model, so the
        /// setting must be updated before the message is sent.
        /// </summary>
        public void Receive(ThemeChangedMessage message)
        {
            this.ApplyTheme(this.generalSettingsModel.Theme);
        }

        /// <summary>
        /// Public entry point, callable from any thread; all resource work is sent to the
        /// dispatcher of the current application.
        /// </summary>
        public void ApplyTheme(AppTheme theme)
        {
            // Ensure this runs on the UI thread
            var dispatcher = System.Windows.Application.Current?.Dispatcher;
            // With no application object, for example during shutdown, nothing is changed and no
            // error is raised.
            if (dispatcher == null)
            {
                return;
            }

            if (dispatcher.CheckAccess())
            {
                this.ApplyThemeOnUiThread(theme);
            }
            else
            {
                // Invoke is synchronous, so a caller on a background thread waits until the theme
                // has been fully applied.
                dispatcher.Invoke(() => this.ApplyThemeOnUiThread(theme));
            }
        }

        private void ApplyThemeOnUiThread(AppTheme theme)
        {
            // Only IOException is caught, which WPF raises when a XAML dictionary at a relative
            // Source cannot be found. Steps that already ran stay applied; any other exception
            // reaches the caller.
            try
            {
                // Get the application resources
                var resources = System.Windows.Application.Current.Resources;
                // Theme dictionaries are found by a Source containing the themes folder, e.g.
                // "Implementations/Resources/Themes/DarkTheme.xaml". A dictionary with no Source,
                // like one built from the custom config, never matches, which is why that one is
                // tracked in a field.
                var mergedDictionaries = resources.MergedDictionaries;

                // Remove previous theme dictionary if it exists
                var existingThemeDictionaries = mergedDictionaries
                    .Where(d => d.Source?.OriginalString.Contains(ThemeDictionaryPath) ?? false)
                    .ToList();

                // The matches were copied into a list first, because removing items while
                // enumerating the live collection would throw.
                foreach (var dict in existingThemeDictionaries)
                {
                    mergedDictionaries.Remove(dict);
                }

                // Additionally, if we previously added an XML theme dictionary, ensure it is removed
                if (this.currentXmlThemeDictionary != null)
                {
                    // Removal uses reference identity, so only the exact instance added earlier is
                    // taken out.
                    mergedDictionaries.Remove(this.currentXmlThemeDictionary);
                    this.currentXmlThemeDictionary = null;
                }

                // For Custom theme, create and add the XML-based theme dictionary
                if (theme == AppTheme.Custom)
                {
                    // A null result means the custom configuration could not be turned into a
                    // dictionary. The Light theme file is then loaded so theme colour keys still
                    // resolve.
                    var customThemeDict = ThemeConfigurationLoader.CreateResourceDictionary(AppTheme.Custom);
                    if (customThemeDict != null)
                    {
                        this.currentXmlThemeDictionary = customThemeDict;
                        mergedDictionaries.Add(customThemeDict);
                    }
                    else
                    {
                        // Fallback to Light theme if XML loading failed
                        var fallbackDictPath = ThemeDictionaryPath + "LightTheme.xaml";
                        var fallbackDict = new ResourceDictionary { Source = new Uri(fallbackDictPath, UriKind.Relative) };
                        mergedDictionaries.Add(fallbackDict);
                    }
                }
                else
                {
                    // Add new theme dictionary for Light or Dark
                    var themeDictionaryPath = theme == AppTheme.Dark
                        ? ThemeDictionaryPath + "DarkTheme.xaml"
                        : ThemeDictionaryPath + "LightTheme.xaml";
                    // The relative Uri is resolved against the application, and setting Source
                    // loads the XAML straight away.
                    var newThemeDictionary = new ResourceDictionary { Source = new Uri(themeDictionaryPath, UriKind.Relative) };
                    mergedDictionaries.Add(newThemeDictionary);
                }

                // Resolve the "Custom" alias to its actual base theme (Light or Dark).
                var effectiveTheme = theme == AppTheme.Custom
                    ? ThemeConfigurationLoader.GetCustomThemeBase()
                    : theme;

                // Apply ActiproUI theme
                ActiproSoftware.Windows.Themes.ThemeManager.CurrentTheme = effectiveTheme == AppTheme.Dark ? "MetroDark" : "MetroLight";

                // Apply ActiproUI custom resource overrides for Custom theme
                if (theme == AppTheme.Custom)
                {
                    // These brushes are written into the application's own dictionary, not a
                    // merged one. In WPF that dictionary is searched before its merged
                    // dictionaries, so the values win over both theme files.
                    ApplyCustomActiproResources();
                }
                else
                {
                    // Leaving Custom has to remove those top-level brushes, or the custom colours
                    // would keep hiding the Light or Dark theme values.
                    ClearCustomActiproResources();
                }

                // Sync window border brushes with the theme
                var windowBorderBrush = new System.Windows.Media.SolidColorBrush(
                    effectiveTheme == AppTheme.Dark
                        ? System.Windows.Media.Color.FromRgb(63, 63, 70)
                        : System.Windows.Media.Color.FromRgb(171, 173, 179));
                // Freezing makes the brush immutable, so one instance can be shared by both keys.
                // Active and inactive borders get the same colour, so focus does not change the
                // border: dark grey (63,63,70) for Dark and light grey (171,173,179) for Light and
                // a Light-based Custom.
                windowBorderBrush.Freeze();
                System.Windows.Application.Current.Resources[ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowBorderActiveBrushKey] = windowBorderBrush;
                System.Windows.Application.Current.Resources[ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowBorderInactiveBrushKey] = windowBorderBrush;

                // Load and apply native control color overrides
                this.LoadNativeControlOverrides(effectiveTheme);
            }
            catch (IOException)
            {
            }
        }

        /// <summary>
        /// Loads the native control overrides dictionary for the specified theme.
        /// </summary>
        private void LoadNativeControlOverrides(AppTheme theme)
        {
            // Called last so the dark overrides are appended after the theme dictionary added
            // above.
            var mergedDictionaries = System.Windows.Application.Current.Resources.MergedDictionaries;

            // Remove previous native control overrides
            if (this.nativeControlOverrides != null)
            {
                // Always removed first, so switching from Dark to Light or to a Light-based Custom
                // drops the dark overrides.
                mergedDictionaries.Remove(this.nativeControlOverrides);
                this.nativeControlOverrides = null;
            }

            // Native control overrides are only needed for Dark theme
            if (theme != AppTheme.Dark)
            {
                return;
            }

            // Load the dedicated native control overrides dictionary for Dark theme
            var overridePath = "Implementations/Resources/NativeControlOverrides.xaml";
            // A missing file throws IOException here, which the caller's catch swallows. The field
            // has then already been assigned but the dictionary was never added.
            this.nativeControlOverrides = new ResourceDictionary
            {
                Source = new Uri(overridePath, UriKind.Relative),
            };

            // Add at the end to ensure it overrides the base themes
            mergedDictionaries.Add(this.nativeControlOverrides);
        }

        /// <summary>
        /// Applies custom ActiproUI resource overrides from theme config file for Custom theme.
        /// </summary>
        private static void ApplyCustomActiproResources()
        {
            // A null result leaves every Actipro resource at its MetroDark or MetroLight value.
            var customColors = ThemeConfigurationLoader.LoadThemeColors(AppTheme.Custom);
            if (customColors == null)
            {
                return;
            }

            // Each config colour name maps to several Actipro keys. For example, a
            // RibbonBackground colour also repaints both title bar states and the toolbar tray.
            var resources = System.Windows.Application.Current.Resources;

            // Map theme config keys to ActiproUI resource keys
            var actiproMappings = new System.Collections.Generic.Dictionary<string, object[]>
            {
                // RibbonBackground controls main ribbon area and title bar background
                ["RibbonBackground"] = new object[]
                {
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.RibbonBackgroundNormalBrushKey,
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarBackgroundActiveBrushKey,
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarBackgroundInactiveBrushKey,
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.ToolBarTrayBackgroundNormalBrushKey
                },

                // RibbonForeground controls title bar text
                ["RibbonForeground"] = new object[]
                {
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarForegroundActiveBrushKey,
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarForegroundInactiveBrushKey
                },

                // RibbonAccent controls button hover state
                ["RibbonAccent"] = new object[]
                {
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.ButtonBackgroundHoverBrushKey,
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.ButtonBorderHoverBrushKey
                },

                // DividerColor controls the low and mid container backgrounds
                ["DividerColor"] = new object[]
                {
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.ContainerBackgroundLowBrushKey,
                    ActiproSoftware.Windows.Themes.AssetResourceKeys.ContainerBackgroundMidBrushKey
                }
            };

            // Apply each mapping - all resources for a given color key share the same brush instance
            foreach (var mapping in actiproMappings)
            {
                var colorKey = mapping.Key;
                var resourceKeys = mapping.Value;

                // A colour name missing from the config is skipped, so resources already set for
                // that key are left as they are.
                if (customColors.TryGetValue(colorKey, out var color))
                {
                    // Create one frozen brush per color key - this ensures all resources
                    // that need this color share the same immutable brush instance
                    var brush = new System.Windows.Media.SolidColorBrush(color);
                    brush.Freeze();

                    // Apply the same brush instance to all resource keys
                    foreach (var resourceKey in resourceKeys)
                    {
                        // The indexer adds the key or replaces its value, so repeated Custom
                        // applies overwrite the earlier brushes rather than failing.
                        resources[resourceKey] = brush;
                    }
                }
            }
        }

        /// <summary>
        /// Clears custom ActiproUI resource overrides.
        /// </summary>
        private static void ClearCustomActiproResources()
        {
            // This key list must stay in step with the mapping in ApplyCustomActiproResources. A
            // key added there but not here would survive a switch away from Custom.
            var resources = System.Windows.Application.Current.Resources;

            // Remove all custom ActiproUI resource overrides
            var allActiproKeys = new object[]
            {
                ActiproSoftware.Windows.Themes.AssetResourceKeys.RibbonBackgroundNormalBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarBackgroundActiveBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarBackgroundInactiveBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.ToolBarTrayBackgroundNormalBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarForegroundActiveBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.WindowTitleBarForegroundInactiveBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.ButtonBackgroundHoverBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.ButtonBorderHoverBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.ContainerBackgroundLowBrushKey,
                ActiproSoftware.Windows.Themes.AssetResourceKeys.ContainerBackgroundMidBrushKey
            };

            foreach (var key in allActiproKeys)
            {
                // Only entries in the application's own dictionary are removed. Values from merged
                // dictionaries and the Actipro theme are untouched and become visible again.
                if (resources.Contains(key))
                {
                    resources.Remove(key);
                }
            }
        }
    }
}
