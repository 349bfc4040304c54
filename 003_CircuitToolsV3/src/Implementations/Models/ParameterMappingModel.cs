/*
 * Keeps one named maths-channel parameter, its value and the channel mapping it is read from, and
 * raises change notifications for UI binding. Units come from the source mapping's channel, so the
 * model listens to that mapping and re-raises Units and NameWithUnits whenever the mapping is
 * swapped or its Channel changes. A change to Value marks the model dirty. Each dirty change sends
 * a ParameterMappingUpdated message carrying Name.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Messages;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CommunityToolkit.Mvvm.ComponentModel;
using System.ComponentModel;

namespace CircuitToolsV3.Implementations.Models
{
    public class ParameterMappingModel : ObservableObject, IParameterMappingModel
    {
        public MathsChannelParameters Parameter
        {
            get => parameterBackingField;
            set => SetProperty(ref parameterBackingField, value);
        }

        public string Name
        {
            get => nameBackingField;
            set
            {
                // NameWithUnits is built from Name, so a real rename must also notify its
                // dependants.
                if (SetProperty(ref nameBackingField, value)) OnPropertyChanged(nameof(NameWithUnits));
            }
        }

        /// <summary>
        /// Empty when there is no mapping, or when the mapping has no channel.
        /// </summary>
        public string Units =>
            sourceChannelMappingBackingField?.Channel?.Units
            ?? string.Empty;

        /// <summary>
        /// For example, Name "Speed" with Units "km/h" gives "Speed (km/h)", and with blank Units
        /// it gives "Speed".
        /// </summary>
        public string NameWithUnits => string.IsNullOrWhiteSpace(Units)
            ? Name
            : $"{Name} ({Units})";

        public IChannelMappingModel? SourceChannelMapping
        {
            get => sourceChannelMappingBackingField;
            set
            {
                // The handler is removed before the swap so the old mapping can no longer raise
                // notifications here. Assigning the same instance again removes and then re-adds
                // the handler, so it is never attached twice.
                if (sourceChannelMappingBackingField != null)
                {
                    sourceChannelMappingBackingField.PropertyChanged -= OnSourceChannelMappingPropertyChanged;
                }

                SetProperty(ref sourceChannelMappingBackingField, value);

                if (sourceChannelMappingBackingField != null)
                {
                    sourceChannelMappingBackingField.PropertyChanged += OnSourceChannelMappingPropertyChanged;
                }

                // Notify that Units may have changed due to channel switch or re-association
                OnPropertyChanged(nameof(Units));
                // These are raised even when SetProperty saw no change.
                OnPropertyChanged(nameof(NameWithUnits));
            }
        }

        private void OnSourceChannelMappingPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Only a Channel change can alter Units.
            if (e.PropertyName != nameof(IChannelMappingModel.Channel))
                return;

            // Notify that Units may have changed due to channel change
            OnPropertyChanged(nameof(Units));
            OnPropertyChanged(nameof(NameWithUnits));
        }

        public bool IsDirty
        {
            get => isDirtyBackingField;
            set
            {
                // The message is sent only when the stored value actually changes.
                if (!SetProperty(ref isDirtyBackingField, value)) return;
                IServiceHelper.Send(ParameterMappingUpdated.Create(Name));
                // The field is reset without notification. The next assignment of true is
                // therefore a change again and sends another message.
                isDirtyBackingField = false;
            }
        }

        public double Value
        {
            get => valueBackingField;
            set
            {
                // SetProperty uses double equality, which treats NaN as equal to NaN. Assigning
                // NaN to the initial NaN is not a change and does not mark the model dirty.
                if (SetProperty(ref valueBackingField, value))
                    IsDirty = true;
            }
        }

        private MathsChannelParameters parameterBackingField;
        private IChannelMappingModel? sourceChannelMappingBackingField;
        private double valueBackingField = double.NaN;
        private string nameBackingField = string.Empty;
        private bool isDirtyBackingField = false;
    }
}
