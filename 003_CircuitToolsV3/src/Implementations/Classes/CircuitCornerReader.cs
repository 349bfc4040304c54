/*
 * Loads a whole binary circuit file into memory and answers corner lookups by circuit name. The
 * constructor reads the header once to find the circuit count and the offsets of the index and
 * corner tables. GetCorners finds the circuit's index entry with a case-insensitive name scan,
 * reads its corner range, and decodes each fixed-size corner record into a CornerDefinition. All
 * reads are little-endian straight from the shared byte array, and strings are zero-terminated
 * Latin-1 text found at absolute offsets.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace CircuitToolsV3.Implementations.Classes;

/// <summary>
/// Reads circuit corner definitions from a little-endian binary file.
/// </summary>
internal sealed class CircuitCornerReader
{
    private const int HeaderSize = 24;
    /// <summary>
    /// Each index entry holds the circuit name offset at +0, the first corner's byte offset within
    /// the corner table at +4 and a 16-bit corner count at +8.
    /// </summary>
    private const int IndexEntrySize = 12;
    private const int CornerEntrySize = 40;

    private readonly byte[] _data;
    private readonly int _circuitCount;
    private readonly int _stringTableOffset;
    private readonly int _indexOffset;
    private readonly int _cornerDataOffset;

    private CircuitCornerReader(byte[] data)
    {
        _data = data;
        Span<byte> span = data.AsSpan();
        // The header stores a 16-bit circuit count at byte 6 and 32-bit offsets at bytes 8, 16 and
        // 20.
        _circuitCount = BinaryPrimitives.ReadUInt16LittleEndian(span[6..]);
        _stringTableOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[8..]);
        _indexOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[16..]);
        _cornerDataOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[20..]);
    }

    public static CircuitCornerReader Load(string path) => new(File.ReadAllBytes(path));

    /// <summary>Returns all corners for the named circuit, or an empty list if not found.</summary>
    public List<CornerDefinition> GetCorners(string circuitName)
    {
        int index = FindCircuitIndex(circuitName);
        if (index < 0)
        {
            return [];
        }

        int indexEntryOffset = _indexOffset + index * IndexEntrySize;
        // The first-corner value is a byte offset relative to the corner table, not a record
        // number.
        int firstCorner = (int)BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan()[(indexEntryOffset + 4)..]);
        int cornerCount = BinaryPrimitives.ReadUInt16LittleEndian(_data.AsSpan()[(indexEntryOffset + 8)..]);

        var corners = new List<CornerDefinition>(cornerCount);
        for (int i = 0; i < cornerCount; i++)
        {
            // For example, with firstCorner 80 the fourth corner (i = 3) starts 80 + 3 × 40 = 200
            // bytes into the corner table.
            int offset = _cornerDataOffset + firstCorner + i * CornerEntrySize;
            Span<byte> span = _data.AsSpan();

            int nameOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(span[offset..]);
            byte directionIndex = _data[offset + 4];
            double entryLat = BinaryPrimitives.ReadDoubleLittleEndian(span[(offset + 8)..]);
            double entryLon = BinaryPrimitives.ReadDoubleLittleEndian(span[(offset + 16)..]);
            double exitLat = BinaryPrimitives.ReadDoubleLittleEndian(span[(offset + 24)..]);
            double exitLon = BinaryPrimitives.ReadDoubleLittleEndian(span[(offset + 32)..]);

            // Number restarts at 1 for each circuit. A direction byte of 0 gives LEFT and any
            // other value gives RIGHT, which IsRight matches case-insensitively.
            corners.Add(new CornerDefinition
            {
                Number = i + 1,
                Name = ReadString(nameOffset),
                Direction = directionIndex == 0 ? "LEFT" : "RIGHT",
                EntryLatMinutes = entryLat,
                EntryLonMinutes = entryLon,
                ExitLatMinutes = exitLat,
                ExitLonMinutes = exitLon
            });
        }
        return corners;
    }

    private int FindCircuitIndex(string circuitName)
    {
        for (int i = 0; i < _circuitCount; i++)
        {
            // This is a linear scan, so when names are duplicated the lowest index wins.
            if (string.Equals(ReadCircuitName(i), circuitName, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }
        return -1;
    }

    private string ReadCircuitName(int index)
    {
        int indexEntryOffset = _indexOffset + index * IndexEntrySize;
        int nameOffset = (int)BinaryPrimitives.ReadUInt32LittleEndian(_data.AsSpan()[indexEntryOffset..]);
        return ReadString(nameOffset);
    }

    private string ReadString(int offset)
    {
        // Reads up to the next zero byte; if none follows, the rest of the file is taken as the
        // string.
        int end = Array.IndexOf(_data, (byte)0, offset);
        return end < 0
            ? Encoding.Latin1.GetString(_data, offset, _data.Length - offset)
            : Encoding.Latin1.GetString(_data, offset, end - offset);
    }
}
