// Stand-in replacement for the Lidgren.Network library, written from this project's callers.
// NetBase owns the UDP socket and a background thread that receives packets, resends reliable
// messages, pings and times out connections; the caller drains the message queue with ReadMessage.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Lidgren.Network
{
	public abstract class NetBase
	{
		// Packet types: the first byte of every datagram.
		internal const byte c_unconnected = 0, c_connect = 1, c_connectResponse = 2, c_disconnect = 3, c_data = 4,
			c_ack = 5, c_ping = 6, c_pong = 7, c_discovery = 8, c_discoveryResponse = 9, c_natIntroduction = 10, c_punch = 11;

		internal readonly object m_lock = new object();
		internal NetConfiguration m_config;
		internal Socket m_socket;
		private Thread m_thread;
		private volatile bool m_running;
		private readonly Queue<NetMessage> m_queue = new Queue<NetMessage>();
		private readonly bool[] m_enabled = new bool[16];
		internal readonly Dictionary<IPEndPoint, NetConnection> m_byEndPoint = new Dictionary<IPEndPoint, NetConnection>();
		internal readonly List<NetConnection> m_connections = new List<NetConnection>();
		private readonly Dictionary<IPEndPoint, double[]> m_punching = new Dictionary<IPEndPoint, double[]>();
		internal readonly HashSet<ulong> m_discovered = new HashSet<ulong>();
		internal readonly ulong m_id = BitConverter.ToUInt64(Guid.NewGuid().ToByteArray(), 0);
		private long m_sentPackets, m_sentBytes, m_receivedPackets, m_receivedBytes;

		protected NetBase(NetConfiguration config)
		{
			m_config = config;
			RunSleep = 5;
			m_enabled[(int)NetMessageType.Data] = true;
			m_enabled[(int)NetMessageType.StatusChanged] = true;
			m_enabled[(int)NetMessageType.DiscoveryResponse] = true;
		}

		public NetConfiguration Configuration { get { return m_config; } }

		// Milliseconds the network thread waits for packets between its housekeeping passes.
		public int RunSleep { get; set; }

		public NetBuffer CreateBuffer()
		{
			return new NetBuffer();
		}

		public void SendOutOfBandMessage(NetBuffer message, IPEndPoint to)
		{
			NetBuffer packet = new NetBuffer(message.LengthBytes + 4);
			packet.Write(c_unconnected);
			packet.WritePayload(message);
			lock (m_lock)
				SendRaw(packet, to);
		}

		// Tells the peer at "to" about "introduced" (the master server's introduction); it punches towards it.
		public void SendNatIntroduction(IPEndPoint to, IPEndPoint introduced)
		{
			NetBuffer packet = new NetBuffer();
			packet.Write(c_natIntroduction);
			packet.Write(introduced);
			lock (m_lock)
				SendRaw(packet, to);
		}

		public void CeaseHolePunching(IPEndPoint endPoint)
		{
			lock (m_lock)
				m_punching.Remove(endPoint);
		}

		internal void Bind(IPAddress address)
		{
			lock (m_lock)
			{
				if (m_socket != null)
					return;
				int last = Math.Max(m_config.Port, m_config.MaxPort);
				for (int port = m_config.Port; ; port++)
				{
					Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
					try
					{
						// Mono would otherwise let two sockets share a port
						socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, false);
						socket.Bind(new IPEndPoint(address, port));
						socket.EnableBroadcast = true;
						m_socket = socket;
						break;
					}
					catch (SocketException)
					{
						socket.Close();
						if (port >= last)
							throw;
					}
				}
				m_config.Port = ((IPEndPoint)m_socket.LocalEndPoint).Port;
				m_running = true;
				m_thread = new Thread(Run);
				m_thread.IsBackground = true;
				m_thread.Name = "Lidgren.Network " + m_config.Port;
				m_thread.Start();
			}
		}

		public void Shutdown(string reason)
		{
			Thread thread;
			lock (m_lock)
			{
				if (m_socket == null)
					return;
				foreach (NetConnection conn in m_byEndPoint.Values)
				{
					if (conn.m_status != NetConnectionStatus.Disconnected)
						SendDisconnect(conn.m_remoteEndPoint, reason);
					conn.m_status = conn.m_visibleStatus = NetConnectionStatus.Disconnected;
				}
				m_byEndPoint.Clear();
				m_connections.Clear();
				m_running = false;
				thread = m_thread;
			}
			if (thread != Thread.CurrentThread)
				thread.Join();
			lock (m_lock)
			{
				m_socket.Close();
				m_socket = null;
			}
		}

		public void SetMessageTypeEnabled(NetMessageType type, bool enabled)
		{
			m_enabled[(int)type] = enabled;
		}

		public bool ReadMessage(NetBuffer into, out NetMessageType type, out NetConnection sender, out IPEndPoint senderEndPoint)
		{
			lock (m_lock)
			{
				if (m_queue.Count == 0)
				{
					type = NetMessageType.None;
					sender = null;
					senderEndPoint = null;
					return false;
				}
				NetMessage msg = m_queue.Dequeue();
				into.SetData(msg.Data, msg.Bits);
				type = msg.Type;
				sender = msg.Connection;
				senderEndPoint = msg.EndPoint;
				if (type == NetMessageType.StatusChanged)
					ApplyStatus(sender, msg.Status);
				return true;
			}
		}

		public List<NetConnection> Connections
		{
			get
			{
				lock (m_lock)
					return new List<NetConnection>(m_connections);
			}
		}

		public void SendMessage(NetBuffer message, NetConnection connection, NetChannel channel)
		{
			connection.SendMessage(message, channel);
		}

		public void SendToAll(NetBuffer message, NetChannel channel)
		{
			SendToAll(message, channel, null);
		}

		public void SendToAll(NetBuffer message, NetChannel channel, NetConnection exclude)
		{
			lock (m_lock)
			{
				foreach (NetConnection conn in m_connections)
					if (conn != exclude && conn.m_status == NetConnectionStatus.Connected)
						conn.SendMessage(message, channel);
			}
		}

		public string GetStatisticsString(NetConnection connection)
		{
			lock (m_lock)
			{
				string s = "Sent " + m_sentPackets + " packets (" + m_sentBytes + " bytes), received " +
					m_receivedPackets + " packets (" + m_receivedBytes + " bytes), " + m_connections.Count + " connections";
				if (connection != null)
					s += "; " + connection + ": roundtrip " + (int)(connection.AverageRoundtripTime * 1000) + " ms, " +
						connection.m_resends + " resends, " + connection.m_unacked.Count + " awaiting ack";
				return s;
			}
		}

		internal void SendRaw(NetBuffer packet, IPEndPoint to)
		{
			SendRaw(packet.ToArray(), to);
		}

		internal void SendRaw(byte[] packet, IPEndPoint to)
		{
			if (m_socket == null)
				return;
			try
			{
				m_socket.SendTo(packet, to);
				m_sentPackets++;
				m_sentBytes += packet.Length;
			}
			catch (SocketException)
			{
			}
		}

		internal void SendDisconnect(IPEndPoint to, string reason)
		{
			NetBuffer packet = new NetBuffer();
			packet.Write(c_disconnect);
			packet.Write(reason);
			SendRaw(packet, to);
		}

		internal void Enqueue(NetMessage msg)
		{
			if (m_enabled[(int)msg.Type])
				m_queue.Enqueue(msg);
		}

		// The status a caller sees changes when it reads the StatusChanged message, so the
		// "Connected" change always comes out before that connection's data.
		internal void SetStatus(NetConnection conn, NetConnectionStatus status, string reason)
		{
			if (conn.m_status == status)
				return;
			conn.m_status = status;
			NetConnection current;
			if (status == NetConnectionStatus.Disconnected && m_byEndPoint.TryGetValue(conn.m_remoteEndPoint, out current) && current == conn)
				m_byEndPoint.Remove(conn.m_remoteEndPoint);
			if (!m_enabled[(int)NetMessageType.StatusChanged])
			{
				ApplyStatus(conn, status);
				return;
			}
			NetBuffer text = new NetBuffer();
			text.Write(reason);
			m_queue.Enqueue(new NetMessage { Type = NetMessageType.StatusChanged, Data = text.ToArray(), Bits = text.LengthBits, Connection = conn, EndPoint = conn.m_remoteEndPoint, Status = status });
		}

		private void ApplyStatus(NetConnection conn, NetConnectionStatus status)
		{
			conn.m_visibleStatus = status;
			if (status == NetConnectionStatus.Disconnected)
				m_connections.Remove(conn);
		}

		private void Run()
		{
			byte[] buffer = new byte[65536];
			while (m_running)
			{
				try
				{
					// Socket calls never overlap: receives and sends both run under m_lock.
					if (m_socket.Poll(Math.Max(1, RunSleep) * 1000, SelectMode.SelectRead))
					{
						lock (m_lock)
						{
							while (m_socket.Available > 0)
							{
								EndPoint from = new IPEndPoint(IPAddress.Any, 0);
								int length = m_socket.ReceiveFrom(buffer, ref from);
								byte[] data = new byte[length];
								Buffer.BlockCopy(buffer, 0, data, 0, length);
								m_receivedPackets++;
								m_receivedBytes += length;
								try
								{
									HandlePacket(new NetBuffer(data), (IPEndPoint)from, NetTime.Now);
								}
								catch (Exception)
								{
									// malformed packet
								}
							}
						}
					}
					lock (m_lock)
						Heartbeat(NetTime.Now);
				}
				catch (SocketException)
				{
				}
				catch (ObjectDisposedException)
				{
					return;
				}
			}
		}

		private void HandlePacket(NetBuffer packet, IPEndPoint from, double now)
		{
			if (packet.LengthBytes < 1)
				return;
			byte type = packet.ReadByte();
			NetConnection conn;
			m_byEndPoint.TryGetValue(from, out conn);
			switch (type)
			{
				case c_unconnected:
					NetMessage msg = packet.ReadPayload(NetMessageType.UnconnectedData);
					msg.EndPoint = from;
					Enqueue(msg);
					break;
				case c_discovery:
					if (m_config.AnswerDiscoveryRequests && packet.ReadString() == m_config.AppIdentifier && packet.ReadUInt64() != m_id)
					{
						NetBuffer reply = new NetBuffer();
						reply.Write(c_discoveryResponse);
						reply.Write(m_id);
						SendRaw(reply, from);
					}
					break;
				case c_discoveryResponse:
					// A host reached both by loopback and by broadcast answers twice; keep the first.
					if (m_discovered.Add(packet.ReadUInt64()))
						Enqueue(new NetMessage { Type = NetMessageType.DiscoveryResponse, Data = new byte[0], EndPoint = from });
					break;
				case c_natIntroduction:
					// the caller reads the introduced endpoint; punching towards it runs until ceased or 10 s
					IPEndPoint introduced = packet.ReadIPEndPoint();
					NetBuffer body = new NetBuffer();
					body.Write(introduced);
					m_punching[introduced] = new double[] { now, 0 };
					Enqueue(new NetMessage { Type = NetMessageType.NatIntroduction, Data = body.ToArray(), Bits = body.LengthBits, EndPoint = from });
					break;
				case c_punch:
					break;
				case c_connect:
					HandleConnect(packet, from, conn, now);
					break;
				default:
					if (conn != null)
						conn.HandlePacket(type, packet, now);
					break;
			}
		}

		private void HandleConnect(NetBuffer packet, IPEndPoint from, NetConnection conn, double now)
		{
			if (packet.ReadString() != m_config.AppIdentifier)
				return;
			byte[] hail = packet.ReadBytes((int)packet.ReadVariableUInt32());
			if (conn != null)
			{
				conn.m_lastHeard = now;
				if (conn.m_status == NetConnectionStatus.Connected)
					conn.SendControl(c_connectResponse);
				return;
			}
			if (m_byEndPoint.Count >= m_config.MaxConnections)
			{
				SendDisconnect(from, "Server full");
				return;
			}
			conn = new NetConnection(this, from, hail.Length == 0 ? null : hail, false);
			conn.m_lastHeard = now;
			m_byEndPoint[from] = conn;
			m_connections.Add(conn);
			// Lidgren's NetConnection offers Approve to let such an attempt in, but this stub has
			// no such method, so with ConnectionApproval enabled an incoming connection is never
			// set to Connected; for incoming connections only the two lines after this branch do
			// that.
			if (m_enabled[(int)NetMessageType.ConnectionApproval])
			{
				// Approval is only ever answered with Disapprove; the attempt waits for it or times out.
				Enqueue(new NetMessage { Type = NetMessageType.ConnectionApproval, Data = hail, Bits = hail.Length * 8, Connection = conn, EndPoint = from });
				return;
			}
			SetStatus(conn, NetConnectionStatus.Connected, "Connected");
			conn.SendControl(c_connectResponse);
		}

		private void Heartbeat(double now)
		{
			foreach (NetConnection conn in new List<NetConnection>(m_byEndPoint.Values))
				conn.Heartbeat(now);
			foreach (KeyValuePair<IPEndPoint, double[]> punch in new List<KeyValuePair<IPEndPoint, double[]>>(m_punching))
			{
				if (now - punch.Value[0] > 10.0)
					m_punching.Remove(punch.Key);
				else if (now - punch.Value[1] > 1.0)
				{
					punch.Value[1] = now;
					SendRaw(new byte[] { c_punch }, punch.Key);
				}
			}
		}
	}

	public class NetServer : NetBase
	{
		public NetServer(NetConfiguration config) : base(config)
		{
		}

		// Binds the first free port in [Port, MaxPort]; later calls do nothing.
		public void Start()
		{
			Bind(IPAddress.Any);
		}
	}

	public class NetPeer : NetServer
	{
		public NetPeer(NetConfiguration config) : base(config)
		{
		}

		public void Start(IPAddress localAddress)
		{
			Bind(localAddress);
		}

		public NetBuffer CreateBuffer(int initialCapacityBytes)
		{
			return new NetBuffer(initialCapacityBytes);
		}

		public NetBuffer CreateBuffer(string text)
		{
			NetBuffer buffer = new NetBuffer();
			buffer.Write(text);
			return buffer;
		}

		public NetConnection Connect(IPEndPoint remote, byte[] hail)
		{
			lock (m_lock)
			{
				NetConnection conn;
				if (m_byEndPoint.TryGetValue(remote, out conn))
					return conn;
				conn = new NetConnection(this, remote, hail, true);
				m_byEndPoint[remote] = conn;
				m_connections.Add(conn);
				conn.SendConnect(NetTime.Now);
				return conn;
			}
		}

		// Asks hosts on this machine (loopback) and the LAN (broadcast) over the port range
		// [port, Configuration.MaxPort]; each answer arrives as a DiscoveryResponse.
		public void DiscoverLocalPeers(int port)
		{
			NetBuffer packet = new NetBuffer();
			packet.Write(c_discovery);
			packet.Write(m_config.AppIdentifier);
			packet.Write(m_id);
			lock (m_lock)
			{
				m_discovered.Clear();
				// a peer bound to one address of this machine also looks for hosts on that address
				IPAddress bound = m_socket == null ? IPAddress.Any : ((IPEndPoint)m_socket.LocalEndPoint).Address;
				for (int p = port; p <= Math.Max(port, m_config.MaxPort); p++)
				{
					SendRaw(packet, new IPEndPoint(IPAddress.Loopback, p));
					SendRaw(packet, new IPEndPoint(IPAddress.Broadcast, p));
					if (!bound.Equals(IPAddress.Any) && !bound.Equals(IPAddress.Loopback))
						SendRaw(packet, new IPEndPoint(bound, p));
				}
			}
		}

		public NetConnection GetConnection(IPEndPoint remote)
		{
			NetConnection conn;
			lock (m_lock)
				m_byEndPoint.TryGetValue(remote, out conn);
			return conn;
		}
	}
}
