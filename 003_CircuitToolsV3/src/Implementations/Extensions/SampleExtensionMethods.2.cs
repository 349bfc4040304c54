using CircuitToolsV3.Implementations.Classes;
using CircuitToolsV3.Implementations.Enums;
using CircuitToolsV3.Implementations.Services;
using CircuitToolsV3.Interfaces.Classes;
using CircuitToolsV3.Interfaces.Models;
using Melmevo.DataSource;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Math = System.Math;
using ISampleModel = CircuitToolsV3.Interfaces.Models.ISampleModel;

namespace CircuitToolsV3.Implementations.Extensions {

  public static class SampleExtensionMethods {
    private const double NauticalMileInMeters = 1852d;

    public static double GetChannelValue(this ISampleModel iSampleModel, VBoxChannel vBoxChannel) {
      if (iSampleModel.StandardChannels.TryGetValue(vBoxChannel, out double result)) { return result; }
      else { return double.NaN; }
    }

    public static double GetChannelValue(this ISampleModel iSampleModel, string channelName) {
      if (iSampleModel.CalculatedChannels.TryGetValue(channelName, out double calculatedValue)) {
        return calculatedValue;
      }

      // if there exists a sourceCalculatedChannels Dict then this session was refreshed for use by the LapAnalysis,
      // meaning for efficiency the SampleModel dict's are reused so we need to check if the calculation was already
      // computed or not
      if (iSampleModel.SourceCalculatedChannels != null && iSampleModel.SourceCalculatedChannels.TryGetValue(channelName, out double sourceCalculatedChannel)) {
        iSampleModel.CalculatedChannels[channelName] = sourceCalculatedChannel; // source dict is the complete set, so we copy that round
        return sourceCalculatedChannel;
      }

      if (iSampleModel.CanChannels.TryGetValue(channelName, out double canValue)) {
        return canValue;
      }

      // if there exists a sourceCanChannels Dict then this session was refreshed for use by the LapAnalysis,
      // meaning for efficiency the SampleModel dict's are reused so we need to check if the calculation was already
      // computed or not
      if (iSampleModel.SourceCanChannels != null && iSampleModel.SourceCanChannels.TryGetValue(channelName, out double sourceCanValue)) {
        iSampleModel.CanChannels[channelName] = sourceCanValue; // source dict is the complete set, so we copy that round
        return sourceCanValue;
      }

      if (iSampleModel.MathsChannels.TryGetValue(channelName, out double mathsValue)) {
        return mathsValue;
      }

      return double.NaN;
    }

    public static double GetChannelValue(this ISampleModel iSampleModel, MelmevoChannel melmevoChannel) {
      // It is assumed that this is a good point for lookup in all situations as the melmevoChannel provides a mechanism for retrieving data from anywhere
      if (melmevoChannel.StandardChannel == VBoxChannel.None) {
        return GetChannelValue(iSampleModel, melmevoChannel.Name);
      }

      return GetChannelValue(iSampleModel, melmevoChannel.StandardChannel);
    }

    public static double GetChannelValue(this ISampleModel iSampleModel, NamedChannels namedChannel) {
      // It is assumed that this is a good point for lookup in all situations as the melmevoChannel provides a mechanism for retrieving data from anywhere
      if (IServiceHelper.GetService<INamedChannelsModel>().NamedChannels.TryGetValue(namedChannel, out MelmevoChannel? melmevoChannel) && melmevoChannel != null) {
        return GetChannelValue(iSampleModel, melmevoChannel);
      } else {
        return double.NaN;
      }
    }

    public static void SetChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, MelmevoChannel melmevoChannel) {
      // It is assumed that this is a good point for lookup in all situations as the melmevoChannel provides a mechanism for retrieving data from anywhere
      if (melmevoChannel.StandardChannel != VBoxChannel.None) {
        iSampleModel.SetStandardChannel(iSessionModel, melmevoChannel.StandardChannel, melmevoChannel.Value);
        return;
      }

      if (melmevoChannel.IsCalculatedChannel()) {
        iSampleModel.SetCalculatedChannel(iSessionModel, melmevoChannel.Name, melmevoChannel.Value, melmevoChannel.Units);
        return;
      }

      iSampleModel.SetCanChannel(iSessionModel, melmevoChannel.Name, melmevoChannel.Value, melmevoChannel.Units);
    }

