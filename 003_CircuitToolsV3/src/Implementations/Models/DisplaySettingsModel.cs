/*
 * Display settings shared through the container (App registers it as a singleton). No built code
 * reads a member of it yet, so it holds none; the display preferences themselves live in
 * GeneralSettingsModel.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace CircuitToolsV3.Implementations.Models;

public class DisplaySettingsModel : ObservableObject
{
}
