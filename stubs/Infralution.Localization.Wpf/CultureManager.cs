// Plain stand-in written for this project: holds the user-interface culture and tells listeners
// when it changes.
using System.Globalization;

namespace Infralution.Localization.Wpf;

public static class CultureManager
{
    private static CultureInfo uiCulture;

    /// <summary>Raised after UICulture has been set to a different culture.</summary>
    public static event EventHandler UICultureChanged;

    /// <summary>Defaults to the thread's current UI culture until set.</summary>
    public static CultureInfo UICulture
    {
        get => uiCulture ?? CultureInfo.CurrentUICulture;
        set
        {
            if (value == null)
                throw new ArgumentNullException(nameof(value));
            if (value.Equals(uiCulture))
                return;

            uiCulture = value;
            UICultureChanged?.Invoke(null, EventArgs.Empty);
        }
    }
}
