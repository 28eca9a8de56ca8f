// Stand-in replacement for the Lidgren.Network library, written from this project's callers.
// NetConnection: one remote peer; reliable channels resend until acked, ordered ones deliver
// in sequence per channel, the unreliable sequenced channel drops stale messages.
using System;
using System.Collections.Generic;
using System.Net;

namespace Lidgren.Network
{
	public class NetConnection
	{
		private const int c_channels = 5;

		internal class Unacked
		{
			public int Channel;
			public ushort Sequence;
			public byte[] Packet;
			public double Sent;
		}

		private readonly NetBase m_owner;
		internal readonly IPEndPoint m_remoteEndPoint;
		private readonly byte[] m_hail;
		private readonly bool m_outgoing;
		internal NetConnectionStatus m_status;
		internal NetConnectionStatus m_visibleStatus;
		internal double m_lastHeard;
		private double m_connectStarted, m_lastConnectSent, m_lastPing, m_disconnectAt;
		private string m_disconnectReason;
		private float m_roundtrip = 0.1f;
		private bool m_roundtripMeasured;
		private readonly ushort[] m_sendSequence = new ushort[c_channels];
		private readonly ushort[] m_expected = new ushort[c_channels];
		private readonly Dictionary<ushort, NetMessage>[] m_early = new Dictionary<ushort, NetMessage>[c_channels];
		internal readonly List<Unacked> m_unacked = new List<Unacked>();
		internal int m_resends;

		internal NetConnection(NetBase owner, IPEndPoint remote, byte[] hail, bool outgoing)
		{
			m_owner = owner;
			m_remoteEndPoint = remote;
			m_hail = hail;
			m_outgoing = outgoing;
			m_status = m_visibleStatus = NetConnectionStatus.Connecting;
			m_connectStarted = m_lastHeard = NetTime.Now;
			for (int i = 0; i < c_channels; i++)
				m_early[i] = new Dictionary<ushort, NetMessage>();
		}

		public object Tag { get; set; }
		public IPEndPoint RemoteEndpoint { get { return m_remoteEndPoint; } }
		public byte[] RemoteHailData { get { return m_outgoing ? null : m_hail; } }
		public NetConnectionStatus Status { get { return m_visibleStatus; } }
		// Seconds; measured with pings.
		public float AverageRoundtripTime { get { return m_roundtrip; } }

		public override string ToString()
		{
			return "[NetConnection to " + m_remoteEndPoint + ": " + Status + "]";
		}

		public void SendMessage(NetBuffer message, NetChannel channel)
		{
			int ch = (int)channel;
			lock (m_owner.m_lock)
			{
				if (m_status == NetConnectionStatus.Disconnected || m_status == NetConnectionStatus.Disconnecting)
					return;
				ushort sequence = m_sendSequence[ch]++;
				NetBuffer packet = new NetBuffer(message.LengthBytes + 8);
				packet.Write(NetBase.c_data);
				packet.Write((byte)ch);
				packet.WriteBits(sequence, 16);
				packet.WritePayload(message);
				byte[] bytes = packet.ToArray();
				bool connected = m_status == NetConnectionStatus.Connected;
				// reliable messages queued while connecting go out once connected
				if (channel != NetChannel.UnreliableInOrder1)
					m_unacked.Add(new Unacked { Channel = ch, Sequence = sequence, Packet = bytes, Sent = connected ? NetTime.Now : -1.0 });
				if (connected)
					m_owner.SendRaw(bytes, m_remoteEndPoint);
			}
		}

		// Waits up to lingerSeconds (capped by DisconnectLingerMaxDelay) for unacked messages, then disconnects.
		public void Disconnect(string reason, float lingerSeconds)
		{
			lock (m_owner.m_lock)
			{
				if (m_status == NetConnectionStatus.Connecting)
				{
					Disapprove(reason);
				}
				else if (m_status == NetConnectionStatus.Connected)
				{
					m_status = NetConnectionStatus.Disconnecting;
					m_disconnectReason = reason;
					m_disconnectAt = NetTime.Now + Math.Min(lingerSeconds, m_owner.m_config.DisconnectLingerMaxDelay);
				}
			}
		}

		// Refuses a connection attempt, or drops an established connection at once.
		public void Disapprove(string reason)
		{
			lock (m_owner.m_lock)
			{
				if (m_status == NetConnectionStatus.Disconnected)
					return;
				m_owner.SendDisconnect(m_remoteEndPoint, reason);
				m_owner.SetStatus(this, NetConnectionStatus.Disconnected, reason);
			}
		}

		internal void SendConnect(double now)
		{
			m_lastConnectSent = now;
			NetBuffer packet = new NetBuffer();
			packet.Write(NetBase.c_connect);
			packet.Write(m_owner.m_config.AppIdentifier);
			packet.WriteVariableUInt32(m_hail == null ? 0u : (uint)m_hail.Length);
			if (m_hail != null)
				packet.Write(m_hail);
			m_owner.SendRaw(packet, m_remoteEndPoint);
		}

		internal void SendControl(byte type)
		{
			m_owner.SendRaw(new byte[] { type }, m_remoteEndPoint);
		}

