using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;
using Lidgren.Network;
using MasterServerClient;
using MasterServerCommon;
using Xunit;

// The real master-server client against the stand-in master server, on loopback.
public class MasterClientTests : IClassFixture<MasterClientTests.StandIn>
{
	public class StandIn : MasterStandIn
	{
		public StandIn()
			: base("master: 127.0.0.23 14343\nmotd: 127.0.0.24 24818\naccount: 127.0.0.25 24817\n" +
				"version: 1.2.0.0\nupdate: rsync://127.0.0.23/pub/ secret\nroles: player server\n",
				"dave pw4 server\nerin pw5 player\n")
		{
		}
	}

	class Client : NetMasterClient<PSNetGameInfo>, IDisposable
	{
		public readonly NetPeer Peer;
		public PSNetGameInfo GameInfo;

		public Client(NetPeer peer) : base(peer)
		{
			Peer = peer;
		}

		public static Client Create()
		{
			NetPeer peer = new NetPeer(new NetConfiguration("Plain Sight Game"));
			// Pump hands on only unconnected data, so that message type has to be enabled on the
			// peer.
			peer.SetMessageTypeEnabled(NetMessageType.UnconnectedData, true);
			peer.Start(IPAddress.Loopback);
			return new Client(peer);
		}

		public override PSNetGameInfo GetHostingInfo() { return GameInfo; }
		public override void Output(string str) { }

		public void Pump()
		{
			// One buffer is reused for every read, and messages of any other type are read and
			// dropped.
			NetBuffer buffer = Peer.CreateBuffer();
			NetMessageType type;
			NetConnection conn;
			IPEndPoint ep;
			while (Peer.ReadMessage(buffer, out type, out conn, out ep))
				if (type == NetMessageType.UnconnectedData)
					HandleMessage(buffer, ep);
			Heartbeat();
		}

		public void Dispose()
		{
			Disconnect();
			Peer.Shutdown("done");
		}
	}

	static readonly List<IPEndPoint> s_masters = new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse("127.0.0.23"), 14343) };

	static bool Until(Func<bool> done, params Client[] clients)
	{
		// Every given client is pumped before each check, about 5 ms apart; after 5000 ms it
		// returns false, which fails the caller's Assert.True.
		for (Stopwatch watch = Stopwatch.StartNew(); watch.ElapsedMilliseconds < 5000; Thread.Sleep(5))
		{
			foreach (Client c in clients)
				c.Pump();
			if (done())
				return true;
		}
		return false;
	}

	[Fact]
	public void HostedGameIsListedAndPinged()
	{
		using (Client host = Client.Create())
		using (Client browser = Client.Create())
		{
			host.GameInfo = new PSNetGameInfo { ServerName = "Dave's Game", CurrentMapName = "Cube Root", MaxPlayers = 8, RuleSetType = 2, IsDedicated = true };
			host.Connect(s_masters, "dave", "pw4", "1.2.0.0");
			Assert.True(Until(() => host.IsConnected, host));
			host.SendHostingUpdate();
			browser.Connect(s_masters, "erin", "pw5", "1.2.0.0");
			Assert.True(Until(() => browser.IsConnected, host, browser));
			browser.FetchMasterList();
			// The host is pumped alongside the browser, so its peer keeps handling traffic while
			// the listed game's ping status is awaited.
			Assert.True(Until(() => browser.Games.Count > 0 && browser.Games[0].PingStatus == NetGamePingStatus.Improving, host, browser));
			PSNetGameInfo game = browser.Games[0];
			Assert.Equal("Dave's Game", game.ServerName);
			Assert.Equal("Cube Root", game.CurrentMapName);
			Assert.Equal(new IPEndPoint(IPAddress.Loopback, host.Peer.Configuration.Port), game.RemoteEndpoint);
			// The token carried in the listing must verify against the host's JoinTokenSecret for
			// the loopback address.
			Assert.True(JoinToken.VerifyJoinToken(game.ReceivedJoinToken, host.GameInfo.JoinTokenSecret, IPAddress.Loopback));
		}
	}

	[Fact]
	public void ReconnectAfterARefusedSignInSignsIn()
	{
		using (Client first = Client.Create())
		using (Client second = Client.Create())
		{
			first.Connect(s_masters, "dave", "pw4", "1.2.0.0");
			Assert.True(Until(() => first.IsConnected, first));
			second.Connect(s_masters, "dave", "pw4", "1.2.0.0");
			// A second sign-in to an account the first client holds ends NotConnected; first is
			// pumped too, so it stays signed in meanwhile.
			Assert.True(Until(() => second.Status == NetMasterClientStatus.NotConnected, first, second));
			first.Disconnect();
			// as the dedicated server does whenever its client falls back to NotConnected
			second.Reconnect();
			Assert.True(Until(() => second.IsConnected, second));
		}
	}
}
