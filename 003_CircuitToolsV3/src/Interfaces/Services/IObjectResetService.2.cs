namespace CircuitToolsV3.Interfaces.Services;

public interface IObjectResetService
{
    /// <summary>
    /// Resets the properties of the specified object to their default values, 
    /// which are defined by attributes applied to the properties.
    /// </summary>
    /// <param name="target">The object whose properties should be reset.</param>
    void ResetToDefaults<T>(T target) where T : class;

    void ResetToDefaults(object target);
}
