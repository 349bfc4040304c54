/*
 * Holds everything worked out for one corner of one lap as plain settable properties with no logic
 * of its own. It keeps sample indices that split the corner into braking and cornering phases and
 * chart windows, computed acceleration figures, point lists for the charts and thumbnails, and the
 * texts, targets and verdicts used in summaries and reports. Whatever fills an instance must set
 * related members together, since nothing here links an index to its value, a plot list to its
 * single-value twin, or a verdict to its score. Lists and strings start empty, so readers never
 * meet null in them.
 */
using System.Collections.Generic;
using System.Windows;

namespace CircuitToolsV3.Implementations.Classes
{

    //Stores all values related to a single corner analysis
    public class BrakingEvent
    {

        public int TurnNumber { get; set; }

        //Braking Chart
        //Uses the longitudinal accelerations from the entire braking phase of the turn
        //as well as lateral accelerations from the same phase.
        //Also uses sample rate for this.

        //Phases
        // Braking Phase - from the drivers intial brake application,
        // Cornering Phase - from going in the corner across to throttle application

        public int BrakeEventStartIndex { get; set; }
        /// <summary>
        /// Nothing here checks that the start index comes before this one or before
        /// CorneringEventEndIndex; the code that fills the event has to keep that order itself.
        /// </summary>
        public int BrakeEventEndIndex { get; set; }

        public int CorneringEventEndIndex { get; set; } //End of the cornering phase



        /// <summary>
        /// Only the position is stored here; the value at that position is kept separately in
        /// LongAccMax, and changing one does not update the other.
        /// </summary>
        public int LongAccMaxIndex { get; set; } //This will be the point of maximum logitudinal acceleration

        public int LatAccMaxIndex { get; set; } //This will be the point of maximum lateral acceleration


        //Turn In Chart
        //Only uses lateral acceleration
        public int TurnInPointIndex { get; set; }

        /// <summary>
        /// Stored in seconds next to the sample-based TurnInPointIndex; nothing here converts
        /// between the two, so both must be set.
        /// </summary>
        public double TurnInPointElapsedSeconds { get; set; }
        public double ChartStartElapsedSeconds { get; set; }

        //Turn Name Region -  used to highlight the region on the track map that defines where the turn is located but includes extra space
        //to allow room for the text

        //Cornerw Section : Brake Event - This typically is the straight that precedes the corner but also includes any deceleration prior to the corner - i.e. BrakeEventStartIndex
        // to the apex.
        //Cornerw Section : Cornering segment - This is the section after initial turn-in to the corner exit, typically the maximum speed.
        public int PreviousCornerExitSampleIndex { get; set; }
        /// <summary>
        /// Set separately from PreviousCornerExitSampleIndex; no rule here keeps the previous exit
        /// below this one.
        /// </summary>
        public int CornerExitSampleIndex { get; set; }


        //Analysis Data calc
        public double LongAccMax { get; set; }
        public double LongAccAvg { get; set; }
        public double ComboGdip { get; set; }
        public double BrakingLatAccAvg { get; set; }
        /// <summary>
        /// Keeps the sign, so the turn direction survives; the lateral peaks further down are
        /// magnitudes instead.
        /// </summary>
        public double LatAccMaxSigned { get; set; }
        public double MaxInCornerLongAcc { get; set; }
        /// <summary>
        /// Defaults to false, so an event counts as having a braking zone until something marks it
        /// otherwise.
        /// </summary>
        public bool NoBrakingZone { get; set; }

        //Analysis Data from DB as they only need to be calculated for the corner and remain static
        public int? CornerSampleIndex { get; set; } //The index of the sample in the main data where the corner apex is 

        public string CornerName { get; set; } = string.Empty; // as per T number, SC1 format
        public string Note { get; set; } = string.Empty; // Extra information about the corner if required

        //Plot Lists created on initial analysis of a corner 
        //used for thumbnail plots and brake event analysis and displaying of charts
        public List<Point> LongAccs { get; set; } = new(); // all long acc samples in range - as a plot
        /// <summary>
        /// Point here is the WPF System.Windows.Point struct, so each list holds its own copies of
        /// X and Y; editing a point taken from one list changes no other list.
        /// </summary>
        public List<Point> LongAccsCursor { get; set; } = new(); // single sample of long acc - as a plot - usefule when choosing value with cursor
        public List<Point> LongAccsTarget { get; set; } = new(); // the average of long acc across the entire surce lap - calculated intially - as a plot
        /// <summary>
        /// Single-value twin of LongAccsTarget; the two are set independently, so a change to one
        /// must be repeated in the other to keep them in agreement.
        /// </summary>
        public double BrakingTargetLongAcc { get; set; } // the average of long acc across the entire surce lap - calculated intially - single value

