/*
 * Describes a hosted game for listing and pinging. NetGameInfo keeps the endpoint, ping progress
 * and join-token secret, and PSNetGameInfo adds the server settings and map list with a matching
 * Encode and Decode, plus a short Specifics pair for player count and map. Decode reads the
 * subclass fields first and the optional token and secret after them. The comparer classes give
 * orderings for a server list.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using Lidgren.Network;

namespace MasterServerCommon
{
	// A hosted game as the master lists it and the client pings it. Decode(buffer, withJoinToken, withSecret)
	// reads what Encode wrote, then the join token (master listing) and the secret (EncodeWithSecret).
	public class NetGameInfo
	{
		private NetGamePingStatus m_pingStatus;

		public IPEndPoint RemoteEndpoint { get; set; }
		/// <summary>
		/// Every assignment, even of the same status, stamps LastPingStatusChange with NetTime.Now,
		/// so the time spent in a status can be measured.
		/// </summary>
		public NetGamePingStatus PingStatus { get { return m_pingStatus; } set { m_pingStatus = value; LastPingStatusChange = NetTime.Now; } }
		public double LastPingStatusChange { get; private set; }
		public double LastPingSent { get; set; }
		public int RoundtripTime { get; set; }
		public uint JoinTokenSecret { get; set; }
		public uint ReceivedJoinToken { get; set; }

		public event EventHandler GameChanged;

		public NetGameInfo()
		{
			// Each instance starts with a random 32-bit secret from the cryptographic generator;
			// Decode with withSecret replaces it.
			JoinTokenSecret = BitConverter.ToUInt32(RandomNumberGenerator.GetBytes(4), 0);
		}

		public virtual void Encode(NetBuffer buffer)
		{
		}

		/// <summary>
		/// Only reads the token and the secret, so overrides read their own fields first and call
		/// this last.
		/// </summary>
		public virtual void Decode(NetBuffer buffer, bool withJoinToken, bool withSecret)
		{
			if (withJoinToken)
				ReceivedJoinToken = buffer.ReadUInt32();
			if (withSecret)
				JoinTokenSecret = buffer.ReadUInt32();
		}

		public void EncodeWithSecret(NetBuffer buffer)
		{
			Encode(buffer);
			// The secret follows the Encode fields; reading it back with no token between needs
			// Decode(buffer, false, true).
			buffer.Write(JoinTokenSecret);
		}

		// The part of the info that changes while a game runs, sent by the host in its Pong.
		public virtual void EncodeSpecifics(NetBuffer buffer)
		{
		}

		public virtual void DecodeSpecifics(NetBuffer buffer)
		{
		}

		public void TriggerGameChanged()
		{
			if (GameChanged != null)
				GameChanged(this, EventArgs.Empty);
		}

		public override string ToString()
		{
			return RemoteEndpoint == null ? "(no endpoint)" : RemoteEndpoint.ToString();
		}
	}

	public class PSNetGameInfo : NetGameInfo
	{
		public string ServerName;
		public string CurrentMapName;
		public string Password;
		public byte MaxPlayers;
		public byte NumberOfPlayers;
		public byte MaxBots;
		public byte RuleSetType;
		public bool TeamPlay;
		public byte NumberOfTeams;
		public uint MaxScore;
		public byte MaxPowerups;
		public bool OneHitKills;
		public bool IsDedicated;
		public List<string> MapList = new List<string>();

		public override void Encode(NetBuffer buffer)
		{
			buffer.Write(ServerName);
			buffer.Write(CurrentMapName);
			buffer.Write(Password);
			buffer.Write(MaxPlayers);
			buffer.Write(NumberOfPlayers);
			buffer.Write(MaxBots);
			buffer.Write(RuleSetType);
			buffer.Write(NumberOfTeams);
			buffer.Write(MaxScore);
			buffer.Write(MaxPowerups);
			// TeamPlay is written after MaxPowerups rather than in field order, and Decode reads
			// it at the same place.
			buffer.Write(TeamPlay);
			buffer.Write(OneHitKills);
			buffer.Write(IsDedicated);
			buffer.Write((byte)MapList.Count);
			foreach (string map in MapList)
				buffer.Write(map);
		}

		public override void Decode(NetBuffer buffer, bool withJoinToken, bool withSecret)
		{
			ServerName = buffer.ReadString();
			CurrentMapName = buffer.ReadString();
			Password = buffer.ReadString();
			MaxPlayers = buffer.ReadByte();
			NumberOfPlayers = buffer.ReadByte();
			MaxBots = buffer.ReadByte();
			RuleSetType = buffer.ReadByte();
			NumberOfTeams = buffer.ReadByte();
			MaxScore = buffer.ReadUInt32();
			MaxPowerups = buffer.ReadByte();
			TeamPlay = buffer.ReadBoolean();
			OneHitKills = buffer.ReadBoolean();
			IsDedicated = buffer.ReadBoolean();
			// A fresh list replaces any earlier one instead of being appended to.
			MapList = new List<string>();
			// The count byte is read once as the loop's start and counts down to zero.
			for (int i = buffer.ReadByte(); i > 0; i--)
				MapList.Add(buffer.ReadString());
			// The base call comes last because the token and secret follow the subclass fields on
			// the wire.
			base.Decode(buffer, withJoinToken, withSecret);
		}

		public override void EncodeSpecifics(NetBuffer buffer)
		{
			buffer.Write(NumberOfPlayers);
			buffer.Write(CurrentMapName);
		}

		public override void DecodeSpecifics(NetBuffer buffer)
		{
			NumberOfPlayers = buffer.ReadByte();
			CurrentMapName = buffer.ReadString();
		}

		public override string ToString()
		{
			return ServerName + " (" + base.ToString() + ")";
		}
	}

	public class PSNGIGameNameComparer : IComparer<PSNetGameInfo>
	{
		public int Compare(PSNetGameInfo x, PSNetGameInfo y) { return string.Compare(x.ServerName, y.ServerName, StringComparison.OrdinalIgnoreCase); }
	}

	public class PSNGIGameTypeComparer : IComparer<PSNetGameInfo>
	{
		public int Compare(PSNetGameInfo x, PSNetGameInfo y) { return x.RuleSetType.CompareTo(y.RuleSetType); }
	}

	public class PSNGIMapNameComparer : IComparer<PSNetGameInfo>
	{
		public int Compare(PSNetGameInfo x, PSNetGameInfo y) { return string.Compare(x.CurrentMapName, y.CurrentMapName, StringComparison.OrdinalIgnoreCase); }
	}

	// Fullest games first.
	public class PSNGIPlayerCountComparer : IComparer<PSNetGameInfo>
	{
		/// <summary>
		/// The arguments are swapped to give descending order, so a game with 8 players sorts
		/// before one with 3.
		/// </summary>
		public int Compare(PSNetGameInfo x, PSNetGameInfo y) { return y.NumberOfPlayers.CompareTo(x.NumberOfPlayers); }
	}

	public class PSNGILatencyComparer : IComparer<PSNetGameInfo>
	{
		/// <summary>
		/// Lowest round-trip time first.
		/// </summary>
		public int Compare(PSNetGameInfo x, PSNetGameInfo y) { return x.RoundtripTime.CompareTo(y.RoundtripTime); }
	}
}
