// A replacement written for this project: the outside data-source library cannot be had.
namespace Melmevo.DataSource
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>How the samples that fall into one output sample are combined.</summary>
    public enum AveragingType
    {
        /// <summary>The value at the middle of the window, interpolated between its two nearest samples.</summary>
        Kinematic,
    }

    /// <summary>How windows are laid out when down-sampling.</summary>
    public enum DownsamplingMode
    {
        /// <summary>Windows follow the samples' UTC times, so gaps in the data stay gaps.</summary>
        Dynamic,
    }

    /// <summary>The standard channels of one sample, each with its value.</summary>
    public class StandardChannels
    {
        public List<MelmevoChannel> Channels { get; } = new List<MelmevoChannel>();
    }

    /// <summary>The calculated channels of one sample, each with its value.</summary>
    public class CalculatedChannels
    {
        public List<MelmevoChannel> Channels { get; } = new List<MelmevoChannel>();
    }

    /// <summary>The CAN channels of one sample, each with its value.</summary>
    public class CanChannels
    {
        public List<MelmevoChannel> Channels { get; } = new List<MelmevoChannel>();
    }

    /// <summary>One sample made of its three channel sets.</summary>
    public class Sample
    {
        public Sample(StandardChannels standardChannels, CalculatedChannels calculatedChannels, CanChannels canChannels)
        {
            this.StandardChannels = standardChannels ?? new StandardChannels();
            this.CalculatedChannels = calculatedChannels ?? new CalculatedChannels();
            this.CanChannels = canChannels ?? new CanChannels();
        }

        public StandardChannels StandardChannels { get; }

        public CalculatedChannels CalculatedChannels { get; }

        public CanChannels CanChannels { get; }

        /// <summary>
        /// Lowers the rate of a run of samples to <paramref name="targetRateHz"/>: the UTC channel
        /// decides which samples share an output window (one window per 1/rate seconds, so gaps in
        /// the data stay gaps). Each channel of an output sample is the value at the middle of its
        /// window, interpolated between the two samples around it; the UTC channel of an output
        /// sample is the window's time.
        /// </summary>
        public static IEnumerable<Sample> DownSample(IEnumerable<Sample> samples, int targetRateHz, AveragingType averagingType, DownsamplingMode samplingMode = DownsamplingMode.Dynamic)
        {
            var list = samples?.ToList() ?? new List<Sample>();
            if (list.Count == 0 || targetRateHz <= 0)
            {
                return list;
            }

            var period = 1.0 / targetRateHz;
            var times = list.Select(s => Utc(s)).ToList();
            var start = times[0];
            return Enumerable.Range(0, list.Count)
                .GroupBy(i => (long)Math.Floor(((times[i] - start) / period) + 1e-9))
                .Select(window => Combine(list, times, start + (window.Key * period), window.ToList()))
                .ToList();
        }

        private static double Utc(Sample sample) =>
            sample.StandardChannels.Channels.Find(c => c.StandardChannel == VBoxChannel.UtcTime)?.Value ?? 0.0;

        private static Sample Combine(List<Sample> samples, List<double> times, double windowTime, List<int> members)
        {
            var first = samples[members[0]];
            var standard = new StandardChannels();
            standard.Channels.AddRange(first.StandardChannels.Channels.Select(c => CombineChannel(c, samples, times, windowTime, members, s => s.StandardChannels.Channels)));
            var calculated = new CalculatedChannels();
            calculated.Channels.AddRange(first.CalculatedChannels.Channels.Select(c => CombineChannel(c, samples, times, windowTime, members, s => s.CalculatedChannels.Channels)));
            var can = new CanChannels();
            can.Channels.AddRange(first.CanChannels.Channels.Select(c => CombineChannel(c, samples, times, windowTime, members, s => s.CanChannels.Channels)));
            return new Sample(standard, calculated, can);
        }

        private static MelmevoChannel CombineChannel(MelmevoChannel channel, List<Sample> samples, List<double> times, double windowTime, List<int> members, Func<Sample, List<MelmevoChannel>> set)
        {
            var result = channel.Clone();
            if (channel.StandardChannel == VBoxChannel.UtcTime)
            {
                result.Value = windowTime;
                return result;
            }

            double ValueAt(int index) => set(samples[index]).Find(c => c.Equals(channel))?.Value ?? 0.0;
            var middle = (times[members[0]] + times[members[^1]]) / 2.0;
            var after = members.FirstOrDefault(i => times[i] >= middle, members[^1]);
            var before = members.LastOrDefault(i => times[i] <= middle, members[0]);
            var span = times[after] - times[before];
            var fraction = span > 1e-12 ? (middle - times[before]) / span : 0.0;
            result.Value = ValueAt(before) + ((ValueAt(after) - ValueAt(before)) * fraction);
            return result;
        }
    }
}
