/*
 * Implements the client side of a master-server protocol over Lidgren out-of-band messages: it
 * logs in through a salted challenge, keeps the session alive, fetches a list of hosted games and
 * measures each game's round trip. Connect or Reconnect sends a challenge request to every
 * configured master server; HandleMessage adopts the first configured server that answers and
 * replies with a hash of the salt and password. Heartbeat must be called regularly: it resends
 * lost login steps, sends keep-alives, and moves each game through its ping and hole-punch states.
 * The account methods send one-off queries to a separate endpoint and report replies through
 * events.
 */
using System;
using System.Collections.Generic;
using Lidgren.Network;
using System.Net;
using MasterServerCommon;

namespace MasterServerClient
{
	public enum NetMasterClientStatus
	{
		NotConnected,
		AwaitingChallenge,
		AwaitingAuthentication,
		Authenticated,
		AuthenticationFailed,
		RoleCheckFailed,
		VersionCheckFailed,
		AlreadyConnected,
		Disconnected,
	}

    /// <summary>
    /// Carries one account-server reply: two bytes read in order from the message, a result code
    /// and a response code cast to NMSResponseMessage.
    /// </summary>
    public class AccountEventArgs : EventArgs
    {
        private byte m_result;
        private NMSResponseMessage m_response;

        public byte Result { get { return m_result; } set { m_result = value; } }

        public NMSResponseMessage Response { get { return m_response; } set { m_response = value; } }

        public AccountEventArgs(byte result, byte response)
        {
            m_result = result;
            m_response = (NMSResponseMessage)response;
        }
    }

	/// <summary>
	/// T is created with new() for each listing received, so game types need a parameterless
	/// constructor. All state is plain fields with no locking, so every method is expected to be
	/// called from the same thread that pumps the network.
	/// </summary>
	public abstract class NetMasterClient<T> : INetMasterClient<T> where T : NetGameInfo, new()
	{
		// constant
		private const double c_delayBeforePunchPing = 6.0;
		private const double c_delayBeforePunchFailure = 10.0; // after 10 seconds we consider it a failure
		/// <summary>
		/// Seconds between repeated pings while a punch-through is in progress.
		/// </summary>
		private const double c_delayBetweenPunchPings = 1.25;

		private List<IPEndPoint> m_masterServerRemoteEndpoints;
		/// <summary>
		/// The master server that answered the challenge first; null until then and after any
		/// disconnect. Most sends are skipped while it is null.
		/// </summary>
		private IPEndPoint m_currentMasterServerEndpoint;

		private NetBase m_network;

		private NetMasterClientStatus m_status;

		private List<T> m_games;

		private string m_userName;
		private string m_password;
        private string m_version;
        private string m_vBullSalt;

        /// <summary>
        /// Filled with the string that follows a VersionCheckFailed result; unchanged by other
        /// results.
        /// </summary>
        public String m_versionResponse;

		/// <summary>
		/// Kept so that SendChallengeResponse can rebuild the same hash on retries without another
		/// challenge.
		/// </summary>
		private byte[] m_challengeSalt; // received from master server

		/// <summary>
		/// NetTime of the last login request or keep-alive; Heartbeat compares it with now to
		/// decide on resends and keep-alives.
		/// </summary>
		private double m_requestInitiated;
		/// <summary>
		/// Starts at 1 for the first send and counts resends; once it exceeds 10 the login is
		/// abandoned.
		/// </summary>
		private int m_requestCount;
		private ushort m_refreshInitiated;

		public List<T> Games { get { return m_games; } }

		public bool IsConnected { get { return m_status == NetMasterClientStatus.Authenticated; } }
		public NetMasterClientStatus Status { get { return m_status; } }

		public List<IPEndPoint> MasterServerEndPoints { get { return m_masterServerRemoteEndpoints; } }
		public IPEndPoint CurrentMasterServerEndPoint { get { return m_currentMasterServerEndpoint; } }

		public event EventHandler<EventArgs> StatusChanged;

