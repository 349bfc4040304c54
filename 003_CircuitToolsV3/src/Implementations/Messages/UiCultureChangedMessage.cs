/*
 * Carries a UiCulture enum value as Value, passed through unchanged; the private constructor
 * leaves Create as the only way to build instances.
 */
using CircuitToolsV3.Implementations.Enums;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class UiCultureChangedMessage : ValueChangedMessage<UiCulture>
{
    private UiCultureChangedMessage(UiCulture culture) : base(culture)
    {
    }

    public static UiCultureChangedMessage Create(UiCulture culture)
    {
        return new(culture);
    }
}
