using System;
using System.Numerics;
using LiteNetLib.Utils;

namespace MeldeDor.Shared.Packets;

public static class PacketExtensions
{
    /// <summary>
    /// Maps [-1, 1] onto [-32767, 32767], so one step is about 0.00003.
    /// </summary>
    private const float QuaternionScale = short.MaxValue;

    public static void PutVector3(this NetDataWriter writer, Vector3 v)
    {
        writer.Put(v.X);
        writer.Put(v.Y);
        writer.Put(v.Z);
    }

    public static Vector3 GetVector3(this NetDataReader reader) =>
        new(reader.GetFloat(), reader.GetFloat(), reader.GetFloat());

    /// <summary>Writes only the vector part of the quaternion, quantized to 16 bits per axis, with W forced non-negative so that W can be recovered from the unit-length constraint.</summary>
    public static void PutRotation(this NetDataWriter writer, Quaternion q)
    {
        // Since q and -q represent the same rotation, we can force W to be non-negative by negating q if needed.
        // This way, we don't need to send the W component at all, since it can be reconstructed from the other three as long as we generate W on the receiving end with non-negative sign.
        var x = q.X;
        var y = q.Y;
        var z = q.Z;

        // Negating x, y and z is enough, because W itself is never sent.
        if (q.W < 0f)
        {
            x = -x;
            y = -y;
            z = -z;
        }

        // The clamp keeps slightly non-unit input from overflowing a short.
        static short Quantize(float value) => (short)Math.Clamp(value * QuaternionScale, short.MinValue, short.MaxValue);

        writer.Put(Quantize(x));
        writer.Put(Quantize(y));
        writer.Put(Quantize(z));
    }

    /// <summary>Reads three quantized axes and rebuilds the quaternion, regenerating W as the non-negative square root of the remaining magnitude due to the unit-length constraint.</summary>
    public static Quaternion GetRotation(this NetDataReader reader)
    {
        // The read order must match PutRotation: x, y, z, six bytes in all.
        var x = reader.GetShort() / QuaternionScale;
        var y = reader.GetShort() / QuaternionScale;
        var z = reader.GetShort() / QuaternionScale;
        // Quantization can push the squared sum just above 1; flooring at zero keeps Sqrt from
        // returning NaN.
        var w = MathF.Sqrt(MathF.Max(0f, 1f - x * x - y * y - z * z));
        return new Quaternion(x, y, z, w);
    }
}
