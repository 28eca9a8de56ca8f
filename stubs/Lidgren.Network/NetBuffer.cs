// Stand-in replacement for the Lidgren.Network library, written from this project's callers.
// NetBuffer: a bit-packed read/write buffer (bools take one bit; Position and LengthBits count bits).
using System;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;

[assembly: InternalsVisibleTo("Lidgren.Network.Xna")]

namespace Lidgren.Network
{
	public class NetBuffer
	{
		internal byte[] m_data;
		internal int m_bitLength;
		private int m_readPosition;

		public NetBuffer() : this(8) { }

		internal NetBuffer(int capacityBytes)
		{
			m_data = new byte[Math.Max(1, capacityBytes)];
		}

		public NetBuffer(byte[] data)
		{
			m_data = data == null ? new byte[1] : (byte[])data.Clone();
			m_bitLength = data == null ? 0 : data.Length * 8;
		}

		public int Position { get { return m_readPosition; } }
		public int LengthBits { get { return m_bitLength; } }
		public int LengthBytes { get { return (m_bitLength + 7) >> 3; } }

		public byte[] ToArray()
		{
			byte[] result = new byte[LengthBytes];
			Buffer.BlockCopy(m_data, 0, result, 0, result.Length);
			return result;
		}

		public static NetBuffer Clone(NetBuffer source)
		{
			NetBuffer copy = new NetBuffer(source.ToArray());
			copy.m_bitLength = source.m_bitLength;
			copy.m_readPosition = source.m_readPosition;
			return copy;
		}

		internal void SetData(byte[] data, int bits)
		{
			m_data = data.Length == 0 ? new byte[1] : data;
			m_bitLength = bits;
			m_readPosition = 0;
		}

		internal void WriteBits(ulong value, int bits)
		{
			int need = (m_bitLength + bits + 7) >> 3;
			if (need > m_data.Length)
				Array.Resize(ref m_data, Math.Max(need, m_data.Length * 2));
			for (int i = 0; i < bits; )
			{
				int index = m_bitLength >> 3, offset = m_bitLength & 7;
				int n = Math.Min(8 - offset, bits - i);
				int mask = ((1 << n) - 1) << offset;
				m_data[index] = (byte)((m_data[index] & ~mask) | (((int)(value >> i) << offset) & mask));
				m_bitLength += n;
				i += n;
			}
		}

		internal ulong ReadBits(int bits)
		{
			if (m_readPosition + bits > m_bitLength)
				throw new InvalidOperationException("Attempted to read past the end of the NetBuffer");
			ulong value = 0;
			for (int i = 0; i < bits; )
			{
				int index = m_readPosition >> 3, offset = m_readPosition & 7;
				int n = Math.Min(8 - offset, bits - i);
				value |= (ulong)((m_data[index] >> offset) & ((1 << n) - 1)) << i;
				m_readPosition += n;
				i += n;
			}
			return value;
		}

		public void Write(byte value) { WriteBits(value, 8); }
		public void Write(bool value) { WriteBits(value ? 1UL : 0UL, 1); }
		public void Write(int value) { WriteBits((uint)value, 32); }
		public void Write(uint value) { WriteBits(value, 32); }
		public void Write(ulong value) { WriteBits(value, 64); }
		public void Write(float value) { WriteBits(BitConverter.ToUInt32(BitConverter.GetBytes(value), 0), 32); }
		public void Write(double value) { WriteBits((ulong)BitConverter.DoubleToInt64Bits(value), 64); }

		public void Write(byte[] bytes)
		{
			foreach (byte b in bytes)
				WriteBits(b, 8);
		}

		public void Write(string value)
		{
			byte[] bytes = Encoding.UTF8.GetBytes(value ?? "");
			WriteVariableUInt32((uint)bytes.Length);
			Write(bytes);
		}

		public void Write(IPEndPoint endPoint)
		{
			byte[] address = endPoint.Address.GetAddressBytes();
			Write((byte)address.Length);
			Write(address);
			WriteBits((ulong)endPoint.Port, 16);
		}

		public void WriteVariableUInt32(uint value)
		{
			do
			{
				byte b = (byte)(value & 0x7f);
				value >>= 7;
				WriteBits(value != 0 ? (byte)(b | 0x80) : b, 8);
			} while (value != 0);
		}

		public void WriteVariableInt32(int value)
		{
			WriteVariableUInt32((uint)((value << 1) ^ (value >> 31)));
		}

		public byte ReadByte() { return (byte)ReadBits(8); }
		public bool ReadBoolean() { return ReadBits(1) != 0; }
		public int ReadInt32() { return (int)(uint)ReadBits(32); }
		public uint ReadUInt32() { return (uint)ReadBits(32); }
		public ulong ReadUInt64() { return ReadBits(64); }
		public float ReadFloat() { return BitConverter.ToSingle(BitConverter.GetBytes((uint)ReadBits(32)), 0); }
		public float ReadSingle() { return ReadFloat(); }
		public double ReadDouble() { return BitConverter.Int64BitsToDouble((long)ReadBits(64)); }

		public byte[] ReadBytes(int count)
		{
			if (count < 0 || m_readPosition + 8L * count > m_bitLength)
				throw new InvalidOperationException("Attempted to read past the end of the NetBuffer");
			byte[] result = new byte[count];
			for (int i = 0; i < count; i++)
				result[i] = (byte)ReadBits(8);
			return result;
		}

		public string ReadString()
		{
			return Encoding.UTF8.GetString(ReadBytes((int)ReadVariableUInt32()));
		}

		public IPEndPoint ReadIPEndPoint()
		{
			byte[] address = ReadBytes(ReadByte());
			return new IPEndPoint(new IPAddress(address), (int)ReadBits(16));
		}

		public uint ReadVariableUInt32()
		{
			uint value = 0;
			for (int shift = 0; shift < 35; shift += 7)
			{
				byte b = ReadByte();
				value |= (uint)(b & 0x7f) << shift;
				if ((b & 0x80) == 0)
					return value;
			}
			throw new InvalidOperationException("Bad variable length integer");
		}

		public int ReadVariableInt32()
		{
			uint u = ReadVariableUInt32();
			return (int)(u >> 1) ^ -(int)(u & 1);
		}

		// A user buffer inside a packet: its exact bit length, then its bytes.
		internal void WritePayload(NetBuffer payload)
		{
			WriteVariableUInt32((uint)payload.m_bitLength);
			Write(payload.ToArray());
		}

		internal NetMessage ReadPayload(NetMessageType type)
		{
			int bits = (int)ReadVariableUInt32();
			return new NetMessage { Type = type, Data = ReadBytes((bits + 7) >> 3), Bits = bits };
		}
	}
}