		public event EventHandler<AccountEventArgs> AccountCreationResult;
        public event EventHandler<AccountEventArgs> UsernameResult;
        public event EventHandler<AccountEventArgs> SerialResult;

		public NetMasterClient(NetBase network)
		{
			m_network = network;
			m_games = new List<T>();
		}

		/// <summary>
		/// Raises StatusChanged only on a real change, so setting the same status twice fires no
		/// event.
		/// </summary>
		private void SetStatus(NetMasterClientStatus newStatus)
		{
			if (m_status == newStatus)
				return;

			m_status = newStatus;
			var handler = StatusChanged;
			if (handler != null)
				handler(this, EventArgs.Empty);
		}

		/// <summary>
		/// Accepts only endpoints listed in the last Connect call; false when no list has been
		/// given yet.
		/// </summary>
		private bool IsConfiguredMasterServer(IPEndPoint sender)
		{
			return sender != null && m_masterServerRemoteEndpoints != null && m_masterServerRemoteEndpoints.Contains(sender);
		}

		private bool IsCurrentMasterServer(IPEndPoint sender)
		{
			return m_currentMasterServerEndpoint != null && m_currentMasterServerEndpoint.Equals(sender);
		}

		/// <summary>
		/// Returns this client's hosted game, or null when nothing is hosted; null makes
		/// SendHostingUpdate report HostingInfoUnused and makes incoming pings go unanswered.
		/// </summary>
		public abstract T GetHostingInfo();

		/// <summary>
		/// Sink for every diagnostic line this class produces, including exceptions caught in
		/// HandleMessage.
		/// </summary>
		public abstract void Output(string str);

		/// <summary>
		/// Drives all timeouts, so it must be called often. Login steps resend after 5 seconds:
		/// Connect sends with count 1, each timeout resends and increments, and the timeout after
		/// count reaches 11 gives up, about 55 seconds and 11 sends in total.
		/// </summary>
		public virtual void Heartbeat()
		{
			var now = NetTime.Now;

			switch (m_status)
			{
				case NetMasterClientStatus.AwaitingChallenge:
					if (now - m_requestInitiated > 5.0)
					{
						if (m_requestCount > 10)
						{
							SetStatus(NetMasterClientStatus.NotConnected);
						}
						else
						{

							// m_userName and the endpoint list come from Connect and are read
							// again here for the resend.
							SendChallengeRequest();

							m_requestInitiated = now;
							m_requestCount++;
						}
					}
					break;
				case NetMasterClientStatus.AwaitingAuthentication:
					if (now - m_requestInitiated > 5.0)
					{
						if (m_requestCount > 10)
						{
							SetStatus(NetMasterClientStatus.NotConnected);
						}
						else
						{

							// Repeats the answer to the stored salt to the adopted master server.
							SendChallengeResponse();

							m_requestInitiated = now;
							m_requestCount++;
						}
					}
					break;
				case NetMasterClientStatus.Authenticated:
					// do occasional keep alive
					if (now - m_requestInitiated >= 20.0)
					{
						SendKeepAlive();
						m_requestInitiated = now;
					}

					// check games
					foreach (var game in m_games)
					{
						switch (game.PingStatus)
						{
                            // No pong within 6 seconds of the direct ping: ask the master server
                            // to introduce both sides so hole punching can start.
                            case NetGamePingStatus.RemotePingRequestSent:
								if (now - game.LastPingStatusChange > c_delayBeforePunchPing)
								{
									// hole punch
									game.PingStatus = NetGamePingStatus.PunchThroughPingRequestSent;
									SendRequestIntroduction(game.RemoteEndpoint);
								}
								break;
                            // Punch-through gets 10 seconds from LastPingStatusChange before the
                            // game is marked Failed; meanwhile a ping goes out every 1.25 seconds
                            // in case the path has opened.
                            case NetGamePingStatus.PunchThroughPingRequestSent:
								if (now - game.LastPingStatusChange > c_delayBeforePunchFailure)
								{
									// punch failed
									game.PingStatus = NetGamePingStatus.Failed;
									m_network.CeaseHolePunching(game.RemoteEndpoint);
								}
								if (now - game.LastPingSent > c_delayBetweenPunchPings)
									SendPing(game, now);
								break;
						}
					}
					break;
			}
		}

