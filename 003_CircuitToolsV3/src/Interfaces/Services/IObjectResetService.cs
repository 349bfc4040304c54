namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Provides methods for resetting objects to their default values using ActiproSoftware's serialization.
    /// </summary>
    /// <remarks>
    /// This service avoids manual property enumeration and ensures type-safe reset behaviour.
    /// It is intended for use with settings objects such as <c>VboOpenDialogueSettings</c>.
    /// </remarks>
    public interface IObjectResetService
    {
        /// <summary>
        /// Resets the specified object to its default values.
        /// </summary>
        /// <typeparam name="T">The type of the object to reset. Must be a reference type.</typeparam>
        /// <param name="target">The instance to reset.</param>
        void ResetToDefaults<T>(T target) where T : class;

        /// <summary>
        /// Resets the specified object to its default values without requiring a generic type parameter.
        /// </summary>
        /// <param name="target">The instance to reset.</param>
        void ResetToDefaults(object target);
    }
}
