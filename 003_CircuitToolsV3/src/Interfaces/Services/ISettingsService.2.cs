/*
 * Declares a public contract that copies settings to and from a session model and gets or sets the
 * settings view model.
 */
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.ViewModels;
using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Messages;
using Melmevo.Utilities;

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
