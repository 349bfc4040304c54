// Replacement written for this project: reads width, height, frame rate and duration of a video
// file. TagLibSharp gives the size and duration, and the frame rate of MPEG files; for AVI files
// the frame rate comes from the main header (avih), for MP4/MOV files from the video track's
// sample table (stts) and media time scale (mdhd).
using System.Buffers.Binary;
using System.IO;
using System.Text;

namespace Microsoft.WindowsAPICodePack.Shell.PropertySystem;

internal sealed record VideoProperties(uint? Width, uint? Height, double? FramesPerSecond, TimeSpan? Duration);

internal static class VideoPropertyReader
{
    public static VideoProperties Read(string path)
    {
        double? framesPerSecond;
        uint? width, height;
        TimeSpan? duration;

        using (var file = TagLib.File.Create(path))
        {
            var properties = file.Properties;
            width = properties != null && properties.VideoWidth > 0 ? (uint)properties.VideoWidth : null;
            height = properties != null && properties.VideoHeight > 0 ? (uint)properties.VideoHeight : null;
            duration = properties != null && properties.Duration > TimeSpan.Zero ? properties.Duration : null;
            framesPerSecond = properties?.Codecs.OfType<TagLib.Mpeg.VideoHeader>().Select(v => (double?)v.VideoFrameRate).FirstOrDefault(f => f > 0);
        }

        using var stream = File.OpenRead(path);
        framesPerSecond ??= ReadAviFrameRate(stream) ?? ReadMpeg4FrameRate(stream);
        return new VideoProperties(width, height, framesPerSecond, duration);
    }

    /// <summary>RIFF 'AVI ' starts with LIST 'hdrl' whose first chunk, avih, holds microseconds per frame.</summary>
    private static double? ReadAviFrameRate(Stream stream)
    {
        var header = new byte[36];
        stream.Position = 0;
        if (stream.ReadAtLeast(header, header.Length, false) < header.Length)
            return null;
        if (Tag(header, 0) != "RIFF" || Tag(header, 8) != "AVI " || Tag(header, 12) != "LIST" || Tag(header, 20) != "hdrl" || Tag(header, 24) != "avih")
            return null;

        uint microsecondsPerFrame = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(32, 4));
        return microsecondsPerFrame > 0 ? 1_000_000.0 / microsecondsPerFrame : null;
    }

    /// <summary>
    /// Frames divided by the video track's playing time: the stts entries give the sample count and
    /// the total duration in time-scale units, mdhd gives the time scale.
    /// </summary>
    private static double? ReadMpeg4FrameRate(Stream stream)
    {
        var moov = FindBox(stream, 0, stream.Length, "moov");
        if (moov == null)
            return null;

        foreach (var trak in Boxes(stream, moov.Value.Start, moov.Value.End).Where(b => b.Type == "trak"))
        {
            var mdia = FindBox(stream, trak.Start, trak.End, "mdia");
            var hdlr = mdia == null ? null : FindBox(stream, mdia.Value.Start, mdia.Value.End, "hdlr");
            if (hdlr == null || Tag(ReadBytes(stream, hdlr.Value.Start, 12), 8) != "vide")
                continue;

            var mdhd = FindBox(stream, mdia.Value.Start, mdia.Value.End, "mdhd");
            var minf = FindBox(stream, mdia.Value.Start, mdia.Value.End, "minf");
            var stbl = minf == null ? null : FindBox(stream, minf.Value.Start, minf.Value.End, "stbl");
            var stts = stbl == null ? null : FindBox(stream, stbl.Value.Start, stbl.Value.End, "stts");
            if (mdhd == null || stts == null)
                return null;

            // mdhd: version and flags (4), then creation and modification times of 4 bytes
            // (version 0) or 8 bytes (version 1), then the time scale.
            var mdhdData = ReadBytes(stream, mdhd.Value.Start, 24);
            int timeScaleOffset = mdhdData[0] == 1 ? 20 : 12;
            uint timeScale = BinaryPrimitives.ReadUInt32BigEndian(ReadBytes(stream, mdhd.Value.Start + timeScaleOffset, 4));

            // stts: version and flags (4), entry count (4), then (sample count, sample delta) pairs.
            var sttsData = ReadBytes(stream, stts.Value.Start, (int)Math.Min(stts.Value.End - stts.Value.Start, 1 << 20));
            uint entries = BinaryPrimitives.ReadUInt32BigEndian(sttsData.AsSpan(4, 4));
            ulong frames = 0, units = 0;
            for (int i = 0; i < entries && 16 + i * 8 <= sttsData.Length; i++)
            {
                uint count = BinaryPrimitives.ReadUInt32BigEndian(sttsData.AsSpan(8 + i * 8, 4));
                uint delta = BinaryPrimitives.ReadUInt32BigEndian(sttsData.AsSpan(12 + i * 8, 4));
                frames += count;
                units += (ulong)count * delta;
            }

            return frames > 0 && units > 0 && timeScale > 0 ? frames * (double)timeScale / units : null;
        }

        return null;
    }

    private static (string Type, long Start, long End)? FindBox(Stream stream, long start, long end, string type)
    {
        foreach (var box in Boxes(stream, start, end))
        {
            if (box.Type == type)
                return box;
        }
        return null;
    }

    /// <summary>The boxes between start and end: type, first byte after the header, end.</summary>
    private static IEnumerable<(string Type, long Start, long End)> Boxes(Stream stream, long start, long end)
    {
        long position = start;
        while (position + 8 <= end)
        {
            var header = ReadBytes(stream, position, 16);
            if (header.Length < 8)
                yield break;

            ulong size = BinaryPrimitives.ReadUInt32BigEndian(header.AsSpan(0, 4));
            int headerLength = 8;
            if (size == 1 && header.Length == 16)
            {
                size = BinaryPrimitives.ReadUInt64BigEndian(header.AsSpan(8, 8));
                headerLength = 16;
            }
            else if (size == 0)
            {
                size = (ulong)(end - position);
            }

            if (size < (ulong)headerLength || position + (long)size > end)
                yield break;

            yield return (Tag(header, 4), position + headerLength, position + (long)size);
            position += (long)size;
        }
    }

    private static byte[] ReadBytes(Stream stream, long position, int count)
    {
        var buffer = new byte[count];
        stream.Position = position;
        int read = stream.ReadAtLeast(buffer, count, false);
        return read == count ? buffer : buffer[..read];
    }

    private static string Tag(byte[] data, int offset)
        => data.Length >= offset + 4 ? Encoding.ASCII.GetString(data, offset, 4) : string.Empty;
}