		/// <summary>
		/// The first byte selects the message type and the rest is read according to it. Any
		/// exception from reading a short or malformed buffer is caught and passed to Output, so a
		/// bad packet never escapes to the caller.
		/// </summary>
		public void HandleMessage(NetBuffer buffer, IPEndPoint sender)
		{
			if (buffer.LengthBytes < 1)
				return; // no byte?

			try
			{
				var msgType = (NMSMessageType)buffer.ReadByte();
				switch (msgType)
				{
					case NMSMessageType.ChallengeResponse:

                        // Once a server is adopted, answers from other servers to the same
                        // broadcast are dropped, so the first valid responder wins.
                        if (m_currentMasterServerEndpoint != null)
                        {
                            Output("Ignoring challenge from " + sender + " - already connected to " + m_currentMasterServerEndpoint);
                            break;
                        }

						if (!IsConfiguredMasterServer(sender))
						{
							Output("Ignoring challenge from " + sender + " - not a master server endpoint");
							break;
						}

						// compute response
						m_challengeSalt = buffer.ReadBytes(16);

						var hashedPassword = MasterServerUtility.GenerateHash(m_challengeSalt, m_password);
						// Only logs a warning; the hash is still sent as is.
						if (hashedPassword == null || hashedPassword.Length != 16)
							Output("Warning; Combined hash is null or not 16 bytes!");

						m_currentMasterServerEndpoint = sender;

						Output("Sending challenge response to " + m_currentMasterServerEndpoint);
						var outmsg = m_network.CreateBuffer();
						outmsg.Write((byte)NMSMessageType.ChallengeAnswer);
						outmsg.Write(hashedPassword);

						m_network.SendOutOfBandMessage(outmsg, m_currentMasterServerEndpoint);
						m_requestInitiated = NetTime.Now;
						// Resets the retry counter so the answer gets its own 10 resends in
						// Heartbeat.
						m_requestCount = 1;
						SetStatus(NetMasterClientStatus.AwaitingAuthentication);
						break;

                    case NMSMessageType.AuthenticationResult:
						if (!IsCurrentMasterServer(sender))
						{
							Output("Ignoring authentication result from " + sender);
							break;
						}
						// Each result maps to a specific status that is set first and, for every
						// result except Success, followed by NotConnected, so StatusChanged fires
						// twice and listeners can read the specific reason before the reset.
						var status = (NMSAuthStatus)buffer.ReadByte();
						if (status == NMSAuthStatus.Success)
						{
							Output("Authentication succeeded!");
							SetStatus(NetMasterClientStatus.Authenticated);
						}
						if (status == NMSAuthStatus.Failure)
						{
							Output("Authentication failed!");
							SetStatus(NetMasterClientStatus.AuthenticationFailed);
							SetStatus(NetMasterClientStatus.NotConnected);
							// Only a plain failure forgets the adopted server here.
							m_currentMasterServerEndpoint = null;
						}
						if (status == NMSAuthStatus.RoleCheckFailed)
						{
							Output("User's role is not valid");
							SetStatus(NetMasterClientStatus.RoleCheckFailed);
							SetStatus(NetMasterClientStatus.NotConnected);
						}
                        if (status == NMSAuthStatus.VersionCheckFailed)
                        {
                            Output("User's application version is not valid");
                            SetStatus(NetMasterClientStatus.VersionCheckFailed);
                            SetStatus(NetMasterClientStatus.NotConnected);
                            // This string is read only for VersionCheckFailed, after the status
                            // byte.
                            m_versionResponse = buffer.ReadString();
                        }
                        if (status == NMSAuthStatus.AlreadyConnected)
                        {
                            Output("User's account is already logged in");
                            SetStatus(NetMasterClientStatus.AlreadyConnected);
                            SetStatus(NetMasterClientStatus.NotConnected);
                        }
						break;

					// Each game arrives as its own message: an endpoint, then the game data. It is
					// added to Games and pinged at once, so FetchMasterList itself only clears and
					// requests.
					case NMSMessageType.MasterServerResponseListing:
						if (!IsCurrentMasterServer(sender))
						{
							Output("Ignoring listing from " + sender);
							break;
						}
						var remoteEndpoint = buffer.ReadIPEndPoint();
						var gameInfo = new T();
						gameInfo.RemoteEndpoint = remoteEndpoint;
						gameInfo.Decode(buffer, true, false);

						m_games.Add(gameInfo);

						Output("Received game info for " + gameInfo);
						RefreshGame(gameInfo, NetTime.Now);
						break;

					// Any sender may ping; SendPingResponse answers only while something is
					// hosted.
					case NMSMessageType.Ping:

						// respond to ping
						SendPingResponse(sender);
						break;

					case NMSMessageType.Pong:

						// find game this endpoint belongs to
						foreach (var game in m_games)
						{
							if (game.RemoteEndpoint.Equals(sender))
							{
								// The send time in seconds is turned into a 16-bit millisecond
								// stamp so it can be compared with NetTime.NowEncoded; for example
								// a ping sent at 70.0 seconds gives 70000 % 65535 = 4465.
								var rt = NetTime.GetElapsedMillis(
									(int)((ushort)(game.LastPingSent * 1000.0 % (double)ushort.MaxValue)),
									(int)NetTime.NowEncoded // now!
								);

                                // After the first answer, later pongs only lower RoundtripTime,
                                // and the game data is not decoded again.
                                if (game.PingStatus == NetGamePingStatus.Improving || game.PingStatus == NetGamePingStatus.PingResolved)
								{
									if (rt < game.RoundtripTime)
									{
										Output("Improved PING info for " + game);
										game.RoundtripTime = rt;
									}
									break;
								}
                                // A pong that arrived through the punched hole proves the path
                                // works, so a fresh ping is sent to measure a clean round trip.
                                if (game.PingStatus == NetGamePingStatus.PunchThroughPingRequestSent)
								{
									Output("Received PING via punch thru for " + game + " - sending proper ping request...");
									SendPing(game, NetTime.Now);
								}
								else
									Output("Received direct PING info for " + game);

                                // An answer to the first direct ping moves to Improving, leaving
                                // room for better times; an answer during punch-through moves to
                                // PingResolved.
                                var newRemotePingStatus = (game.PingStatus == NetGamePingStatus.RemotePingRequestSent ? NetGamePingStatus.Improving : NetGamePingStatus.PingResolved);
								game.PingStatus = newRemotePingStatus;
								game.RoundtripTime = rt;
								// The pong body holds the host's dynamic data written by
								// EncodeSpecifics in SendPingResponse.
								game.DecodeSpecifics(buffer);
								game.TriggerGameChanged();

								m_network.CeaseHolePunching(game.RemoteEndpoint);

								break;
							}
						}

						break;

					case NMSMessageType.Disconnected:
						// Accepted from the adopted server, or from any configured server while
						// none is adopted yet, such as during the challenge stage.
						if (!IsCurrentMasterServer(sender) && !(m_currentMasterServerEndpoint == null && IsConfiguredMasterServer(sender)))
						{
							Output("Ignoring disconnect from " + sender);
							break;
						}
						Output("Disconnected");
						m_currentMasterServerEndpoint = null;
						if (m_status != NetMasterClientStatus.NotConnected)
							SetStatus(NetMasterClientStatus.NotConnected);
						break;

                    // These replies come from the account server and are only read if someone
                    // listens; each holds two bytes, result then response.
                    case NMSMessageType.CreateCharResult:
                        if (AccountCreationResult == null)
                            break;
                        AccountCreationResult(this, new AccountEventArgs(buffer.ReadByte(), buffer.ReadByte()));
                        break;

                    case NMSMessageType.UsernameResult:
                        if (UsernameResult == null)
                            break;
                        UsernameResult(this, new AccountEventArgs(buffer.ReadByte(), buffer.ReadByte()));
                        break;

                    case NMSMessageType.SerialResult:
                        if (SerialResult == null)
                            break;
                        SerialResult(this, new AccountEventArgs(buffer.ReadByte(), buffer.ReadByte()));
                        break;

					default:
						Output("Undefined behaviour for MasterClient and " + msgType);
						break;
				}
			}
			catch (Exception ex)
			{
				Output("HandleMessage threw " + ex.ToString());
			}
		}

