// Stand-in for the three outside services that the master-server client (005) talks to, written from that
// client's protocol: the master server (sign-in against accounts.txt, hosted games, listing, introductions),
// the message-of-the-day server and the account (registration) server. Serials cannot be checked here,
// so the account server refuses every serial and every account creation.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Threading;
using Lidgren.Network;
using MasterServerCommon;

namespace MasterServerStandIn
{
	public class MasterServer
	{
		class Session
		{
			public string User;
			public string Version;
			public byte[] Salt;
			public bool Authenticated;
			public double LastHeard;
			public PSNetGameInfo Hosting;
		}

		private const double c_sessionTimeout = 60.0;

		private readonly string m_dir;
		private readonly Dictionary<string, string> m_settings = new Dictionary<string, string>();
		private readonly Dictionary<IPEndPoint, Session> m_sessions = new Dictionary<IPEndPoint, Session>();
		private readonly NetBuffer m_buffer = new NetBuffer();
		private NetPeer m_master, m_motd, m_account;
		private volatile bool m_running;

		public MasterServer(string settingsFile)
		{
			m_dir = Path.GetDirectoryName(Path.GetFullPath(settingsFile));
			foreach (string[] kv in ReadKeyValues(settingsFile))
				m_settings[kv[0].ToLowerInvariant()] = kv[1];
		}

		public static void Main(string[] args)
		{
			MasterServer server = new MasterServer(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "masterserver.txt"));
			server.Start();
			Console.CancelKeyPress += (s, e) => { e.Cancel = true; server.Stop(); };
			server.Run();
		}

		public void Start()
		{
			m_master = Open("master", "127.0.0.3 14343");
			m_motd = Open("motd", "127.0.0.4 24818");
			m_account = Open("account", "127.0.0.5 24817");
			m_running = true;
		}

		public void Run()
		{
			while (m_running)
			{
				Drain(m_master, HandleMaster);
				Drain(m_motd, HandleMotd);
				Drain(m_account, HandleAccount);
				foreach (var kv in m_sessions.Where(kv => NetTime.Now - kv.Value.LastHeard > c_sessionTimeout).ToList())
				{
					Log("Session of " + kv.Value.User + " at " + kv.Key + " timed out");
					m_sessions.Remove(kv.Key);
				}
				Thread.Sleep(1);
			}
			m_master.Shutdown("Exiting");
			m_motd.Shutdown("Exiting");
			m_account.Shutdown("Exiting");
		}

		public void Stop()
		{
			m_running = false;
		}

		private string Setting(string key, string fallback)
		{
			string value;
			return m_settings.TryGetValue(key, out value) ? value : fallback;
		}

		// "key: value" lines; empty lines and "//" comments are skipped.
		private static IEnumerable<string[]> ReadKeyValues(string file)
		{
			foreach (string line in File.ReadAllLines(file))
			{
				int colon = line.IndexOf(':');
				if (line.Trim() != "" && !line.StartsWith("//") && colon > 0)
					yield return new string[] { line.Substring(0, colon).Trim(), line.Substring(colon + 1).Trim() };
			}
		}

		private string[] FindAccount(string name)
		{
			foreach (string line in File.ReadAllLines(Path.Combine(m_dir, Setting("accounts", "accounts.txt"))))
			{
				string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
				if (parts.Length >= 3 && !line.StartsWith("//") && string.Equals(parts[0], name, StringComparison.OrdinalIgnoreCase))
					return parts;
			}
			return null;
		}

		private bool RoleAllowed(string role)
		{
			return Setting("roles", "player server").Split(' ').Contains(role);
		}

		private NetPeer Open(string key, string fallback)
		{
			string[] address = Setting(key, fallback).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
			NetConfiguration config = new NetConfiguration("Plain Sight Game");
			config.Port = config.MaxPort = int.Parse(address[1]);
			config.AnswerDiscoveryRequests = false;
			config.MaxConnections = 0;
			NetPeer peer = new NetPeer(config);
			peer.SetMessageTypeEnabled(NetMessageType.UnconnectedData, true);
			peer.Start(IPAddress.Parse(address[0]));
			Log(key + " server on " + address[0] + ":" + config.Port);
			return peer;
		}