        /// <summary>
        /// Both limits default to 0 until assigned.
        /// </summary>
        public double LongAccYMin { get; set; } //Yaxis minimum - for brake chart max dynamic
        public double LongAccYMax { get; set; } //Yaxis maximum -for brake chart max dynamic

        /// <summary>
        /// With the default 0.2 step, a range from -1.2 to 0.4 gives (0.4 + 1.2) / 0.2 = 8 tick
        /// intervals.
        /// </summary>
        public double LongAccYTickInterval { get; set; } = 0.2;

        public double ComboGYMin { get; set; } //Yaxis minimum - for brake chart max dynamic
        public double ComboGYMax { get; set; } //Yaxis maximum -for brake chart max dynamic

        /// <summary>
        /// Same 0.2 default as the longitudinal axis, but set independently of it.
        /// </summary>
        public double ComboGYTickInterval { get; set; } = 0.2;

        /// <summary>
        /// The list carries no offset of its own, so this index is the only record here of where
        /// the section begins; the two must be assigned together.
        /// </summary>
        public int TrackSectionStartIndex { get; set; }
        public List<TrackMapPoint> TrackSection { get; set; } = new();
        /// <summary>
        /// Pairs with CorneringTrackSection the same way TrackSectionStartIndex pairs with
        /// TrackSection.
        /// </summary>
        public int CorneringTrackSectionStartIndex { get; set; }
        public List<TrackMapPoint> CorneringTrackSection { get; set; } = new();

        public List<Point> RefLapLongAccs { get; set; } = new();

        public List<Point> ComboGs { get; set; } = new();
        public List<Point> ComboGsCursor { get; set; } = new();
        public List<Point> ComboGsTarget { get; set; } = new();
        public List<Point> RefLapComboGs { get; set; } = new();

        // for the black area boundaries it needs the smalleers index and its corresponding window value
        public int BrakeWindowStartIndex { get; set; }                              //The index of the sample which marks the first sample for the brakeing window
        public int BrakeWindowEndIndex { get; set; }                                //The index of the sample which marks the end for the brakeing window
        /// <summary>
        /// The cornering window is held apart from the braking window; no rule here makes the two
        /// ordered, adjacent or non-overlapping.
        /// </summary>
        public int CorneringWindowStartIndex { get; set; }                          //The index of the sample which marks the first sample for the cornering window
        public int CorneringWindowEndIndex { get; set; }                            //The index of the sample which marks the end for the cornering window

        //Break Thumbnails
        //Coner Entry and Exit = Position of the sample from lattitude and longitudes from the index of the brake event and the next corner exit index = used to plot a line - guaranteed pair with the corner corner exit position
        public Point CornerEntryPosition { get; set; }                              //The position of the first sample for the cornering window
        /// <summary>
        /// Stored as a ready-made Point, so it does not follow later edits to the indices it was
        /// taken from.
        /// </summary>
        public Point CornerExitPosition { get; set; }                               //The position of the lsat sample for the cornering window

        /// <summary>
        /// Numeric peaks sit beside their display texts such as PeakGSessionText and
        /// PeakGCornerText; setting one does not refresh the other.
        /// </summary>
        public double PeakGSessionValue { get; set; }
        public double PeakGCornerValue { get; set; }

        //Summary Callout Texts and Plots - only need a single isntance of data not a List like above
        public string PeakGSessionText { get; set; } = string.Empty; //G held on a straight or throttle point in a corner prior to the brake point
        public string PeakGLapText { get; set; } = string.Empty; //Holding the peak braking/cornering value - i.e. sits on a text release (result of max observed lat/lon during)

        public string PeakGCornerText { get; set; } = string.Empty;
        public List<Point> PeakGSessionLine { get; set; } = new();
        public List<Point> PeakGLapLine { get; set; } = new();
        public List<Point> PeakGCornerLine { get; set; } = new();

        //Friction Circle
        public List<Point> FrictionCirclePoints { get; set; } = new();   // X = Combo Lateral, Y = Combo Forward
        /// <summary>
        /// A point at X 0.6, Y 0.8 gives sqrt(0.36 + 0.64) = 1.0 G.
        /// </summary>
        public double FrictionCirclePeakInCornerG { get; set; }              // Peak sqrt(x² + y²) in corner for pie peak segment
        public double FrictionCircleCeilingSessionG { get; set; }            // Session peak across all laps & corners — always by magnitude
        public double LatPeakInCornerG { get; set; }                         // Peak lateral G held in corner — for lat gauge
        /// <summary>
        /// Being a magnitude, a peak of -1.3 G is stored as 1.3.
        /// </summary>
        public double LatCeilingSessionG { get; set; }                       // Session peak lateral G — always |MAX| in either direction