        /// <summary>
        /// Returns false without sending when validation fails, with the reason in failMessage;
        /// true means only that the request was sent, and the answer arrives later through
        /// AccountCreationResult. Throws if no network was given.
        /// </summary>
        public bool CreateAccount(
            String username,
            String password,
            String email,
            String serial,
            bool isDemoAccount,
            bool checkEmail,
            IPEndPoint accountServerEndPoint,
            out String failMessage)
        {
            // make sure network is valid
            failMessage = null;
            if (m_network == null)
                throw new Exception("No network in CreateAccount");

            // check if all is in order
            AccountCreationMessage message = new AccountCreationMessage(username, password, email, serial, MasterServerUtility.GetMacAddress().GetAddressBytes());
            
            if (!message.ValidateMessage(isDemoAccount, checkEmail, out failMessage))
                return false;

            // send it
            NetBuffer outbuffer = m_network.CreateBuffer();
            // Demo accounts use a separate message type, and validation also depends on
            // isDemoAccount and checkEmail.
            if (isDemoAccount)
                outbuffer.Write((byte)NMSMessageType.CreateDemoChar);
            else
                outbuffer.Write((byte)NMSMessageType.CreateChar);

            message.Encode(outbuffer);
            m_network.SendOutOfBandMessage(outbuffer, accountServerEndPoint);

            return true;
        }

