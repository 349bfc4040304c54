/*
 * Sets and clears the selection flag on the reference lap view model held by aaq, with one private
 * method for each direction. Both methods write the same single IsSelected property, so whichever
 * runs last decides its value. Neither checks for null, so aaq and its ReferenceLapViewModel must
 * already be assigned when either runs.
 */
namespace CircuitToolsV3.Implementations.Services
{
    using global::Melmevo.DataSource;
    using global::Melmevo.Utilities;
    using CircuitToolsV3.Implementations.Classes;
    using CircuitToolsV3.Implementations.Classes.DefaultSettings;
    using CircuitToolsV3.Implementations.Controls.InsightsChart;
    using CircuitToolsV3.Implementations.Controls.WindManager;
    using CircuitToolsV3.Implementations.Enums;
    using CircuitToolsV3.Implementations.Extensions;
    using CircuitToolsV3.Implementations.Factories;
    using CircuitToolsV3.Implementations.Messages;
    using CircuitToolsV3.Implementations.Models;
    using CircuitToolsV3.Implementations.ViewModels;
    using CircuitToolsV3.Implementations.Views;
    using CircuitToolsV3.Implementations.Views.Languages;
    using CircuitToolsV3.Interfaces.Classes;
    using CircuitToolsV3.Interfaces.ViewModels;
    using CircuitToolsV3.Interfaces.Models;
    using Melmevo.FileRoutines;
    using System.Windows.Controls;
    using System.Windows;
    using CircuitToolsV3.Interfaces.Services;
    using CircuitToolsV3.Interfaces.ViewModels.Dialogs;
    using Melmevo.Charts;
    using Melmevo.Maths.Common;
    using static CircuitToolsV3.Implementations.Classes.Constants;
    using CircuitToolsV3.Implementations.Views.Dialogs;
    using System.ComponentModel.Design;
    using Color = System.Windows.Media.Color;
    using Colors = System.Windows.Media.Colors;
    using CircuitToolsV3.Implementations.Helpers;
    using CircuitToolsV3.Implementations.Controls.LapComparison;
    using System.Windows.Controls.Primitives;

    /// <summary>
    /// Message Service.
    /// </summary>
    /// <seealso cref="IMessageService" />
    /// <seealso cref="CircuitToolsV3.Interfaces.Services.ServiceBase" />
    public partial class MessageService : ServiceBase, IMessageService, IInitializeService
    {
        #region Methods
        /// <summary>
        /// Writes false without reading the current value, so calling it when the lap is already
        /// unselected simply writes false again and is harmless to repeat.
        /// </summary>
        private void ResetReferenceLap()
        {
            this.aaq.ReferenceLapViewModel.IsSelected = false;
        }

        /// <summary>
        /// The counterpart of ResetReferenceLap, writing true instead; repeated calls leave the
        /// flag set and have no other effect here.
        /// </summary>
        private void SetReferenceLap()
        {
            this.aaq.ReferenceLapViewModel.IsSelected = true;
        }
        #endregion Methods
    }
}
