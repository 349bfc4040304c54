using CircuitToolsV3.Implementations.Enums;

namespace CircuitToolsV3.Interfaces.Services
{
    /// <summary>
    /// Provides functionality to apply application-wide themes (Light, Dark, etc.)
    /// </summary>
    public interface IThemeService : IInitializeService
    {
        /// <summary>
        /// Applies the specified theme across the application.
        /// </summary>
        /// <param name="theme">Light, Dark, etc.</param>
        void ApplyTheme(AppTheme theme);
    }
}