        /// <summary>
        /// Returns true once the query is sent; the answer comes through UsernameResult.
        /// </summary>
        public bool QueryUsername(
            String username,
            IPEndPoint accountServerEndPoint,
            out String failMessage)
        {
            // make sure network is valid
            failMessage = null;
            if (m_network == null)
                throw new Exception("No network in CreateAccount");

            // A name that MasterServerUtility.Clean would change is rejected locally without
            // sending.
            if (!username.Equals(MasterServerUtility.Clean(username)))
            {
                failMessage = "Username contains illegal characters";
                return false;
            }

            // Reuses the account message with empty strings for every field except the name.
            AccountCreationMessage message = new AccountCreationMessage(username, "", "", "", MasterServerUtility.GetMacAddress().GetAddressBytes());

            NetBuffer outbuffer = m_network.CreateBuffer();
            outbuffer.Write((byte)NMSMessageType.QueryUsername);
            message.Encode(outbuffer);
            m_network.SendOutOfBandMessage(outbuffer, accountServerEndPoint);

            return true;
        }

        /// <summary>
        /// Same flow as QueryUsername, but for the serial; the answer comes through SerialResult.
        /// </summary>
        public bool QuerySerial(
            String serial,
            IPEndPoint accountServerEndPoint,
            out String failMessage)
        {
            // make sure network is valid
            failMessage = null;
            if (m_network == null)
                throw new Exception("No network in CreateAccount");

            if (!serial.Equals(MasterServerUtility.Clean(serial)))
            {
                failMessage = "Serial contains illegal characters";
                return false;
            }

            AccountCreationMessage message = new AccountCreationMessage("", "", "", serial, MasterServerUtility.GetMacAddress().GetAddressBytes());

            NetBuffer outbuffer = m_network.CreateBuffer();
            outbuffer.Write((byte)NMSMessageType.QuerySerial);
            message.Encode(outbuffer);
            m_network.SendOutOfBandMessage(outbuffer, accountServerEndPoint);

            return true;
        }

