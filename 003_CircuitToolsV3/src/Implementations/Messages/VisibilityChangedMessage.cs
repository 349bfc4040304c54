/*
 * Carries a WPF Visibility (Visible, Hidden or Collapsed) as Value; only Create builds instances.
 */
using System.Windows;
using CommunityToolkit.Mvvm.Messaging.Messages;

namespace CircuitToolsV3.Implementations.Messages;

public class VisibilityChangedMessage : ValueChangedMessage<Visibility>
{
    private VisibilityChangedMessage(Visibility visibility) : base(visibility)
    {
    }

    public static VisibilityChangedMessage Create(Visibility visibility)
    {
        return new(visibility);
    }
}
