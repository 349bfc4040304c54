namespace Melmevo.AutoUpdate.Planning;

/// <summary>
/// Client-side switches for the planner phase.
/// </summary>
public sealed record UpdatePlanningOptions(bool IncludeUninstalledPlugins = false);
