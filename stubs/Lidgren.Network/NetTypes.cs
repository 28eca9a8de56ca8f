// Stand-in replacement for the Lidgren.Network library, written from this project's callers.
// Enums, configuration and static helpers.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace Lidgren.Network
{
	public enum NetMessageType
	{
		None,
		Data,
		StatusChanged,
		DebugMessage,
		VerboseDebugMessage,
		UnconnectedData,
		OutOfBandData = UnconnectedData,
		DiscoveryResponse,
		NatIntroduction,
		Receipt,
		BadMessageReceived,
		ConnectionApproval,
	}

	public enum NetChannel
	{
		UnreliableInOrder1 = 1,
		ReliableUnordered = 2,
		ReliableOrdered0 = 3,
		ReliableInOrder2 = 4,
	}

	public enum NetConnectionStatus
	{
		Disconnected,
		Connecting,
		Connected,
		Disconnecting,
	}

	public class NetConfiguration
	{
		public NetConfiguration(string appIdentifier)
		{
			AppIdentifier = appIdentifier;
			AnswerDiscoveryRequests = true;
			MaxConnections = 32;
			TimeoutDelay = 15f;
			DisconnectLingerMaxDelay = 3f;
		}

		public string AppIdentifier { get; private set; }
		// First port tried; after Start it holds the port actually bound. MaxPort ends the range tried.
		public int Port { get; set; }
		public int MaxPort { get; set; }
		public bool AnswerDiscoveryRequests { get; set; }
		public int MaxConnections { get; set; }
		public float TimeoutDelay { get; set; }
		public float DisconnectLingerMaxDelay { get; set; }
		// Acks are always sent at once.
		public float MaxAckWithholdTime { get; set; }
	}

	public static class NetTime
	{
		private static readonly Stopwatch s_watch = Stopwatch.StartNew();

		public static double Now { get { return s_watch.Elapsed.TotalSeconds; } }

		// Milliseconds modulo 65535, the same formula MasterClient uses for its own timestamps.
		public static ushort NowEncoded { get { return (ushort)(Now * 1000.0 % ushort.MaxValue); } }

		public static int GetElapsedMillis(int encodedThen, int encodedNow)
		{
			int diff = encodedNow - encodedThen;
			return diff < 0 ? diff + ushort.MaxValue : diff;
		}
	}

	public static class NetUtility
	{
		public static IPAddress Resolve(string host)
		{
			if (string.IsNullOrEmpty(host))
				return null;
			IPAddress address;
			if (IPAddress.TryParse(host, out address))
				return address;
			foreach (IPAddress a in Dns.GetHostAddresses(host))
				if (a.AddressFamily == AddressFamily.InterNetwork)
					return a;
			return null;
		}
	}

	public class NetRandom
	{
		public static readonly NetRandom Instance = new NetRandom();
		private readonly Random m_random = new Random();

		public int Next(int min, int max)
		{
			lock (m_random)
				return m_random.Next(min, max);
		}
	}

	internal class NetMessage
	{
		public NetMessageType Type;
		public byte[] Data;
		public int Bits;
		public NetConnection Connection;
		public IPEndPoint EndPoint;
		public NetConnectionStatus Status;
	}
}
