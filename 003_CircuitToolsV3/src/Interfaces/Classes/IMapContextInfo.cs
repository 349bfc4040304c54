/*
 * Supplies map header text and whether to show it, with a Refresh call.
 */
namespace CircuitToolsV3.Interfaces.Classes
{
	public interface IMapContextInfo
	{
		bool ShowHeader { get; }
		string HeaderText { get; }
		void Refresh();
	}
}
