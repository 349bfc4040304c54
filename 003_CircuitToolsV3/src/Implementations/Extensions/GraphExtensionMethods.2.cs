/*
 * Converts graph cursor values between the coordinates chosen by GraphMode: distance along the
 * lap, elapsed seconds since the lap's first sample (the video cursor), and a raw sample index for
 * any other mode. Distance conversions go through the lap whose Key matches ControllingPlayerKey.
 * They look up its elapsed-time and distance channels by localized name and find the last sample
 * not past the target. The public methods are mode switches over VideoCursorToDistanceCursor,
 * DistanceCursorToVideoCursor and GetElapsedTimeFromPosition, and GetAxisData supplies the
 * matching per-sample axis values.
 */
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using CircuitToolsV3.Interfaces.Services;
using CircuitToolsV3.Interfaces.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;

namespace CircuitToolsV3.Implementations.Extensions
{
    public static class GraphExtensionMethods
    {
        /// <summary>
        /// Maps seconds since the controlling lap's first sample to distance since that sample,
        /// using the last sample whose elapsed time is at or below the target. Example: elapsed
        /// 100.0, 100.1, 100.2 with distance 0, 5, 11 and videoCursorValue 0.15 gives threshold
        /// 100.15, index 1 and result 5.
        /// </summary>
        public static double VideoCursorToDistanceCursor(this IGraphViewModel iGraphViewModel, double videoCursorValue)
        {
            var lap = iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(l.Key, iGraphViewModel.ControllingPlayerKey));
            // With no controlling lap, every input maps to zero.
            if (lap == null)
            {
                return 0;
            }

            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

            // Sample 0 is read directly, so the lap must hold at least one sample.
            var initialElapsedTimeValue = lap.SampleModels[0].GetChannelValue(elapsedTimeChannel);
            var index = lap.SampleModels.FindLastIndex(s => s.GetChannelValue(elapsedTimeChannel) <= (initialElapsedTimeValue + videoCursorValue));
            // FindLastIndex returns -1 when even the first sample is past the threshold, such as
            // for a negative cursor. Clamping to sample 0 then gives a result of 0.
            index = Math.Max(index, 0);

            var distanceValue = lap.SampleModels[index].GetChannelValue(distanceChannel);
            var initialDistanceValue = lap.SampleModels[0].GetChannelValue(distanceChannel);
            return distanceValue - initialDistanceValue;
        }

        /// <summary>
        /// Works the other way from VideoCursorToDistanceCursor: it finds the last sample at or
        /// below the requested distance and returns that sample's elapsed time relative to sample
        /// 0. A null argument uses the view model's current CursorValue.
        /// </summary>
        public static double DistanceCursorToVideoCursor(this IGraphViewModel iGraphViewModel, double? distanceCursorValue = null)
        {
            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

            var cursorValue = distanceCursorValue ?? iGraphViewModel.CursorValue;

            var lap = iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(l.Key, iGraphViewModel.ControllingPlayerKey));
            if (lap == null)
            {
                return 0;
            }

            var initialDistanceValue = lap.SampleModels[0].GetChannelValue(distanceChannel);
            var index = lap.SampleModels.FindLastIndex(s => s.GetChannelValue(distanceChannel) <= (initialDistanceValue + cursorValue));
            index = Math.Max(index, 0);

            // When the controlling lap is not the reference lap, the sample just after the match
            // is used, capped at the last sample. With 30 samples, a match at 12 becomes 13 and a
            // match at 29 stays 29.
            if (!string.Equals(iGraphViewModel.ControllingPlayerKey, iGraphViewModel.ReferenceLapKey))
            {
                index = Math.Min(index + 1, lap.SampleModels.Count - 1);
            }

            var elapsedTimeValue = lap.SampleModels[index].GetChannelValue(elapsedTimeChannel);

