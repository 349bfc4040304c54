/*
 * Map header visibility and text, both read-only, plus a Refresh call.
 */
namespace CircuitToolsV3.Interfaces.Classes;

public interface IMapContextInfo
{
    bool ShowHeader { get; }

    string HeaderText { get; }

    void Refresh();
}
