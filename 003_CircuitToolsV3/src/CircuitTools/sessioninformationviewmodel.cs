/*
 * Holds the summary of one timing session for data binding, and every setter calls
 * OnPropertyChanged with its own property name. Three setters also derive other values: TotalTime
 * and BestLapTime rebuild their formatted text, Weather rebuilds the image URI, and CircuitName
 * fills UserCircuitName while that is blank. Because of these side effects, the copy constructor
 * (which Clone uses) assigns properties in an order that lets the source's stored values overwrite
 * the derived ones.
 */
#nullable enable
namespace CircuitTools
{
    using System;
    using CircuitToolsV3.Implementations.Classes.FileOpenDialogPrototype;
    using CircuitToolsV3.Implementations.Enums;
    using Melmevo.Utilities;

    /// <summary>
    /// View model used to bind the SessionInformation pane.
    /// </summary>
    public class SessionInformationViewModel : BasePropertyChanged, ICloneable
    {
        private int lapCount;
        private double totalTime;
        private string fileName = string.Empty;
        private string totalTimeText = string.Empty;
        private double bestLapTime;
        private string bestLapTimeText = string.Empty;
        private WeatherTypes weather;
        private string countryName = string.Empty;
        private string circuitName = string.Empty;
        /// <summary>
        /// Circuit name the user can edit. CircuitName fills it only while it is null, empty or
        /// whitespace, so text the user has entered is not replaced.
        /// </summary>
        private string userCircuitName = string.Empty;
        private string driverName = string.Empty;
        private string vehicleName = string.Empty;
        /// <summary>
        /// Null only until Weather is first assigned, and both constructors assign Weather.
        /// </summary>
        private Uri? weatherImageUri;
        private string notes = string.Empty;

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionInformationViewModel"/> class.
        /// </summary>
        public SessionInformationViewModel()
        {
            // Going through the property rather than the field also sets WeatherImageUri, so a new
            // instance already points at Undefined.png. The string fields start empty, not null.
            this.Weather = WeatherTypes.Undefined;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="SessionInformationViewModel"/> class.
        /// </summary>
        /// <param name="data">The source to copy. Will not be null.</param>
        public SessionInformationViewModel(SessionInformationViewModel data)
        {
            // Copies through the public setters, so each one runs its side effects and calls
            // OnPropertyChanged on the new instance. Strings and the Uri are shared by reference,
            // and both types are immutable.
            this.FileName = data.FileName;
            this.TotalTime = data.TotalTime;
            // TotalTime has just derived this text. Assigning it again keeps the source's own
            // text, even if the source's text was set separately.
            this.TotalTimeText = data.TotalTimeText;
            this.LapCount = data.LapCount;
            this.BestLapTime = data.BestLapTime;
            this.BestLapTimeText = data.BestLapTimeText;
            this.CountryName = data.CountryName;
            // CircuitName must come before UserCircuitName. On the new, blank instance,
            // CircuitName also writes UserCircuitName, and the next line then replaces it with the
            // source's value. For example, a source with CircuitName "A" and UserCircuitName "B"
            // copies as "A" and "B", not "A" and "A".
            this.CircuitName = data.CircuitName;
            this.UserCircuitName = data.UserCircuitName;
            this.DriverName = data.DriverName;
            this.VehicleName = data.VehicleName;
            this.Weather = data.Weather;
            // Replaces the URI that the Weather setter derived one line earlier, so the copy keeps
            // exactly the source's URI.
            this.WeatherImageUri = data.WeatherImageUri;
            this.Notes = data.Notes;
        }

        /// <summary>
        /// Gets or sets the name of the source file.
        /// </summary>
        public string FileName
        {
            get
            {
                return this.fileName;
            }

            set
            {
                this.fileName = value;
                this.OnPropertyChanged(nameof(this.FileName));
            }
        }

        /// <summary>
        /// Gets or sets the total duration of the timing run.
        /// </summary>
        public double TotalTime
        {
            get
            {
                return this.totalTime;
            }

            set
            {
                this.totalTime = value;
                // The value goes through FromMicroSeconds and the result is read as seconds. With
                // TimeSpan's default format, a result of 83.5 becomes "00:01:23.5000000". The text
                // is updated before the TotalTime notification, so a handler of that change
                // already sees matching text. A NaN result, or one outside TimeSpan's range,
                // throws from FromSeconds.
                this.TotalTimeText = TimeSpan.FromSeconds(value.FromMicroSeconds()).ToString();
                this.OnPropertyChanged(nameof(this.TotalTime));
            }
        }

        /// <summary>
        /// Gets the total time of the timing run, as a formatted string.
        /// </summary>
        public string TotalTimeText
        {
            get
            {
                return this.totalTimeText;
            }

            // Internal, so outside the assembly this text can change only through TotalTime.
            internal set
            {
                this.totalTimeText = value;
                this.OnPropertyChanged(nameof(this.TotalTimeText));
            }
        }

        /// <summary>
        /// Gets or sets the total lap count in the timing run.
        /// </summary>
        public int LapCount
        {
            get
            {
                return this.lapCount;
            }

            set
            {
                this.lapCount = value;
                this.OnPropertyChanged(nameof(this.LapCount));
            }
        }

        /// <summary>
        /// Gets or sets the duration of the fastest lap in the timing run.
        /// </summary>
        public double BestLapTime
        {
            get
            {
                return this.bestLapTime;
            }

            set
            {
                this.bestLapTime = value;
                // Same derivation as TotalTime: for example, a result of 62.25 seconds gives
                // "00:01:02.2500000". The text is set before the BestLapTime notification.
                this.BestLapTimeText = TimeSpan.FromSeconds(value.FromMicroSeconds()).ToString();
                this.OnPropertyChanged(nameof(this.BestLapTime));
            }
        }

        /// <summary>
        /// Gets the duration of the fastest lap in the timing run, as a formatted string.
        /// </summary>
        public string BestLapTimeText
        {
            get
            {
                return this.bestLapTimeText;
            }

            internal set
            {
                this.bestLapTimeText = value;
                this.OnPropertyChanged(nameof(this.BestLapTimeText));
            }
        }

        /// <summary>
        /// Gets or sets the country in which the timing run took place.
        /// </summary>
        public string CountryName
        {
            get
            {
                return this.countryName;
            }

            set
            {
                this.countryName = value;
                this.OnPropertyChanged(nameof(this.CountryName));
            }
        }

        /// <summary>
        /// Gets or sets the circuit on which the timing run took place.
        /// </summary>
        public string CircuitName
        {
            get
            {
                return this.circuitName;
            }

            set
            {
                this.circuitName = value;
                // The whitespace check makes UserCircuitName follow only the first name it
                // receives. Setting CircuitName to "A" on a blank instance sets UserCircuitName to
                // "A". Setting it later to "B" leaves UserCircuitName at "A", because it is no
                // longer blank.
                if (string.IsNullOrWhiteSpace(this.UserCircuitName))
                {
                    this.UserCircuitName = value;
                }

                this.OnPropertyChanged(nameof(this.CircuitName));
            }
        }

        /// <summary>
        /// Gets or sets the name of the circuit configuration (layout) in use.
        /// </summary>
        public string UserCircuitName
        {
            get
            {
                return this.userCircuitName;
            }

            set
            {
                this.userCircuitName = value;
                this.OnPropertyChanged(nameof(this.UserCircuitName));
            }
        }

        /// <summary>
        /// Gets or sets the name of the driver on this timing run.
        /// </summary>
        public string DriverName
        {
            get
            {
                return this.driverName;
            }

            set
            {
                this.driverName = value;
                this.OnPropertyChanged(nameof(this.DriverName));
            }
        }

        /// <summary>
        /// Gets or sets the name of the vehicle on this timing run.
        /// </summary>
        public string VehicleName
        {
            get
            {
                return this.vehicleName;
            }

            set
            {
                this.vehicleName = value;
                this.OnPropertyChanged(nameof(this.VehicleName));
            }
        }

        /// <summary>
        /// Gets or sets the weather conditions on this timing run.
        /// </summary>
        public WeatherTypes Weather
        {
            get
            {
                return this.weather;
            }

            set
            {
                this.weather = value;
                // The image file name is the enum member's name, so WeatherTypes.Undefined maps to
                // ".../Weather/Undefined.png". Each enum member needs an image of the same name
                // under that folder.
                this.WeatherImageUri = new Uri(@"pack://application:,,,/Images/FileOpenDialogPrototype/Weather/" + value.ToString() + ".png");
                this.OnPropertyChanged(nameof(this.Weather));
            }
        }

        /// <summary>
        /// Gets the URI of an image of the weather type.
        /// </summary>
        public Uri? WeatherImageUri
        {
            get
            {
                return this.weatherImageUri;
            }

            internal set
            {
                this.weatherImageUri = value;
                this.OnPropertyChanged(nameof(this.WeatherImageUri));
            }
        }

        /// <summary>
        /// Gets or sets user notes for this timing run.
        /// </summary>
        public string Notes
        {
            get
            {
                return this.notes;
            }

            set
            {
                this.notes = value;
                this.OnPropertyChanged(nameof(this.Notes));
            }
        }

        /// <inheritdoc/>
        public object Clone()
        {
            // Returns a separate instance built by the copy constructor. Setting properties on the
            // clone does not change this object.
            return new SessionInformationViewModel(this);
        }
    }
}