            var initialElapsedTimeValue = lap.SampleModels[0].GetChannelValue(elapsedTimeChannel);
            return elapsedTimeValue - initialElapsedTimeValue;
        }

        /// <summary>
        /// Returns a fractional sample position. In Distance mode, distance becomes seconds times
        /// the controlling lap's SampleRate, or 10 if there is no controlling lap, so 2.5 s gives
        /// 25. Time mode uses iLapModel's rate instead, and other modes pass the value through.
        /// </summary>
        public static double GetConvertedCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double? positionCursorValue = null)
        {
            var positionValue = (positionCursorValue != null) ? positionCursorValue.Value : iGraphViewModel.CursorValue;
            var lap = iGraphViewModel.LapModels.FirstOrDefault(l => string.Equals(l.Key, iGraphViewModel.ControllingPlayerKey));

            return iGraphViewModel.GraphMode switch
            {
                GraphMode.Distance => iGraphViewModel.DistanceCursorToVideoCursor(positionValue) * (lap?.SampleRate ?? 10d),
                GraphMode.Time => positionValue * iLapModel.SampleRate,
                _ => positionValue
            };
        }

        /// <summary>
        /// positionIndex times SampleInterval gives seconds (index 25 at 0.1 gives 2.5), which
        /// Distance mode then converts to distance.
        /// </summary>
        public static double PositionToCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double positionIndex, GraphMode? graphMode = null)
        {
            var mode = graphMode ?? iGraphViewModel.GraphMode;

            return mode switch
            {
                GraphMode.Distance => iGraphViewModel.VideoCursorToDistanceCursor(positionIndex * iLapModel.SampleInterval),
                GraphMode.Time => positionIndex * iLapModel.SampleInterval,
                _ => positionIndex
            };
        }

        public static int CursorValueToPosition(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double cursorValue, GraphMode? graphMode = null)
        {
            // Negative cursors are treated as 0, so the returned position is never below 0.
            var normalizedCursorValue = Math.Max(0.0d, cursorValue);
            var mode = graphMode ?? iGraphViewModel.GraphMode;

            var position = mode switch
            {
                GraphMode.Distance => iGraphViewModel.DistanceCursorToVideoCursor(normalizedCursorValue) / iLapModel.SampleInterval,
                GraphMode.Time => normalizedCursorValue / iLapModel.SampleInterval,
                _ => normalizedCursorValue
            };
            // Math.Round without a mode rounds halves to the even integer, so 25.4 becomes 25 and
            // 24.5 becomes 24.
            return (int)Math.Round(position);
        }

        /// <summary>
        /// Decimal overload of the method below. Distance mode casts to double before converting
        /// seconds to distance, and any mode other than Distance or Time returns seconds times
        /// SampleRate as a sample position.
        /// </summary>
        public static double ElapsedTimeToCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, decimal valueInSeconds, GraphMode? graphMode = null)
        {
            var mode = graphMode ?? iGraphViewModel.GraphMode;

            return mode switch
            {
                GraphMode.Distance => iGraphViewModel.VideoCursorToDistanceCursor((double)valueInSeconds),
                GraphMode.Time => Convert.ToDouble(valueInSeconds),
                _ => Convert.ToDouble(valueInSeconds * iLapModel.SampleRate),
            };
        }

        public static double ElapsedTimeToCursorValue(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double valueInSeconds, GraphMode? graphMode = null)
        {
            var mode = graphMode ?? iGraphViewModel.GraphMode;

            return mode switch
            {
                GraphMode.Distance => iGraphViewModel.VideoCursorToDistanceCursor(valueInSeconds),
                GraphMode.Time => valueInSeconds,
                _ => Convert.ToDouble(valueInSeconds * iLapModel.SampleRate),
            };
        }

        /// <summary>
        /// In any mode other than Distance or Time, the cursor is a sample index, rounded before
        /// that sample's elapsed time is read.
        /// </summary>
        public static double CursorValueToElapsedTime(this IGraphViewModel iGraphViewModel, ILapModel iLapModel, double cursorValue, GraphMode? graphMode = null)
        {
            var mode = graphMode ?? iGraphViewModel.GraphMode;

            return mode switch
            {
                GraphMode.Distance => iGraphViewModel.DistanceCursorToVideoCursor(cursorValue),
                GraphMode.Time => cursorValue,
                _ => GetElapsedTimeFromPosition(iLapModel, (int)Math.Round(cursorValue))
            };
        }

        private static double GetElapsedTimeFromPosition(ILapModel iLapModel, int position)
        {
            if (iLapModel.SampleModels.Count == 0)
            {
                return 0;
            }

            // Out-of-range positions are clamped to the first or last sample: position 50 with 30
            // samples reads index 29, and -3 reads index 0.
            var index = Math.Max(0, Math.Min(position, iLapModel.SampleModels.Count - 1));
            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            var firstValue = iLapModel.SampleModels[0].GetChannelValue(elapsedTimeChannel);
            return iLapModel.SampleModels[index].GetChannelValue(elapsedTimeChannel) - firstValue;
        }

        public static List<double> GetAxisData(this IGraphViewModel iGraphViewModel, ILapModel iLapModel)
        {
            // In Distance mode the reference lap from the session service replaces the given lap
            // when found, so laps are plotted against the reference lap's distance samples.
            if (iGraphViewModel.GraphMode == GraphMode.Distance)
            {
                var lapModel = IServiceHelper.GetService<ISessionService>().GetLapModel(iGraphViewModel.ReferenceLapKey);
                if (lapModel != null)
                {
                    iLapModel = lapModel;
                }
            }

            var elapsedTimeChannel = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
            var distanceChannel = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;

            // These are raw channel readings, not offset by the first sample as the cursor
            // conversions are. The default mode yields indices 0 to Count - 1.
            return iGraphViewModel.GraphMode switch
            {
                GraphMode.Distance => iLapModel.SampleModels.Select(s => s.GetChannelValue(distanceChannel)).ToList(),
                GraphMode.Time => iLapModel.SampleModels.Select(s => s.GetChannelValue(elapsedTimeChannel)).ToList(),
                _ => iLapModel.SampleModels.Select((s, i) => (double)i).ToList(),
            };
        }

    }
}
