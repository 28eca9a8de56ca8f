/*
 * Runs a built purchase server process as one shared xUnit class fixture and checks its user,
 * currency and purchase replies over Lidgren unconnected messages. The fixture takes a free
 * loopback UDP port, writes the server's config with it, starts the server under mono-service and
 * waits until that port is taken. Each test then talks to it only through Ask, which sends one
 * request and returns the next unconnected reply. Every test makes its own random user through
 * NewUser, so balances and inventories are not shared even though the server is.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Lidgren.Network;
using Xunit;

namespace PurchaseServer.Tests
{
	// Runs the built purchase server under mono-service against the MariaDB database "pstest"
	// (user pstest, password pstest, made by .ci/run: see README.md, "Build and test") on a loopback port.
	public sealed class ServerFixture : IDisposable
	{
		readonly Process m_server;
		readonly StringBuilder m_output = new StringBuilder();
		readonly NetPeer m_client = new NetPeer(new NetConfiguration("Plain Sight Game"));
		readonly IPEndPoint m_endPoint;

		public ServerFixture()
		{
			string dir = Path.Combine(AppContext.BaseDirectory, "PurchaseServer");
			// Binding a UDP socket to port 0 lets the OS pick a free port; the socket is closed at
			// once so the server can bind it.
			using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
				m_endPoint = (IPEndPoint)probe.Client.LocalEndPoint;
			// maxcurrencychange 100 is the limit the currency test relies on.
			File.WriteAllText(Path.Combine(dir, "psconfig.txt"), "port " + m_endPoint.Port +
				"\ndbhost 127.0.0.1\ndbname pstest\ndbuser pstest\ndbpasswd pstest\nmaxcurrencychange 100\n");
			// A leftover lock file would make mono-service refuse to start the service.
			File.Delete(Path.Combine(dir, "ps.lock"));
			ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -l:ps.lock PurchaseServer.exe");
			psi.WorkingDirectory = dir;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.Environment["MONO_IOMAP"] = "all";
			m_server = Process.Start(psi);
			m_server.OutputDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
			m_server.ErrorDataReceived += (s, e) => { lock (m_output) m_output.AppendLine(e.Data); };
			m_server.BeginOutputReadLine();
			m_server.BeginErrorReadLine();
			// Waits up to 300 × 100 ms, 30 seconds, for the port to be bound, leaving early if the
			// server logs the database failure or exits.
			for (int i = 0; i < 300 && !Bound(); i++)
			{
				if (Output.Contains("Failed sql Service") || m_server.HasExited)
					break;
				Thread.Sleep(100);
			}
			if (!Bound() || Output.Contains("Failed sql Service"))
				throw new Exception("purchase server did not start (is MariaDB up with database pstest?):\n" + Output);
			m_client.SetMessageTypeEnabled(NetMessageType.UnconnectedData, true);
			m_client.Start(IPAddress.Loopback);
		}

		/// <summary>
		/// Binding the same endpoint succeeds only while the port is free (the socket is closed and
		/// false returned); a SocketException means the server holds it.
		/// </summary>
		bool Bound()
		{
			try
			{
				new UdpClient(m_endPoint).Close();
				return false;
			}
			catch (SocketException)
			{
				return true;
			}
		}

		string Output { get { lock (m_output) return m_output.ToString(); } }

		/// <summary>
		/// Writes the type byte, then each field as a string or an Int32, then polls 500 × 10 ms, 5
		/// seconds, for the first unconnected reply; replies are not matched to requests, so calls
		/// go one at a time.
		/// </summary>
		public NetBuffer Ask(PSMessageType type, params object[] fields)
		{
			NetBuffer buffer = m_client.CreateBuffer();
			buffer.Write((byte)type);
			foreach (object field in fields)
			{
				if (field is string)
					buffer.Write((string)field);
				else
					buffer.Write((int)field);
			}
			m_client.SendOutOfBandMessage(buffer, m_endPoint);
			NetBuffer reply = new NetBuffer();
			NetMessageType msgType;
			NetConnection conn;
			IPEndPoint ep;
			for (int i = 0; i < 500; i++)
			{
				if (m_client.ReadMessage(reply, out msgType, out conn, out ep) && msgType == NetMessageType.UnconnectedData)
					return reply;
				Thread.Sleep(10);
			}
			throw new TimeoutException("no reply to " + type + "; server output:\n" + Output);
		}

		/// <summary>
		/// SIGTERM through kill lets mono-service stop the service; if it has not exited within 10
		/// seconds it is killed.
		/// </summary>
		public void Dispose()
		{
			m_client.Shutdown("done");
			Process.Start("kill", "-TERM " + m_server.Id).WaitForExit();
			if (!m_server.WaitForExit(10000))
				m_server.Kill(true);
		}
	}

	public class PurchaseServerTests : IClassFixture<ServerFixture>
	{
		readonly ServerFixture m_server;

		public PurchaseServerTests(ServerFixture server)
		{
			m_server = server;
		}

		/// <summary>
		/// Reads the type byte and then the flag, advancing the reply in that order.
		/// </summary>
		void Expect(NetBuffer reply, PSMessageType type, bool flag)
		{
			Assert.Equal(type, (PSMessageType)reply.ReadByte());
			Assert.Equal(flag, reply.ReadBoolean());
		}

		string NewUser()
		{
			// "u" plus 16 hex digits gives a new name each call; it must first be reported
			// missing, then created.
			string name = "u" + Guid.NewGuid().ToString("N").Substring(0, 16);
			Expect(m_server.Ask(PSMessageType.UserExistsRequest, name), PSMessageType.UserExistsAcknowledgement, false);
			Expect(m_server.Ask(PSMessageType.CreateUserRequest, name), PSMessageType.UserCreatedAcknowledgement, true);
			return name;
		}

		/// <summary>
		/// The reply echoes the request type, followed by the balance as an Int32.
		/// </summary>
		int Balance(string name)
		{
			NetBuffer reply = m_server.Ask(PSMessageType.CurrencyStatusRequest, name);
			Assert.Equal(PSMessageType.CurrencyStatusRequest, (PSMessageType)reply.ReadByte());
			return reply.ReadInt32();
		}

		[Fact]
		public void NewUserIsReportedMissingThenCreated()
		{
			string name = NewUser();
			Expect(m_server.Ask(PSMessageType.UserExistsRequest, name), PSMessageType.UserExistsAcknowledgement, true);
		}

		[Fact]
		public void CurrencyIsAddedButNotAboveTheLimit()
		{
			string name = NewUser();
			// 60 is accepted, 101 is refused as over the limit of 100, and the balance stays 60.
			Expect(m_server.Ask(PSMessageType.CurrencyUpdate, name, 60), PSMessageType.CurrencyAcknowledgement, true);
			Expect(m_server.Ask(PSMessageType.CurrencyUpdate, name, 101), PSMessageType.CurrencyAcknowledgement, false);
			Assert.Equal(60, Balance(name));
		}

		[Fact]
		public void PurchaseChecksItemCurrencyAndOwnership()
		{
			string name = NewUser();
			// An unknown item gives PurchaseUnknown; a new user with nothing yet gives
			// InsufficientCurrency.
			Assert.Equal(PSMessageType.PurchaseUnknown, (PSMessageType)m_server.Ask(PSMessageType.PurchaseRequest, name, "NoSuchPerk").ReadByte());
			Assert.Equal(PSMessageType.InsufficientCurrency, (PSMessageType)m_server.Ask(PSMessageType.PurchaseRequest, name, "FlameSword").ReadByte());
			Expect(m_server.Ask(PSMessageType.CurrencyUpdate, name, 100), PSMessageType.CurrencyAcknowledgement, true);
			Expect(m_server.Ask(PSMessageType.PurchaseRequest, name, "FlameSword"), PSMessageType.PurchaseAcknowledgement, true);
			// 100 added minus the purchase leaves 50, so FlameSword costs 50.
			Assert.Equal(50, Balance(name));
			// FlameSword is perk slot 1, which the game reads as bit 1+1
			NetBuffer inventory = m_server.Ask(PSMessageType.PurchaseStatusRequest, name);
			Assert.Equal(PSMessageType.PurchaseStatusRequest, (PSMessageType)inventory.ReadByte());
			// One item owned, and its bit 1 << 2, that is 4, set in the mask.
			Assert.Equal(1, inventory.ReadInt32());
			Assert.Equal(1UL << 2, inventory.ReadUInt64());
			// Buying an owned item again is still acknowledged, but the balance stays 50.
			Expect(m_server.Ask(PSMessageType.PurchaseRequest, name, "FlameSword"), PSMessageType.PurchaseAcknowledgement, true);
			Assert.Equal(50, Balance(name));
		}
	}
}
