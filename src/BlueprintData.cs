/*
 * Decodes a base64 block of typed, keyed ZDO fields into an ordered list, then writes those fields
 * onto a ZDO. Read first takes a flag word. For each set flag, in a fixed order, it reads a
 * one-byte count and that many key/value pairs: float, Vector3, Quaternion, int, long, string,
 * then byte array. Apply later replays the collected pairs onto a target ZDO in the order they
 * were read.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace BeltaRa;

/// <summary>Parses a complete serialized ZDO block from a standard Blueprint Mode piece.</summary>
internal sealed class BlueprintData
{
    internal static BlueprintData Read(string encoded)
    {
        var data = new BlueprintData();
        // Null, empty or whitespace input gives an instance with no fields, so calling Apply on it
        // changes nothing.
        if (string.IsNullOrWhiteSpace(encoded))
        {
            return data;
        }

        using var stream = new MemoryStream(Convert.FromBase64String(encoded));
        using var reader = new BinaryReader(stream);
        const int float32 = 1, vector3 = 2, quaternion = 4, integer = 8, text = 16, int64 = 64, bytes = 128;
        int flags = reader.ReadInt32();
        // Any bit outside the seven known type flags rejects the block, because that section's
        // size is unknown and every later read would be misaligned. For example, flags 9 (float
        // and int) pass, while 32 throws.
        if ((flags & ~(float32 | vector3 | quaternion | integer | text | int64 | bytes)) != 0)
        {
            throw new FormatException($"Unsupported blueprint ZDO flags: {flags}");
        }
        // These calls fix the wire order, and reordering them would read one type's section as
        // another. The long section comes before text even though its flag value is higher.
        Read(float32, () => reader.ReadSingle());
        Read(vector3, () => new UnityEngine.Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        Read(quaternion, () => new UnityEngine.Quaternion(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()));
        Read(integer, () => reader.ReadInt32());
        Read(int64, () => reader.ReadInt64());
        Read(text, () => reader.ReadString());
        Read(bytes, () =>
        {
            int length = reader.ReadInt32();
            // The length is checked against the bytes left in the stream, so a corrupt count fails
            // with FormatException instead of returning a short array.
            if (length < 0 || length > stream.Length - stream.Position) throw new FormatException("Invalid blueprint byte array length");
            return reader.ReadBytes(length);
        });
        // Bytes left after every flagged section mean the flags and the payload disagree, so the
        // whole block is rejected.
        if (stream.Position != stream.Length)
        {
            throw new FormatException("Unexpected trailing blueprint ZDO data");
        }
        return data;
        void Read(int flag, Func<object> read)
        {
            if ((flags & flag) == 0) return;
            // The count is a single byte, so each type section holds at most 255 entries.
            int count = reader.ReadByte();
            for (int i = 0; i < count; i++)
            {
                int key = reader.ReadInt32();
                // Duplicate keys are kept and later applied in order.
                data._fields.Add(new KeyValuePair<int, object>(key, read()));
            }
        }
    }

    internal void Apply(ZDO zdo)
    {
        foreach (var f in _fields)
        {
            switch (f.Value)
            {
                case float value: zdo.Set(f.Key, value); break;
                case UnityEngine.Vector3 value: zdo.Set(f.Key, value); break;
                case UnityEngine.Quaternion value: zdo.Set(f.Key, value); break;
                case int value: zdo.Set(f.Key, value, false); break;
                case long value: zdo.Set(f.Key, value); break;
                case string value: zdo.Set(f.Key, value); break;
                case byte[] value: zdo.Set(f.Key, value); break;
            }
        }
    }

    /// <summary>
    /// Insertion order is preserved, and Apply walks it in that order.
    /// </summary>
    private readonly List<KeyValuePair<int, object>> _fields = new List<KeyValuePair<int, object>>();
}