		/// <summary>
		/// Disconnect runs first so an existing session gets a Disconnected message before the
		/// endpoint list and credentials are replaced. The request is broadcast to every endpoint;
		/// Heartbeat handles resends.
		/// </summary>
		public void Connect(List<IPEndPoint> endpoints, string user, string passwd)
		{
			Disconnect();

			m_masterServerRemoteEndpoints = endpoints;
			m_currentMasterServerEndpoint = null;
			m_userName = user;
			m_password = passwd;
			m_requestInitiated = NetTime.Now;
			m_requestCount = 1;
			SetStatus(NetMasterClientStatus.AwaitingChallenge);
			
			SendChallengeRequest();
		}

        /// <summary>
        /// Same as the other overload, but also stores a version string that is sent with each
        /// challenge request.
        /// </summary>
        public void Connect(List<IPEndPoint> endpoints, string user, string passwd, string version)
        {
            Disconnect();

            m_masterServerRemoteEndpoints = endpoints;
            m_currentMasterServerEndpoint = null;
            m_userName = user;
            m_password = passwd;
            m_version = version;
            m_requestInitiated = NetTime.Now;
            m_requestCount = 1;
            SetStatus(NetMasterClientStatus.AwaitingChallenge);

            SendChallengeRequest();
        }

        /// <summary>
        /// Starts a new login with the stored endpoints and credentials. Unlike Connect, it does
        /// not send Disconnected to the previously adopted server.
        /// </summary>
        public void Reconnect()
        {
            m_currentMasterServerEndpoint = null;
            m_requestInitiated = NetTime.Now;
            m_requestCount = 1;
            SetStatus(NetMasterClientStatus.AwaitingChallenge);

            SendChallengeRequest();
        }

		/// <summary>
		/// When already NotConnected only the endpoint is cleared. Otherwise the adopted server, if
		/// any, is told and then forgotten.
		/// </summary>
		public void Disconnect()
		{
			if (m_status == NetMasterClientStatus.NotConnected)
			{
				if (m_currentMasterServerEndpoint != null)
					m_currentMasterServerEndpoint = null;
				return; // already disconnected
			}

			if (m_currentMasterServerEndpoint != null)
			{
				// send a disconect message
				var disconnectMessage = m_network.CreateBuffer();
				disconnectMessage.Write((byte)NMSMessageType.Disconnected);
				m_network.SendOutOfBandMessage(disconnectMessage, m_currentMasterServerEndpoint);
				m_currentMasterServerEndpoint = null;
			}
			SetStatus(NetMasterClientStatus.NotConnected);
		}

		/// <summary>
		/// The same buffer is sent to every configured endpoint. The version string is written only
		/// when one was given, so servers must handle both layouts.
		/// </summary>
		private void SendChallengeRequest()
		{
			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.ChallengeRequest);
			msg.Write(m_userName);
            if (m_version != null)
                msg.Write(m_version);

			foreach (var endpoint in m_masterServerRemoteEndpoints)
			{
				Output("Sending challenge request to " + endpoint);
				m_network.SendOutOfBandMessage(msg, endpoint);
			}
		}

		/// <summary>
		/// Used for retries from Heartbeat; rebuilds the hash from the salt saved when the
		/// challenge arrived.
		/// </summary>
		private void SendChallengeResponse()
		{
			if (m_currentMasterServerEndpoint == null)
			{
				Output("SendChallengeResponse; but no current master server endpoint!");
				return;
			}

			var hashedPassword = MasterServerUtility.GenerateHash(m_challengeSalt, m_password);

			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.ChallengeAnswer);
			msg.Write(hashedPassword);
			
			m_network.SendOutOfBandMessage(msg, m_currentMasterServerEndpoint);

