/*
 * Carries the points, colour, cursor and reference flag of one map trace. It registers with the
 * messenger when constructed and unregisters in the finalizer.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.ViewModels;
public class MapDataViewModel : ObservableRecipient, IMapDataViewModel
{
    public string Key { get; set; } = string.Empty;
    public List<MapDataPoint> DataPoints { get; set; } = [];
    public MapDataViewModel()
    {
        // Registers all IRecipient<> interface message handlers in this type.
        Messenger.RegisterAll(this);
    }

    /// <summary>
    /// This runs only when the garbage collector finalises the object, so unregistering happens at
    /// that point and not when the object falls out of use.
    /// </summary>
    ~MapDataViewModel()
    {
        // Unregister all message handlers in this recipient.
        Messenger.UnregisterAll(this);
    }

    private MapDataPoint cursorBackingField;
    public MapDataPoint Cursor { get => cursorBackingField; set => SetProperty(ref cursorBackingField, value); }
    public Color Color { get; set; }
    public bool IsReferenceLap { get; set; }
}