		internal void Heartbeat(double now)
		{
			float timeout = m_owner.m_config.TimeoutDelay;
			if (m_status == NetConnectionStatus.Connecting)
			{
				if (!m_outgoing)
				{
					if (now - m_lastHeard > timeout)
						m_owner.SetStatus(this, NetConnectionStatus.Disconnected, "Connection timed out");
				}
				else if (now - m_connectStarted > timeout)
					m_owner.SetStatus(this, NetConnectionStatus.Disconnected, "Failed to connect: no response from " + m_remoteEndPoint);
				else if (now - m_lastConnectSent > 1.0)
					SendConnect(now);
				return;
			}
			if (now - m_lastHeard > timeout)
			{
				m_owner.SetStatus(this, NetConnectionStatus.Disconnected, "Connection timed out");
				return;
			}
			double resendDelay = Math.Max(0.05, m_roundtrip * 1.5 + 0.02);
			foreach (Unacked u in m_unacked)
			{
				if (now - u.Sent > resendDelay)
				{
					if (u.Sent >= 0)
						m_resends++;
					u.Sent = now;
					m_owner.SendRaw(u.Packet, m_remoteEndPoint);
				}
			}
			if (m_status == NetConnectionStatus.Disconnecting && (now >= m_disconnectAt || m_unacked.Count == 0))
			{
				m_owner.SendDisconnect(m_remoteEndPoint, m_disconnectReason);
				m_owner.SetStatus(this, NetConnectionStatus.Disconnected, m_disconnectReason);
				return;
			}
			if (now - m_lastPing > 1.0)
			{
				m_lastPing = now;
				NetBuffer ping = new NetBuffer(9);
				ping.Write(NetBase.c_ping);
				ping.Write(now);
				m_owner.SendRaw(ping, m_remoteEndPoint);
			}
		}

		internal void HandlePacket(byte type, NetBuffer packet, double now)
		{
			m_lastHeard = now;
			if (m_outgoing && m_status == NetConnectionStatus.Connecting &&
				(type == NetBase.c_connectResponse || type == NetBase.c_data || type == NetBase.c_ping))
			{
				if (type == NetBase.c_connectResponse)
				{
					m_roundtrip = (float)(now - m_lastConnectSent);
					m_roundtripMeasured = true;
				}
				m_owner.SetStatus(this, NetConnectionStatus.Connected, "Connected");
			}
			switch (type)
			{
				case NetBase.c_disconnect:
					m_owner.SetStatus(this, NetConnectionStatus.Disconnected, packet.ReadString());
					break;
				case NetBase.c_data:
					if (m_status == NetConnectionStatus.Connected || m_status == NetConnectionStatus.Disconnecting)
						ReceiveData(packet);
					break;
				case NetBase.c_ack:
					int ch = packet.ReadByte();
					ushort sequence = (ushort)packet.ReadBits(16);
					m_unacked.RemoveAll(u => u.Channel == ch && u.Sequence == sequence);
					break;
				case NetBase.c_ping:
					NetBuffer pong = new NetBuffer(9);
					pong.Write(NetBase.c_pong);
					pong.Write(packet.ReadDouble());
					m_owner.SendRaw(pong, m_remoteEndPoint);
					break;
				case NetBase.c_pong:
					float rtt = (float)(now - packet.ReadDouble());
					m_roundtrip = m_roundtripMeasured ? m_roundtrip * 0.7f + rtt * 0.3f : rtt;
					m_roundtripMeasured = true;
					break;
			}
		}

		private void ReceiveData(NetBuffer packet)
		{
			int ch = packet.ReadByte();
			ushort sequence = (ushort)packet.ReadBits(16);
			if (ch < 1 || ch >= c_channels)
				return;
			NetMessage msg = packet.ReadPayload(NetMessageType.Data);
			msg.Connection = this;
			msg.EndPoint = m_remoteEndPoint;
			int ahead = (short)(ushort)(sequence - m_expected[ch]);
			if (ch == (int)NetChannel.UnreliableInOrder1)
			{
				if (ahead >= 0)
				{
					m_expected[ch] = (ushort)(sequence + 1);
					m_owner.Enqueue(msg);
				}
				return;
			}
			NetBuffer ack = new NetBuffer(4);
			ack.Write(NetBase.c_ack);
			ack.Write((byte)ch);
			ack.WriteBits(sequence, 16);
			m_owner.SendRaw(ack, m_remoteEndPoint);
			bool ordered = ch != (int)NetChannel.ReliableUnordered;
			Dictionary<ushort, NetMessage> early = m_early[ch];
			if (ahead < 0 || early.ContainsKey(sequence))
				return; // duplicate
			if (ahead > 0)
			{
				// unordered messages go out at once; the entry only marks the sequence as seen
				early[sequence] = ordered ? msg : null;
				if (!ordered)
					m_owner.Enqueue(msg);
				return;
			}
			m_owner.Enqueue(msg);
			m_expected[ch]++;
			NetMessage next;
			while (early.TryGetValue(m_expected[ch], out next))
			{
				early.Remove(m_expected[ch]);
				if (next != null)
					m_owner.Enqueue(next);
				m_expected[ch]++;
			}
		}
	}
}