			SetStatus(NetMasterClientStatus.AwaitingAuthentication);
		}

		/// <summary>
		/// Asks the adopted master server to introduce this client to remoteHost for hole punching;
		/// does nothing without an adopted server.
		/// </summary>
		public void SendRequestIntroduction(IPEndPoint remoteHost)
		{
			if (m_currentMasterServerEndpoint == null)
				return;

			Output("Sending request for introduction to master server");

			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.RequestIntroduction);
			msg.Write(remoteHost);

			m_network.SendOutOfBandMessage(msg, m_currentMasterServerEndpoint);
		}

		/// <summary>
		/// Sends a keep-alive at once without resetting the 20-second timer in Heartbeat.
		/// </summary>
		public void ForceKeepAlive()
		{
			SendKeepAlive();
		}

		private void SendKeepAlive()
		{
			if (m_currentMasterServerEndpoint == null)
				return;

			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.Heartbeat);

			m_network.SendOutOfBandMessage(msg, m_currentMasterServerEndpoint);
		}

		/// <summary>
		/// Sends HostingInfoUnused when nothing is hosted, so the server is told about the change
		/// as well. Hosted data is encoded with EncodeWithSecret for the server.
		/// </summary>
		public void SendHostingUpdate()
		{
			if (m_currentMasterServerEndpoint == null)
				return;

			var constructedInfo = GetHostingInfo();
			var msg = m_network.CreateBuffer();
			if (constructedInfo == null)
			{
				msg.Write((byte)NMSMessageType.HostingInfoUnused);
			}
			else
			{
				msg.Write((byte)NMSMessageType.HostingInfo);
				constructedInfo.EncodeWithSecret(msg);
			}
			m_network.SendOutOfBandMessage(msg, m_currentMasterServerEndpoint);
		}

		/// <summary>
		/// Clears Games before replies arrive; the listings then come back one by one through
		/// HandleMessage.
		/// </summary>
		public void FetchMasterList()
		{
			if (m_currentMasterServerEndpoint == null)
				return;

			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.RequestListing);
			m_network.SendOutOfBandMessage(msg, m_currentMasterServerEndpoint);

			// clear existing results
			m_games.Clear();

			m_refreshInitiated = NetTime.NowEncoded;
		}

		/// <summary>
		/// Restarts measurement for every known game, using one timestamp for all of them.
		/// </summary>
		public void RefreshGameList()
		{
            m_refreshInitiated = NetTime.NowEncoded;

			// new total time
			var now = NetTime.Now;

			foreach (T game in m_games)
				RefreshGame(game, now);
		}

		/// <summary>
		/// Any punch-through in progress is stopped, and the round trip is reset before the new
		/// direct ping.
		/// </summary>
		public void RefreshGame(T gameinfo, double now)
		{
			// cease hole punching
			m_network.CeaseHolePunching(gameinfo.RemoteEndpoint);
			
            gameinfo.PingStatus = NetGamePingStatus.RemotePingRequestSent;
			gameinfo.RoundtripTime = 0;

			// send pings
			SendPing(gameinfo, now);
		}

		/// <summary>
		/// LastPingSent drives both the punch resend interval in Heartbeat and the round-trip stamp
		/// in the Pong handler.
		/// </summary>
		private void SendPing(T gameinfo, double now)
		{
			Output("Sending ping to " + gameinfo.RemoteEndpoint);
			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.Ping);
			m_network.SendOutOfBandMessage(msg, gameinfo.RemoteEndpoint);
			gameinfo.LastPingSent = now;
		}

		/// <summary>
		/// Silent when not hosting, so only hosts answer pings. The reply carries the current
		/// dynamic host data.
		/// </summary>
		private void SendPingResponse(IPEndPoint sender)
		{
			var ourhostinfo = GetHostingInfo();
			if (ourhostinfo == null)
				return;

			Output("Sending ping response to " + sender);
			var msg = m_network.CreateBuffer();
			msg.Write((byte)NMSMessageType.Pong);
			// now we are equal to a client that has made a ping request...

			// ... so we write dynamic host info
			ourhostinfo.EncodeSpecifics(msg);

			m_network.SendOutOfBandMessage(msg, sender);
		}
	}
}
