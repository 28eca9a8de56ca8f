// Stand-in replacement for the Lidgren.Network.Xna extensions, written from this project's callers.
using System;
using Microsoft.Xna.Framework;

namespace Lidgren.Network.Xna
{
	public static class XnaSerialization
	{
		public static void Write(this NetBuffer buffer, Vector3 value)
		{
			buffer.Write(value.X);
			buffer.Write(value.Y);
			buffer.Write(value.Z);
		}

		public static Vector3 ReadVector3(this NetBuffer buffer)
		{
			return new Vector3(buffer.ReadFloat(), buffer.ReadFloat(), buffer.ReadFloat());
		}

		// 16 bits per component.
		public static void WriteHalfPrecision(this NetBuffer buffer, Vector2 value)
		{
			WriteHalf(buffer, value.X);
			WriteHalf(buffer, value.Y);
		}

		public static void WriteHalfPrecision(this NetBuffer buffer, Vector3 value)
		{
			WriteHalf(buffer, value.X);
			WriteHalf(buffer, value.Y);
			WriteHalf(buffer, value.Z);
		}

		public static Vector2 ReadHalfPrecisionVector2(this NetBuffer buffer)
		{
			return new Vector2(ReadHalf(buffer), ReadHalf(buffer));
		}

		public static Vector3 ReadHalfPrecisionVector3(this NetBuffer buffer)
		{
			return new Vector3(ReadHalf(buffer), ReadHalf(buffer), ReadHalf(buffer));
		}

		// Each of the four components is quantized to 'bits' bits over [-1, 1].
		public static void WriteRotation(this NetBuffer buffer, Quaternion rotation, int bits)
		{
			if (rotation.LengthSquared() > 0f)
				rotation.Normalize();
			ulong max = (1UL << bits) - 1;
			foreach (float c in new float[] { rotation.X, rotation.Y, rotation.Z, rotation.W })
				buffer.WriteBits((ulong)Math.Round((MathHelper.Clamp(c, -1f, 1f) + 1.0) * 0.5 * max), bits);
		}

		public static Quaternion ReadRotation(this NetBuffer buffer, int bits)
		{
			double max = (1UL << bits) - 1;
			float[] c = new float[4];
			for (int i = 0; i < 4; i++)
				c[i] = (float)(buffer.ReadBits(bits) / max * 2.0 - 1.0);
			Quaternion rotation = new Quaternion(c[0], c[1], c[2], c[3]);
			if (rotation.LengthSquared() < 1e-6f)
				return Quaternion.Identity;
			rotation.Normalize();
			return rotation;
		}

		public static void WriteMatrix(this NetBuffer buffer, Matrix value)
		{
			float[] m = { value.M11, value.M12, value.M13, value.M14, value.M21, value.M22, value.M23, value.M24,
				value.M31, value.M32, value.M33, value.M34, value.M41, value.M42, value.M43, value.M44 };
			foreach (float f in m)
				buffer.Write(f);
		}

		public static Matrix ReadMatrix(this NetBuffer buffer)
		{
			float[] m = new float[16];
			for (int i = 0; i < 16; i++)
				m[i] = buffer.ReadFloat();
			return new Matrix(m[0], m[1], m[2], m[3], m[4], m[5], m[6], m[7], m[8], m[9], m[10], m[11], m[12], m[13], m[14], m[15]);
		}

		private static void WriteHalf(NetBuffer buffer, float value)
		{
			buffer.WriteBits(BitConverter.HalfToUInt16Bits((Half)value), 16);
		}

		private static float ReadHalf(NetBuffer buffer)
		{
			return (float)BitConverter.UInt16BitsToHalf((ushort)buffer.ReadBits(16));
		}
	}
}