        // Combined Data Tab/Summary screens --> Ref lap data

        // These exist to ref laps to show in the combined data pages as well as the detail

        public List<Point> RefLapFrictionCirclePoints { get; set; } = new();

        //Summary Table Outputs
        public string BrakingForceValueText { get; set; } = string.Empty;          // Text value = Brake zone - Longitudinal Accelerometer Value min
        public string TurnInForceValueText { get; set; } = string.Empty;         // Text value = Turn-in - Lateral Accelerometer Value

        //Chart Callout Texts
        public string BrakingMapMinText { get; set; } = string.Empty;
        public string BrakingMapMaxText { get; set; } = string.Empty;
        public string CorneringMapMinText { get; set; } = string.Empty;
        public string CorneringMapMaxText { get; set; } = string.Empty;

        /// <summary>
        /// Held as int, unlike the double targets next to it, so whatever fills it decides how
        /// fractions are rounded.
        /// </summary>
        public int TurnInGripValue { get; set; }    // The max G level seen in the cornering phase of the corner -> Turn-In Point -> Apex
        public int BrakingGripValue { get; set; }   // The max G level seen in the Braking phase of the corner -> Brake Point -> Min G Point
        public double BrakingForceTargetValue { get; set; }   //Target value for the braking force
        public double GripTargetG { get; set; } //Exisitng Grip Target Values - from other tests

        public string BrakingForceTarget { get; set; } = string.Empty;             // Text value = 95% based on RCW250 = Moved to be static within the views
        public string BrakingForceFeedback { get; set; } = string.Empty;           // This needs to be either (Good/Bad) based on bool matching a target value - text below is an example format
        /// <summary>
        /// Nullable so that null, the default until a verdict is assigned, stays distinct from
        /// false; a value of 94 against a target of 95 gives false.
        /// </summary>
        public bool? BrakingForceGood { get; set; }                                             // Good if >= target, true/false
        public string BrakingForceDescription { get; set; } = string.Empty;        // Description Text value for this text = "<DRIVER> max braking force for this corner was <VALUE> % in turn 10"
        public string BrakingForceDescription2 { get; set; } = string.Empty;        // This version has the report on the corner instead of the description of the driver using a 100% = corner name

        public string PeakCornerAllLapsText { get; set; } = string.Empty; //Used in the call out for the peak g chart for all laps g - shows As a Percentage of RCW250


        // braking consistency target should be % of laps below tolerance 0.2G
        public double BrakingConsistencyTargetValue { get; set; } = 90;                       // Target value = 90% of all braking events lie within 0.2g of the target value

        public int BrakingConsistencyValue { get; set; }                           // % of laps within 0.2g of the target between Long Accel(max) and maximum gripTarget of G - ThoughtL (0.9 * gripTargetG)
        public string BrakingConsistencyTarget { get; set; } = string.Empty;       // Text value = 80% of all braking events lie within 0.2g of the target
        public string BrakingConsistencyFeedback { get; set; } = string.Empty;     // This needs to be either (Good/Bad) based on bool matching a target value - text below is an example format
        public bool? BrakingConsistencyGood { get; set; }                                       // Good if >= target, true/false
        public string BrakingConsistencyDescription { get; set; } = string.Empty;  // Description Text value for this text = "Your braking consistency is good because you have achieved <VALUE> % lie within 0.2g of the target value with all your braking zone entries within 0.2 g of each other"

        public double TurnInForceValue { get; set; }                               // Text value = take the max of Lateral Accelerometer value within the corner region
        public double TurnInForceTargetValue { get; set; }                        // 95% TARGET VALUE 
        public string TurnInForceTarget { get; set; } = string.Empty;              // Text value = 95% based on the algorithim for the level - could be more specific

        public string TurnInForceFeedback { get; set; } = string.Empty;            // This needs to be either (Good/Bad) based on bool matching a target value - text below is an example format
        /// <summary>
        /// Same three-state rule as BrakingForceGood.
        /// </summary>
        public bool? TurnInForceGood { get; set; }                                              // Good if >= target, true/false
        public string TurnInForceDescription { get; set; } = string.Empty;         // Description Text value for this text = "<DRIVER> max corner lat force for this corner was <VALUE> % in turn 10"

        //Summary Outputs - Used to create the corpus for the pdf outputs section.
        public List<string> BrakingTips { get; set; } = new();     // Tips based on brakingTargetValue - using a corpous
        public List<string> TurnInTips { get; set; } = new();

        public string BrakingSummary { get; set; } = string.Empty;
        public string TurnInSummary { get; set; } = string.Empty;


        public string GripTargetDisplay { get; set; } = string.Empty; //Either observed (as calculated above - the grip level seem in the lap), session, or custom set value

    }

}
