/*
 * Copies settings between a session model and the application settings in both directions, and
 * gets or replaces the settings view model.
 */
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;

namespace CircuitToolsV3.Interfaces.Services
{
    public interface ISettingsService
    {
        void SessionToSettings(ISessionModel iSessionModel);
        void SettingsToSession(ISessionModel iSessionModel);
        ISettingsViewModel GetSettingsViewModel();
        void SetSettingsModel(ISettingsViewModel iSettingsViewModel);
    }
}