		private void Drain(NetPeer peer, Action<IPEndPoint> handle)
		{
			NetMessageType type;
			NetConnection conn;
			IPEndPoint ep;
			while (peer.ReadMessage(m_buffer, out type, out conn, out ep))
			{
				if (type != NetMessageType.UnconnectedData || m_buffer.LengthBytes < 1)
					continue;
				try
				{
					handle(ep);
				}
				catch (Exception e)
				{
					Log("Bad message from " + ep + ": " + e.Message);
				}
			}
		}

		private static void Send(NetPeer peer, IPEndPoint to, NMSMessageType type, params byte[] data)
		{
			NetBuffer msg = peer.CreateBuffer();
			msg.Write((byte)type);
			msg.Write(data);
			peer.SendOutOfBandMessage(msg, to);
		}

		private bool IsAuthenticated(Session session, IPEndPoint ep)
		{
			if (session != null && session.Authenticated)
				return true;
			Send(m_master, ep, NMSMessageType.Disconnected);
			return false;
		}

		private void HandleMaster(IPEndPoint ep)
		{
			NMSMessageType type = (NMSMessageType)m_buffer.ReadByte();
			Session session;
			if (m_sessions.TryGetValue(ep, out session))
				session.LastHeard = NetTime.Now;
			switch (type)
			{
				case NMSMessageType.ChallengeRequest:
					string user = m_buffer.ReadString();
					// a repeated request while the answer is due gets the same salt
					if (session == null || session.Authenticated || session.User != user)
						m_sessions[ep] = session = new Session { User = user, Salt = RandomNumberGenerator.GetBytes(16), LastHeard = NetTime.Now };
					session.Version = m_buffer.Position < m_buffer.LengthBits ? m_buffer.ReadString() : null;
					Send(m_master, ep, NMSMessageType.ChallengeResponse, session.Salt);
					break;

				case NMSMessageType.ChallengeAnswer:
					if (session == null || session.Authenticated)
						break;
					NMSAuthStatus status = CheckLogin(session, m_buffer.ReadBytes(16), ep);
					NetBuffer result = m_master.CreateBuffer();
					result.Write((byte)NMSMessageType.AuthenticationResult);
					result.Write((byte)status);
					if (status == NMSAuthStatus.VersionCheckFailed)
						result.Write(Setting("update", ""));
					m_master.SendOutOfBandMessage(result, ep);
					Log("Sign-in of " + session.User + " from " + ep + ": " + status);
					if (status == NMSAuthStatus.Success)
						session.Authenticated = true;
					else
						m_sessions.Remove(ep);
					break;

				case NMSMessageType.Heartbeat:
					IsAuthenticated(session, ep);
					break;

				case NMSMessageType.HostingInfo:
					if (!IsAuthenticated(session, ep))
						break;
					session.Hosting = new PSNetGameInfo();
					session.Hosting.Decode(m_buffer, false, true);
					session.Hosting.RemoteEndpoint = ep;
					Log(session.User + " hosts " + session.Hosting + " on " + session.Hosting.CurrentMapName);
					break;

				case NMSMessageType.HostingInfoUnused:
					if (IsAuthenticated(session, ep) && session.Hosting != null)
					{
						Log(session.User + " stopped hosting");
						session.Hosting = null;
					}
					break;

				case NMSMessageType.RequestListing:
					if (!IsAuthenticated(session, ep))
						break;
					foreach (Session host in m_sessions.Values.Where(s => s.Authenticated && s.Hosting != null))
					{
						NetBuffer listing = m_master.CreateBuffer();
						listing.Write((byte)NMSMessageType.MasterServerResponseListing);
						listing.Write(host.Hosting.RemoteEndpoint);
						host.Hosting.Encode(listing);
						listing.Write(JoinToken.CreateJoinToken(host.Hosting.JoinTokenSecret, ep.Address));
						m_master.SendOutOfBandMessage(listing, ep);
					}
					break;

				case NMSMessageType.RequestIntroduction:
					if (!IsAuthenticated(session, ep))
						break;
					IPEndPoint hostEp = m_buffer.ReadIPEndPoint();
					Session hosting;
					if (m_sessions.TryGetValue(hostEp, out hosting) && hosting.Hosting != null)
					{
						m_master.SendNatIntroduction(ep, hostEp);
						m_master.SendNatIntroduction(hostEp, ep);
					}
					break;

				case NMSMessageType.Disconnected:
					if (session != null)
					{
						Log(session.User + " at " + ep + " disconnected");
						m_sessions.Remove(ep);
					}
					break;
			}
		}

