/*
 * Holds one recorded session's details as bindable properties. Each setter stores the value and
 * raises a change notification, even when the value is unchanged. Some setters also derive other
 * properties: the two time values refresh their text forms, the weather picks an image URI, and
 * the circuit name fills the user-editable circuit name while that is blank. The derived text and
 * image setters are internal, so outside the assembly those values change only through their
 * source. Clone copies an instance through the copy constructor.
 */
using CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype;
using CircuitToolsV3.Implementations.Enums;
using Melmevo.Core;
using Melmevo.Utilities;
using System;

namespace CircuitTools
{
    public class SessionInformationViewModel : BasePropertyChanged, ICloneable
    {
        private string fileName = string.Empty;
        private int lapCount;
        private double totalTime;
        private string totalTimeText = string.Empty;
        private double bestLapTime;
        private string bestLapTimeText = string.Empty;
        private string countryName = string.Empty;
        private string circuitName = string.Empty;
        private string userCircuitName = string.Empty;
        private string driverName = string.Empty;
        private string vehicleName = string.Empty;
        private WeatherTypes weather;
        private Uri weatherImageUri;
        private string notes = string.Empty;

        public SessionInformationViewModel()
        {
            // Going through the property rather than the field also builds WeatherImageUri, so a
            // new instance never starts with a null image URI.
            Weather = WeatherTypes.Undefined;
        }

        public SessionInformationViewModel(SessionInformationViewModel data)
        {
            // Copies through the setters, so every property raises its notification and derived
            // values are recomputed; data must not be null.
            FileName = data.FileName;
            TotalTime = data.TotalTime;
            TotalTimeText = data.TotalTimeText;
            LapCount = data.LapCount;
            BestLapTime = data.BestLapTime;
            BestLapTimeText = data.BestLapTimeText;
            CountryName = data.CountryName;
            CircuitName = data.CircuitName;
            // CircuitName is set first, and its setter may fill UserCircuitName. This assignment
            // then overwrites it with the source's value, so the copy matches the source.
            UserCircuitName = data.UserCircuitName;
            DriverName = data.DriverName;            
            VehicleName = data.VehicleName;
            Weather = data.Weather;
            WeatherImageUri = data.WeatherImageUri;
            Notes = data.Notes;
        }

        public string FileName
        {
            get => fileName;
            set
            {
                fileName = value;
                OnPropertyChanged(nameof(FileName));
            }
        }

        public double TotalTime
        {
            get => totalTime;
            set
            {
                totalTime = value;
                // The text notification is raised before TotalTime's own. TimeSpan's default
                // formatting gives, for example, 83.5 seconds as 00:01:23.5000000 and 3725 seconds
                // as 01:02:05.
                TotalTimeText = TimeSpan.FromSeconds(TimeOfDayConverter.ToSeconds(value)).ToString();
                OnPropertyChanged(nameof(TotalTime));
            }
        }

        public string TotalTimeText
        {
            get => totalTimeText;
            internal set
            {
                totalTimeText = value;
                OnPropertyChanged(nameof(TotalTimeText));
            }
        }

        public int LapCount
        {
            get => lapCount;
            set 
            {
                lapCount = value;
                OnPropertyChanged(nameof(LapCount));
            }
        }

        public double BestLapTime
        {
            get => bestLapTime;
            set
            {
                bestLapTime = value;
                // Same conversion and notification order as TotalTime.
                BestLapTimeText = TimeSpan.FromSeconds(TimeOfDayConverter.ToSeconds(value)).ToString();
                OnPropertyChanged(nameof(BestLapTime));
            }
        }

        public string BestLapTimeText
        {
            get => bestLapTimeText;
            internal set
            {
                bestLapTimeText = value;
                OnPropertyChanged(nameof(BestLapTimeText));
            }
        }

        /// <summary>
        /// Location, Country
        /// </summary>
        public string CountryName
        {
            get => countryName;
            set
            {
                countryName = value;
                OnPropertyChanged(nameof(CountryName));
            }
        }

        /// <summary>
        /// Location, e.g. Silverstone
        /// </summary>
        public string CircuitName
        {
            get => circuitName;
            set
            {
                circuitName = value;
                // Only a blank user name is filled, so a name the user typed survives later
                // updates. For example, setting CircuitName to A and then B, starting with an
                // empty user name, leaves UserCircuitName at A.
                if (string.IsNullOrWhiteSpace(UserCircuitName))
                {
                    UserCircuitName = value;
                }
                OnPropertyChanged(nameof(CircuitName));
            }
        }

        public string UserCircuitName
        {
            get => userCircuitName;
            set
            {
                userCircuitName = value;
                OnPropertyChanged(nameof(UserCircuitName));
            }
        }

        public string DriverName
        {
            get => driverName;
            set
            {
                driverName = value;
                OnPropertyChanged(nameof(DriverName));
            }
        }

        public string VehicleName
        {
            get => vehicleName;
            set
            {
                vehicleName = value;
                OnPropertyChanged(nameof(VehicleName));
            }
        }

        public WeatherTypes Weather
        {
            get => weather;
            set
            {
                weather = value;
                // The file name is the enum member's name, so Undefined maps to
                // Images/Weather/Undefined.png; constructing the Uri does not check that the
                // resource exists.
                WeatherImageUri = new Uri($"pack://application:,,,/Images/Weather/{weather}.png");
                OnPropertyChanged(nameof(Weather));
            }
        }

        public Uri WeatherImageUri
        {
            get => weatherImageUri;
            internal set
            {
                weatherImageUri = value;
                OnPropertyChanged(nameof(WeatherImageUri));
            }
        }

        public string Notes
        {
            get => notes;
            set
            {
                notes = value;
                OnPropertyChanged(nameof(Notes));
            }
        }

        public object Clone()
        {
            // Strings are immutable and the Uri is shared, so the copy can be edited without
            // affecting this instance.
            return new SessionInformationViewModel(this);
        }
    }
}
