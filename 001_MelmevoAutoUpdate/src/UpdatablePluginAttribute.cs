namespace Melmevo.AutoUpdate;

/// <summary>
/// Marks an assembly as an updatable plugin; <see cref="Inventory.LoadedAssemblyPluginScanner"/>
/// reports each loaded assembly that carries it, with the assembly's version.
/// </summary>
/// <param name="pluginId">Plugin identifier as the catalogue names it.</param>
/// <param name="groupId">Group the plugin belongs to, or null when it is not grouped.</param>
[AttributeUsage(AttributeTargets.Assembly)]
public sealed class UpdatablePluginAttribute(string pluginId, string? groupId = null) : Attribute
{
    public string PluginId { get; } = pluginId;
    public string? GroupId { get; } = groupId;
}