    public static void SetStandardChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, VBoxChannel vBoxChannel, double value) {
      iSampleModel.StandardChannels[vBoxChannel] = value;
      if (!iSessionModel.StandardChannels.TryGetValue(vBoxChannel, out MelmevoChannel? _)) {
        // This might be a little inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        iSessionModel.StandardChannels.Add(vBoxChannel, new MelmevoChannel(string.Empty, 0, vBoxChannel));
      }
    }

    public static void SetCalculatedChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string calculatedChannelName, double value) {
      iSampleModel.CalculatedChannels[calculatedChannelName] = value;
      if (!iSessionModel.CalculatedChannels.TryGetValue(calculatedChannelName, out MelmevoChannel? _)) {
        iSessionModel.CalculatedChannels.TryAdd(calculatedChannelName, new MelmevoChannel(calculatedChannelName, 0));
      }
    }

    public static void SetCalculatedChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string calculatedChannelName, double value, string units) {
      iSampleModel.CalculatedChannels[calculatedChannelName] = value;
      if (iSessionModel.CalculatedChannels.TryGetValue(calculatedChannelName, out MelmevoChannel? melmevoChannel)) {
        // This method might be inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = units;
      } else {
        iSessionModel.CalculatedChannels[calculatedChannelName] = new MelmevoChannel(calculatedChannelName, 0, units);
      }
    }

    public static void SetCanChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string channelName, double channelValue) {
      iSampleModel.CanChannels[channelName] = channelValue;
      if (!iSessionModel.CanChannels.TryGetValue(channelName, out MelmevoChannel? melmevoChannel)) {
        iSessionModel.CanChannels.Add(channelName, new MelmevoChannel(channelName, 0));
      }
    }

    public static void SetCanChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string channelName, double channelValue, string units) {
      iSampleModel.CanChannels[channelName] = channelValue;
      if (iSessionModel.CanChannels.TryGetValue(channelName, out MelmevoChannel? melmevoChannel)) {
        // This method might be inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = units;
      } else {
        iSessionModel.CanChannels[channelName] = new MelmevoChannel(channelName, 0, units);
      }
    }

    public static void SetMathsChannel(this ISampleModel iSampleModel, ISessionModel iSessionModel, string channelName, double channelValue) {
      iSampleModel.MathsChannels[channelName] = channelValue;
      if (!iSessionModel.MathsChannels.TryGetValue(channelName, out MelmevoChannel? melmevoChannel)) {
        // This might be a little inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        iSessionModel.MathsChannels.Add(channelName, new MelmevoChannel(channelName, 0));
      }
    }

    public static void SetMathsChannel(this ISampleModel iSampleModel, ISessionModel session, string channelName, double channelValue, string channelUnits) {
      iSampleModel.MathsChannels[channelName] = channelValue;
      if (session.MathsChannels.TryGetValue(channelName, out MelmevoChannel melmevoChannel) && melmevoChannel != null) {
        // This might be a little inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = channelUnits;
      } else {
        // This might be a little inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        session.MathsChannels[channelName] = new MelmevoChannel(channelName, 0, channelUnits);
      }
    }

    public static void SetChannelUnits(this ISessionModel session, VBoxChannel vBoxChannel, string units) {
      if (session.StandardChannels.TryGetValue(vBoxChannel, out MelmevoChannel? melmevoChannel)) {
        // This method might be inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = units;
      }
    }

    public static void SetChannelUnits(this ISessionModel session, string channelName, string units) {
      if (session.CanChannels.TryGetValue(channelName, out MelmevoChannel? melmevoChannel)) {
        // This method might be inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = units;
      } else if (session.CalculatedChannels.TryGetValue(channelName, out melmevoChannel)) {
        // This method might be inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = units;
      } else if (session.MathsChannels.TryGetValue(channelName, out melmevoChannel)) {
        // This method might be inefficient as we do expect hundreds of thousands of samples to go through here - but there isn't much choice really.
        melmevoChannel.Units = units;
      }
    }

    public static List<ISampleModel> Copy(this List<ISampleModel> iSampleModels) {
      // Initialize list
      var copySampleModels = new List<ISampleModel>(iSampleModels.Count);
      foreach (var iSampleModel in iSampleModels) {
        ISampleModel copySampleModel = iSampleModel.Copy(IServiceHelper.GetService<ISampleModel>());
        copySampleModels.Add(copySampleModel);
      }

      return copySampleModels;
    }

    public static ISampleModel Copy(this ISampleModel source, ISampleModel copy) {
      foreach (var key in source.CalculatedChannels.Keys) {
        copy.CalculatedChannels[key] = source.CalculatedChannels[key];
      }

      foreach (var key in source.CanChannels.Keys) {
        copy.CanChannels[key] = source.CanChannels[key];
      }

      foreach (var key in source.MathsChannels.Keys) {
        copy.MathsChannels[key] = source.MathsChannels[key];
      }

      foreach (var key in source.StandardChannels.Keys) {
        copy.StandardChannels[key] = source.StandardChannels[key];
      }

      copy.SourceCalculatedChannels = source.SourceCalculatedChannels;

      copy.SourceCanChannels = source.SourceCanChannels;

      return copy;
    }
    /// <summary>
    /// Copies the destination sample models values of calculated, can, maths and standard channels, from the source <paramref name="preserveValues"/> indicates whether the source values are actually copied or the destination keys are only instantiated
    /// </summary>
    public static void CopyTo(this ISampleModel source, ISampleModel destination, bool preserveValues = true) {
      foreach (var key in source.CalculatedChannels.Keys) {
        destination.CalculatedChannels[key] = preserveValues ? source.CalculatedChannels[key] : 0;
      }

      foreach (var key in source.CanChannels.Keys) {
        destination.CanChannels[key] = preserveValues ? source.CanChannels[key] : 0;
      }

      foreach (var key in source.MathsChannels.Keys) {
        destination.MathsChannels[key] = preserveValues ? source.MathsChannels[key] : 0;
      }

      foreach (var key in source.StandardChannels.Keys) {
        destination.StandardChannels[key] = preserveValues ? source.StandardChannels[key] : 0;
      }

      destination.SourceCalculatedChannels = source.SourceCalculatedChannels;

      destination.SourceCanChannels = source.SourceCanChannels;
    }

    public static bool IsEmpty(this ISampleModel iSampleModel) {
      return iSampleModel.StandardChannels.Count == 0 && iSampleModel.CalculatedChannels.Count == 0 && iSampleModel.CanChannels.Count == 0 && iSampleModel.MathsChannels.Count == 0;
    }

    public static bool IsEmpty(this List<MelmevoChannel> channels) => channels.Count == 0;

    public static double DistanceBetween(this SplitPoint splitPoint, ISampleModel iSampleModel) {
      double longitude = Math.Abs(splitPoint.LongitudeMinutes - iSampleModel.GetChannelValue(VBoxChannel.Longitude));
      double latitude = Math.Abs(splitPoint.LatitudeMinutes - iSampleModel.GetChannelValue(VBoxChannel.Latitude));
      double distanceSquared = (longitude * longitude) + (latitude * latitude);

      double distanceMinuets = Math.Sqrt(distanceSquared);
      double distanceMeters = NauticalMileInMeters * distanceMinuets;
      return distanceMeters;
    }

    public static double DistanceBetween(this ISampleModel iSampleModel, ISampleModel otherSampleModel) {
      double longitude = iSampleModel.GetChannelValue(VBoxChannel.Longitude) - otherSampleModel.GetChannelValue(VBoxChannel.Longitude);
      double latitude = iSampleModel.GetChannelValue(VBoxChannel.Latitude) - otherSampleModel.GetChannelValue(VBoxChannel.Latitude);
      double distanceSquared = (longitude * longitude) + (latitude * latitude);

      double distanceMinuets = Math.Sqrt(distanceSquared);
      double distanceMeters = NauticalMileInMeters * distanceMinuets;
      return distanceMeters;
    }

    public static bool IsCumulativeChannel(this MelmevoChannel melmevoChannel) {
      string[] cumulativeNames = { LocalizationService.Instance["ChannelName_ElapsedTime"]!, LocalizationService.Instance["ChannelName_Distance"]! };
      return melmevoChannel.IsCalculatedChannel() && cumulativeNames.Contains(melmevoChannel.Name);
    }

    public static bool IsSkipInterpolationChannel(this MelmevoChannel melmevoChannel) {
      return string.Equals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_Delta"]) || string.Equals(melmevoChannel.Name, "CoastingChannel");
    }

    public static Segment2D GetSegmentFromSample(this ILapModel iLapModel, int index) {
      string TimeName = LocalizationService.Instance["ChannelName_ElapsedTime"] ?? string.Empty;
      string DistanceName = LocalizationService.Instance["ChannelName_Distance"] ?? string.Empty;
      string SectorNumberName = LocalizationService.Instance["ChannelName_SectorNumber"] ?? string.Empty;

      ISampleModel iSampleModel = iLapModel.AlignmentSampleModels[index];
      return new Segment2D {
        Speed = iSampleModel.GetChannelValue(VBoxChannel.Speed),
        Distance = iSampleModel.GetChannelValue(DistanceName),
        Time = iSampleModel.GetChannelValue(TimeName),
        Longitude = iSampleModel.GetChannelValue(VBoxChannel.Longitude),
        Latitude = iSampleModel.GetChannelValue(VBoxChannel.Latitude),
        Index = index,
        SectorNumber = iSampleModel.GetChannelValue(SectorNumberName),
      };
    }

    public static double PositionalDistanceTo(this Segment2D segmentA, Segment2D segmentB) {
      double longitude = System.Math.Abs(segmentA.Longitude - segmentB.Longitude);
      double latitude = System.Math.Abs(segmentA.Latitude - segmentB.Latitude);
      double distanceSquared = longitude * longitude + latitude * latitude;

      double distanceMinuets = System.Math.Sqrt(distanceSquared);
      double distanceMeters = NauticalMileInMeters * distanceMinuets;
      return distanceMeters;
    }

    public static bool IsCalculatedChannel(this MelmevoChannel melmevoChannel) {
      if (melmevoChannel.StandardChannel != VBoxChannel.None) { return false; }

      string[] caluationChannelNames = [
        LocalizationService.Instance["ChannelName_CombinedAcceleration"]!,
        LocalizationService.Instance["ChannelName_Distance"]!,
        LocalizationService.Instance["ChannelName_ElapsedTime"]!,
        LocalizationService.Instance["ChannelName_LateralAcceleration"]!,
        LocalizationService.Instance["ChannelName_LongitudinalAcceleration"]!,
        LocalizationService.Instance["ChannelName_SectorNumber"]!,
        LocalizationService.Instance["ChannelName_Delta"]!,
        LocalizationService.Instance["ChannelName_SampleNumber"]!,
      ];
      return caluationChannelNames.Contains(melmevoChannel.Name);
    }

    public static bool IsAccelerationChannel(this MelmevoChannel melmevoChannel) {
      // These are done via Standard Channels internally added in CircuitToolsV3
      return
        VBoxChannel.LateralAcceleration == melmevoChannel.StandardChannel ||
        VBoxChannel.LongitudinalAcceleration == melmevoChannel.StandardChannel ||
        string.Equals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_CombinedAcceleration"]) ||
        string.Equals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_LateralAcceleration"]) ||
        string.Equals(melmevoChannel.Name, LocalizationService.Instance["ChannelName_LongitudinalAcceleration"]);
    }

    /// <summary>
    /// Extract the double values of a specific channel from a list of sample models
    /// </summary>
    public static System.Collections.Generic.List<double> GetChannelValues(this System.Collections.Generic.List<ISampleModel> sampleModels, VBoxChannel channel) {
      return sampleModels.Select(s => s.GetChannelValue(channel)).ToList();
    }

    /// <summary>
    /// Extract the double values of a specific channel from a list of sample models
    /// </summary>
    public static System.Collections.Generic.List<double> GetChannelValues(this System.Collections.Generic.List<ISampleModel> sampleModels, string channelName) {
      return sampleModels.Select(s => s.GetChannelValue(channelName)).ToList();
    }

  }
}