		private NMSAuthStatus CheckLogin(Session session, byte[] answer, IPEndPoint ep)
		{
			string[] account = FindAccount(session.User);
			if (account == null || !answer.SequenceEqual(MasterServerUtility.GenerateHash(session.Salt, account[1])))
				return NMSAuthStatus.Failure;
			if (!RoleAllowed(account[2]))
				return NMSAuthStatus.RoleCheckFailed;
			if (session.Version != Setting("version", "1.2.0.0"))
				return NMSAuthStatus.VersionCheckFailed;
			if (m_sessions.Any(kv => kv.Value.Authenticated && !kv.Key.Equals(ep) && string.Equals(kv.Value.User, session.User, StringComparison.OrdinalIgnoreCase)))
				return NMSAuthStatus.AlreadyConnected;
			return NMSAuthStatus.Success;
		}

		// The request is the language code; the answer is that language's line of the message file.
		private void HandleMotd(IPEndPoint ep)
		{
			string language = m_buffer.ReadString();
			List<string[]> lines = ReadKeyValues(Path.Combine(m_dir, Setting("motdfile", "motd.txt"))).ToList();
			string[] line = lines.FirstOrDefault(kv => string.Equals(kv[0], language, StringComparison.OrdinalIgnoreCase)) ?? lines.FirstOrDefault();
			NetBuffer reply = m_motd.CreateBuffer();
			reply.Write(line == null ? "" : line[1]);
			m_motd.SendOutOfBandMessage(reply, ep);
		}

		private void HandleAccount(IPEndPoint ep)
		{
			NMSMessageType type = (NMSMessageType)m_buffer.ReadByte();
			AccountCreationMessage request = AccountCreationMessage.Decode(m_buffer);
			switch (type)
			{
				case NMSMessageType.QuerySerial:
					Send(m_account, ep, NMSMessageType.SerialResult, 0, (byte)(request.Serial == "" ? NMSResponseMessage.NO_SERIAL_INSERTED
						: request.Serial.Length != 19 ? NMSResponseMessage.SERIAL_WRONG_LENGTH : NMSResponseMessage.INVALID_AUTHENTICATION));
					Log("Serial query from " + ep + " refused");
					break;
				case NMSMessageType.QueryUsername:
					// 255: the name is free; otherwise 1 for an account that may sign in, 0 for one that may not
					string[] account = FindAccount(request.Username);
					Send(m_account, ep, NMSMessageType.UsernameResult, (byte)(account == null ? 255 : RoleAllowed(account[2]) ? 1 : 0), (byte)NMSResponseMessage.NO_ERROR);
					break;
				case NMSMessageType.CreateChar:
				case NMSMessageType.CreateDemoChar:
					Send(m_account, ep, NMSMessageType.CreateCharResult, 0, (byte)(type == NMSMessageType.CreateChar ? NMSResponseMessage.INVALID_AUTHENTICATION : NMSResponseMessage.ACCOUNT_NOT_CREATED));
					Log("Account creation for " + request.Username + " from " + ep + " refused");
					break;
			}
		}

		private static void Log(string text)
		{
			Console.WriteLine(DateTime.Now.ToString("HH:mm:ss ") + text);
		}
	}
}
