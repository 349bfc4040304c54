/*
 * Holds one lap's trace for the map: its key, the points to draw, its colour, whether it is the
 * reference lap, and a cursor point whose changes are announced to bindings. The constructor
 * registers the instance with the messenger for any message handlers it implements.
 */
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Interfaces.ViewModels;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Messaging;
using System.Collections.Generic;
using System.Windows.Media;

namespace CircuitToolsV3.Implementations.ViewModels
{
	public class MapDataViewModel : ObservableRecipient, IMapDataViewModel
	{
		public string Key { get; set; } = string.Empty;
		public List<MapDataPoint> DataPoints { get; set; } = new List<MapDataPoint>();
		private MapDataPoint cursorBackingField;
		public MapDataPoint Cursor
		{
			get => cursorBackingField;
			set
			{
				SetProperty(ref cursorBackingField, value);
			}
		}
		public Color Color { get; set; }
		public bool IsReferenceLap { get; set; }
		public MapDataViewModel() 
		{ 
			Messenger.RegisterAll(this);
		}
	}
}
