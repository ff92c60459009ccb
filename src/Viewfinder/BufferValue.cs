/*
 * Converts raw vertex buffer bytes into floats by an integer format code: Size gives the byte
 * width of one component, and Read decodes the component that starts at offset.
 */
namespace Viewfinder;

internal static class BufferValue
{
    public static int Size(int format) => format switch { 0 or 10 or 11 => 4, 1 or 4 or 5 or 8 or 9 => 2, 2 or 3 or 6 or 7 => 1, _ => throw new NotSupportedException($"Vertex format {format} is unsupported.") };

    /// <summary>
    /// Codes 2 to 5 normalize, and the signed ones clamp, so sbyte -128 (about -1.008) becomes -1.
    /// Codes 6 to 11 return the raw integer value.
    /// </summary>
    public static float Read(byte[] data, int offset, int format) => format switch {
        0 => BitConverter.ToSingle(data, offset),
        1 => (float)BitConverter.UInt16BitsToHalf(BitConverter.ToUInt16(data, offset)),
        2 => data[offset] / 255f,
        3 => MathF.Max(-1, (sbyte)data[offset] / 127f),
        4 => BitConverter.ToUInt16(data, offset) / 65535f,
        5 => MathF.Max(-1, BitConverter.ToInt16(data, offset) / 32767f),
        6 => data[offset],
        7 => (sbyte)data[offset],
        8 => BitConverter.ToUInt16(data, offset),
        9 => BitConverter.ToInt16(data, offset),
        10 => BitConverter.ToUInt32(data, offset),
        11 => BitConverter.ToInt32(data, offset),
        _ => throw new NotSupportedException($"Vertex format {format} is unsupported.")
    };
}
