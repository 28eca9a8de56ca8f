/*
 * Wraps one Lidgren peer that handles both sides of a match, hosting or joining, and also sends
 * out-of-band requests to the message-of-the-day, purchase and master servers. Heartbeat is the
 * per-frame pump. It advances any running kick vote, then drains incoming messages and routes
 * them: unconnected data by sender address, status changes to HandleStatusChanged, and game data
 * to HandleData, which branches on IsHosting. On clients, hit, block, repel and detonation notices
 * are first stored per player and are only played out by HandleDelayedState when that player's
 * next state update arrives. InitialiseClient allocates those per-player arrays, so the combat
 * cases do nothing until it has run. Chat commands that reach the host drive admin login, bot
 * count, next map, team change and a majority kick vote.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Lidgren.Network;
using Lidgren.Network.Xna;
using FenmeNia;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
using MessageBox = FenmeNia.ScreenSystem.MessageBox;
using PurchaseServer;



namespace PlainSight
{
    /// <summary>
    /// Most callers reach the shared object through the static Instance property, and
    /// SetupFixedNetManager can replace it. Role flags, endpoints and per-player arrays live here
    /// and are changed by the message handlers, so the order in which packets arrive matters.
    /// </summary>
    public sealed class NetManager
    {
        /// <summary>
        /// Deferred outcome for one player on a client. HandleData records it when the host reports
        /// a combat event, and HandleDelayedState plays it out and then resets it to None.
        /// </summary>
        enum DelayedStates : byte { None, Attacked, Killed, Blocked, Repelled, DetonationDeath }
        private static NetManager m_instance;
        /// <summary>
        /// The one peer used for hosting, joining and every out-of-band request. The constructor
        /// starts it, HardExit shuts it down, and Heartbeat and the host paths read it through a
        /// NetServer cast.
        /// </summary>
        NetPeer m_peer;

        /// <summary>
        /// Settings of the current match. InitialiseClient fills it from the host, its MaxPlayers
        /// sizes the per-player arrays, and QuitGameConnection replaces it with a fresh object.
        /// </summary>
        private MasterServerCommon.PSNetGameInfo m_gameInfo;
        /// <summary>
        /// LAN games found through discovery responses in Heartbeat. This class only ever appends
        /// to it.
        /// </summary>
        List<MasterServerCommon.PSNetGameInfo> m_localGames;
        /// <summary>
        /// Ballots of the running kick vote, where true means yes. TallyVotes counts them and then
        /// clears the list.
        /// </summary>
        List<bool> m_votes;
        /// <summary>
        /// Per-player flags that block a second ballot in the same vote. The array is allocated in
        /// InitialiseClient and again each time a /kick vote starts, and TallyVotes clears it.
        /// </summary>
        bool[] m_votesReceived;
        bool m_isLanGame;
        bool m_localIsHosting = false;
        bool m_isDemo;
        /// <summary>
        /// Target number of occupied slots that /maxbots fills with bots. It is clamped to
        /// GameInfo.MaxPlayers.
        /// </summary>
        int m_maxBots;

        /// <summary>
        /// Destination of every purchase request. Heartbeat also recognises purchase replies by
        /// comparing only the sender's address, not its port, with this endpoint.
        /// </summary>
        IPEndPoint m_purchaseEndPoint;
        /// <summary>
        /// Destination of the message-of-the-day request. Unconnected data from this address is
        /// read as the message text.
        /// </summary>
        IPEndPoint m_messageEndPoint;
        /// <summary>
        /// Host that the client connects to. HandleStatusChanged adopts a connection as the host
        /// link only if its remote endpoint equals this one, and it clears this endpoint on
        /// disconnect.
        /// </summary>
        IPEndPoint m_hostEndPoint;
        /// <summary>
        /// Non-null only on a client that is connected to its host. SendToHost needs it set, and
        /// SendToClient needs it to be null.
        /// </summary>
        NetConnection m_hostConnection;
        PlainSightNetMasterClient m_masterServerClient;

        /// <summary>
        /// One buffer is reused for every message read in a frame, so each handler must finish
        /// reading before Heartbeat's next ReadMessage call refills it.
        /// </summary>
        NetBuffer m_readBuffer;
        string m_messageOfTheDay;
        /// <summary>
        /// Time gathered since the current kick vote began. It is advanced in Heartbeat only while
        /// hosting, and once it passes 30 the vote is tallied.
        /// </summary>
        float m_voteTimer;

        /// <summary>
        /// Count of occupied character slots as seen by this peer. InitialiseClient sets it to the
        /// received player count plus one, AddPlayer and RemovePlayer step it, and /maxbots adds or
        /// removes bots until it reaches the target.
        /// </summary>
        public byte ActiveCharacters = 0;

        // For kicking voting system
        byte m_currentKickVote = 255; // ID Of player we are trying to kick
        /// <summary>
        /// For each player index, the index of the other player involved in its pending delayed
        /// state. A value of 255 means none.
        /// </summary>
        byte[] m_responsibleID;

        /// <summary>
        /// Every entry starts at 255 in InitialiseClient. HandleDelayedState reads it by the
        /// attacker index stored for a detonation victim.
        /// </summary>
        byte[] m_bankTargetID; // Maps attackerID to bank target ID, for detonation shenanigans

        /// <summary>
        /// For each attacker, the points absorbed by its last successful hit. HandleData computes
        /// the value and SendKillCode shows it in the local kill bling.
        /// </summary>
        byte[] m_absorbedPoints;

        // Added to allow Multiplayer Single-Player Games to function correctly when some of the human players are leaving prematurely
        DelayedStates[] m_delayedState;

        /// <summary>
        /// Last balance reported by the purchase server's currency reply.
        /// </summary>
        public int m_playerCurrency;
        /// <summary>
        /// Perk value written from the purchase server's status reply just before
        /// PSPersistentPerkSystem.SaveVariables runs.
        /// </summary>
        public ulong m_purchasedPerks;

        /// <summary>
        /// Builds the instance lazily on first access, with the fixed port range. Building it also
        /// starts the peer and resolves the server endpoints, so the first access does network
        /// setup.
        /// </summary>
        public static NetManager Instance {
            get {
                if (m_instance == null)
                {
                    m_instance = new NetManager(true);
                }
                return m_instance;
            }
        }
        public bool IsOnePlayerGame { get; set; }
        public int BotDifficulty { get; set; }
        public bool IsDemo
        {
            get { return m_isDemo; }
            set { m_isDemo = value; }
        }

        public bool IsLANGame { get { return m_isLanGame; } set { m_isLanGame = value; } }
        public bool IsHosting { get { return m_localIsHosting; } set { m_localIsHosting = value; } }
        public NetPeer Peer { get { return m_peer; } }
        public List<MasterServerCommon.PSNetGameInfo> LocalGames { get { return m_localGames; } }
        public PlainSightNetMasterClient MasterClient { get { return m_masterServerClient; } }

        public string LocalPlayerName { get; set; }
        public string AdminPassword { get; set; }
        public IPEndPoint HostEndPoint { get { return m_hostEndPoint; } set { m_hostEndPoint = value; } }

        public uint HostJoinToken { get; set; }

        public int StartingRoundTime { get; set; }
        /// <summary>
        /// Replaces the current instance with a new one on the fixed port range whether or not one
        /// exists. This method does not shut down the previous peer.
        /// </summary>
        public static void SetupFixedNetManager()
        {
            m_instance = new NetManager(true);
        }
        public MasterServerCommon.PSNetGameInfo GameInfo { get { return m_gameInfo; } set { m_gameInfo = value; } }
        public string MessageOfTheDay { get { return m_messageOfTheDay; } }
        public NetConnection HostConnection { get { return m_hostConnection; } }

        public int MaxBots { get { return m_maxBots; } set { m_maxBots = value; } }
        /// <summary>
        /// The steps run in a set order. The configuration comes first, then the peer is created,
        /// message types are enabled and the peer is started. Only after that do the master client
        /// and the out-of-band endpoints get set up. With useFixedPort the peer may bind any port
        /// from PSConstants.hostingPort up to 20 above it.
        /// </summary>
        public NetManager(bool useFixedPort)
        {
            AdminPassword = "";
            ActiveCharacters = 0;
            m_maxBots = 0;
            m_votes = new List<bool>();

            m_currentKickVote = 255;

            // Start up peer
            NetConfiguration netConf = new NetConfiguration("Plain Sight Game");
            // Discovery requests go unanswered until SetupHosting turns them on, so an idle or
            // joining peer does not show up as a LAN game.
            netConf.AnswerDiscoveryRequests = false;
            if (useFixedPort)
            {
                netConf.Port = PSConstants.hostingPort;
                netConf.MaxPort = PSConstants.hostingPort + 20;
            }
            m_peer = new NetPeer(netConf);

            m_localGames = new List<MasterServerCommon.PSNetGameInfo>();
            m_voteTimer = 0;

            m_messageOfTheDay = "";

            // Unconnected data carries the message-of-the-day, purchase and master-server replies
            // that Heartbeat routes by sender, and NAT introductions come from the master server.
            m_peer.SetMessageTypeEnabled(NetMessageType.UnconnectedData, true);
            m_peer.SetMessageTypeEnabled(NetMessageType.NatIntroduction, true);
            m_readBuffer = m_peer.CreateBuffer();

            IPAddress selfIp = null;
            // A failed resolve of the configured self address is swallowed. selfIp then stays null
            // and the peer starts on its default binding.
            try
            {
                selfIp = NetUtility.Resolve(PSConstants.selfIP);
            }
            catch
            {
            }

            // The peer binds to a specific local address only when the resolve above produced one.
            if (selfIp == null)
                m_peer.Start();
            else
                m_peer.Start(selfIp); // Forcing this since some people apparently have DHCP IP changes all the time

            LocalPlayerName = "Unknown";
            // Set up master server client
            m_masterServerClient = new PlainSightNetMasterClient(m_peer, null);
            m_masterServerClient.StatusChanged += MasterServerStatusChanged;

            m_gameInfo = new MasterServerCommon.PSNetGameInfo();
            // The master client gets the same game info object that this class exposes through
            // GameInfo.
            m_masterServerClient.GameInfo = GameInfo;

            m_messageEndPoint = new IPEndPoint(NetUtility.Resolve(PSConstants.motdIP), 24818);

            m_purchaseEndPoint = new IPEndPoint(NetUtility.Resolve(PSConstants.purchaseIP), 2000);
		}

        /// <summary>
        /// Subscribed in the constructor. It only logs the master client's new status.
        /// </summary>
        private void MasterServerStatusChanged(object sender, EventArgs e)
        {
            PSLog.Info("New master server connection status: " + m_masterServerClient.Status);
        }

        /// <summary>
        /// Fire-and-forget request built from the language setting. The answer arrives later
        /// through Heartbeat, so MessageOfTheDay stays empty until then.
        /// </summary>
        public void GetMessageOfTheDay()
        {
            NetBuffer buffer = m_peer.CreateBuffer(Global.devData.language);

            m_peer.SendOutOfBandMessage(buffer, m_messageEndPoint);
        }

        /// <summary>
        /// Each purchase request is a PSMessageType byte followed by the local player name, sent
        /// out of band. The replies come back asynchronously and are decoded by
        /// HandlePurchaseBuffer.
        /// </summary>
        public void GetPurchaseCurrency()
        {
            NetBuffer buffer = Instance.Peer.CreateBuffer();

            buffer.Write((byte)PSMessageType.CurrencyStatusRequest);
            buffer.Write(LocalPlayerName);

            m_peer.SendOutOfBandMessage(buffer, m_purchaseEndPoint);
        }

        /// <summary>
        /// Starts the account check. A negative answer makes HandlePurchaseBuffer call
        /// CreatePurchaceUser, so callers only need this one request to set up a missing account.
        /// </summary>
        public void UserExistsRequest()
        {
            NetBuffer buffer = Instance.Peer.CreateBuffer();

            buffer.Write((byte)PSMessageType.UserExistsRequest);
            buffer.Write(LocalPlayerName);

            m_peer.SendOutOfBandMessage(buffer, m_purchaseEndPoint);
        }

        /// <summary>
        /// Called only from the UserExistsAcknowledgement branch of HandlePurchaseBuffer.
        /// </summary>
        private void CreatePurchaceUser()
        {
            NetBuffer buffer = Instance.Peer.CreateBuffer();

            buffer.Write((byte)PSMessageType.CreateUserRequest);
            buffer.Write(LocalPlayerName);

            m_peer.SendOutOfBandMessage(buffer, m_purchaseEndPoint);
        }

        /// <summary>
        /// The reply carries the same message type and lists the owned perks as a 32-bit count
        /// followed by 64-bit values.
        /// </summary>
        public void GetPurchaseStatus()
        {
            NetBuffer buffer = Instance.Peer.CreateBuffer();

            buffer.Write((byte)PSMessageType.PurchaseStatusRequest);
            buffer.Write(LocalPlayerName);

            m_peer.SendOutOfBandMessage(buffer, m_purchaseEndPoint);
        }

        /// <summary>
        /// The new balance goes as a 32-bit integer after the name, and the reply is a
        /// CurrencyAcknowledgement.
        /// </summary>
        public void UpdatePurchaseCurrency(int newValue)
        {
            NetBuffer buffer = Instance.Peer.CreateBuffer();

            buffer.Write((byte)PSMessageType.CurrencyUpdate);
            buffer.Write(LocalPlayerName);
            buffer.Write(newValue);

            m_peer.SendOutOfBandMessage(buffer, m_purchaseEndPoint);
        }

        /// <summary>
        /// The perk name follows the player name. Completion is reported by a
        /// PurchaseAcknowledgement, which notifies the buy screen.
        /// </summary>
        public void PurchaseRequest(string perkName)
        {
            NetBuffer buffer = Instance.Peer.CreateBuffer();

            buffer.Write((byte)PSMessageType.PurchaseRequest);
            buffer.Write(LocalPlayerName);
            buffer.Write(perkName);

            m_peer.SendOutOfBandMessage(buffer, m_purchaseEndPoint);
        }

        /// <summary>
        /// Switches this peer into the host role. It answers discovery requests from now on, and
        /// the host endpoint and connection are cleared, so HandleStatusChanged sends every status
        /// change to the server screen and SendToHost throws.
        /// </summary>
        public void SetupHosting()
        {
            // Set this peer's state to host
            m_localIsHosting = true;
            m_peer.Configuration.AnswerDiscoveryRequests = true;
            m_hostEndPoint = null;
            m_hostConnection = null;
        }
        // Where possible nat punching has been attempted for convenience in hosting so
        // you can use this to just specify a hostname and join a game without needing the specific port - IP punching does not currently work properly :\
        // Used (at least!) in SinglePlayerGameSetupScreen and ConnectToHostScreen
        public void ConnectToHost(string hostname, int port, string playerName)
        {
            //  Create host endpoint
            m_hostEndPoint = new IPEndPoint(NetUtility.Resolve(hostname), port);

            // Connect to host
            ConnectToHost(playerName);
        }
        /// <summary>
        /// HostEndPoint must already be set, either by the hostname overload or by a caller. The
        /// connect payload is the name, weapon, hat and join token in that order, and the host must
        /// read them back the same way. The host connection is stored only later, when
        /// HandleStatusChanged sees Connected from this endpoint.
        /// </summary>
        public void ConnectToHost(string playerName)
        {
            m_localIsHosting = false;

            NetBuffer buffer = Peer.CreateBuffer();
            buffer.Write(playerName);
            buffer.Write(Global.devData.OwnerWeapon);
            buffer.Write(Global.devData.OwnerHat);
            buffer.Write(HostJoinToken);

            m_peer.Connect(m_hostEndPoint, buffer.ToArray());

            // A joining peer stops answering discovery requests, so it is not listed as a LAN
            // game.
            m_peer.Configuration.AnswerDiscoveryRequests = false;

            PSLog.Info("Connecting to host " + m_hostEndPoint + " using name " + playerName);
        }

        /// <summary>
        /// Throws whenever no host connection exists. That covers hosting, a client that is still
        /// connecting and a client whose host link has dropped.
        /// </summary>
        public void SendToHost(NetBuffer buffer, NetChannel channel)
        {
            if (m_hostConnection == null)
            {
                throw new Exception("SendToHost() called but we're hosting!");
            }

            m_hostConnection.SendMessage(buffer, channel);
        }

        /// <summary>
        /// playerId is used directly as a position in the server's connection list, so an index
        /// outside that list throws.
        /// </summary>
        public void SendToClient(NetBuffer buffer, NetChannel channel, int playerId)
        {
            if (m_hostConnection != null)
            {
                throw new Exception("SendToClient() called, but we're not hosting!");
            }

            ((NetServer)m_peer).Connections[playerId].SendMessage(buffer, channel);
        }

        /// <summary>
        /// Meant to be called once per frame. It lets the master client do its periodic work,
        /// advances any running kick vote, and then reads messages until the queue is empty, so one
        /// call can handle many packets.
        /// </summary>
        public void Heartbeat(double now)
        {
            if (m_masterServerClient != null)
            {
                m_masterServerClient.Heartbeat();
            }

            if (IsHosting && m_currentKickVote != 255)
            {
                // I'm lazy and just slapped in the elapsed time
                m_voteTimer += FenmeNia.ScreenSystem.ScreenManager.ElapsedTime;
                // When the timer passes 30 the vote is decided with whatever ballots exist, so it
                // does not wait for players who never answer.
                if (m_voteTimer > 30)
                {
                    TallyVotes();
                }
            }

            // Read all incoming packets for this frame
            NetMessageType type;
            NetConnection conn;
            IPEndPoint ep;
            // Each pass refills the shared read buffer, and ep is the sender's endpoint that the
            // unconnected-data branch compares.
            while (((NetServer)m_peer).ReadMessage(m_readBuffer, out type, out conn, out ep)) {
                switch (type) {
                    case NetMessageType.DebugMessage:
                        PSLog.Info(m_readBuffer.ReadString());
                        break;
                    case NetMessageType.UnconnectedData:
                        // The sender is matched by its address text alone, so any port on the
                        // message server's host counts. The purchase address is tried next, and
                        // everything else goes to the master client.
                        if (ep.Address.ToString() == m_messageEndPoint.Address.ToString())
                        {
                            // User is requesting message of the day
                            m_messageOfTheDay = m_readBuffer.ReadString();
                        }
                        else if (ep.Address.ToString() == m_purchaseEndPoint.Address.ToString())
                        {
                            HandlePurchaseBuffer(m_readBuffer);
                        }
                        else if (m_masterServerClient != null)
                        {
                            m_masterServerClient.HandleMessage(m_readBuffer, ep);
                        }
             
                        
                        break;
                    case NetMessageType.StatusChanged:
                        HandleStatusChanged(conn, m_readBuffer);
                        break;
                    case NetMessageType.Data:
                        HandleData(conn, m_readBuffer);
                        break;
                    // Every receipt is treated as a refusal from a full game. If a gameplay screen
                    // is current it quits and a notice is shown.
                    case NetMessageType.Receipt:
                        GameplayScreen gameplayScreen = CurrentGame.GameScreen as GameplayScreen;
                        if (gameplayScreen != null)
                        {
                            gameplayScreen.Quit(false);
                            gameplayScreen.ParentScreenManager.AddScreen(new MessageBox("This game is full, sorry!"));
                        }
                        break;
                    // The listing is built from the responding address only. The map name is left
                    // empty, the player cap is fixed at 12, and a host that answers twice is
                    // listed twice.
                    case NetMessageType.DiscoveryResponse:
                        // Direct connect local hosted game  
                        MasterServerCommon.PSNetGameInfo serverListing = new MasterServerCommon.PSNetGameInfo();
                        serverListing.RemoteEndpoint = ep;
                        serverListing.CurrentMapName = "";
                        serverListing.MaxPlayers = 12;
                        serverListing.ServerName = ep.Address.ToString();
                        m_localGames.Add(serverListing);
                        PSLog.Info("ServerDiscovered; handle this?");
                        break;
                    // Accepted only while authenticated and only from the current master server
                    // endpoint. The introduced endpoint is read from the body and logged.
                    case NetMessageType.NatIntroduction:
                        if ((m_masterServerClient.Status == MasterServerClient.NetMasterClientStatus.Authenticated) &&
                             (ep.Equals(m_masterServerClient.CurrentMasterServerEndPoint)))
                        {
                            IPEndPoint intro = m_readBuffer.ReadIPEndPoint();
                            PSLog.Info("Master server introduced " + intro + "; connecting...");
                        }
                        break;
                    case NetMessageType.VerboseDebugMessage:
                        break;
                    default:
                        PSLog.Info("Unhandled network type: " + type);
                        break;
                }
            }
        }

        /// <summary>
        /// Decodes one reply from the purchase server. The first byte reuses the request type
        /// values, and each case reads only the fields it expects. Unknown types are ignored and
        /// the rest of the buffer is left unread.
        /// </summary>
        private void HandlePurchaseBuffer(NetBuffer buffer)
        {
            PSMessageType type = (PSMessageType)buffer.ReadByte();

            switch (type)
            {
                // A missing account immediately triggers a creation request, which chains account
                // setup onto the existence check.
                case PSMessageType.UserExistsAcknowledgement:
                    bool exists = buffer.ReadBoolean();

                    if (!exists)
                        CreatePurchaceUser();
                    break;
                case PSMessageType.UserCreatedAcknowledgement:
                    bool updated = buffer.ReadBoolean();

                    if (!updated)
                        PSLog.Info("Failed PixelStar Balance Update.");
                    break;
                // Reads a 32-bit count and then that many 64-bit values. Each value in turn is
                // stored in m_purchasedPerks, saved, and reported to the buy screen. A count of
                // zero therefore saves nothing and notifies nobody.
                case PSMessageType.PurchaseStatusRequest:
                    int numOwnedPerks = buffer.ReadInt32();

                    ulong[] ownedPerks = new ulong[numOwnedPerks];

                    // Load players purchased perks.
                    for (int i = 0; i < numOwnedPerks; i++)
                    {
                        ownedPerks[i] = buffer.ReadUInt64();
                        m_purchasedPerks = ownedPerks[i];
                        PSPersistentPerkSystem.SaveVariables();
                        BuyPPerkScreen.ReceivedServerResponse();
                    }
                    break;
                // On success the buy screen is told, the local star count is reset, and the
                // balance is requested again, so m_playerCurrency is refreshed by a later
                // CurrencyStatusRequest reply.
                case PSMessageType.CurrencyAcknowledgement:
                    bool purchasing = buffer.ReadBoolean();

                    if (!purchasing)
                        PSLog.Info("Failed to start purchase process.");
                    else
                    {
                        BuyPPerkScreen.ReceivedServerResponse();
                        // Reset Star count
                        PSPersistentPerkSystem.ResetStarCount();
                        GetPurchaseCurrency();
                    }
                    break;
                case PSMessageType.PurchaseAcknowledgement:
                    bool completed = buffer.ReadBoolean();

                    if (!completed)
                        PSLog.Info("Failed to complete purchase.");
                    else
                    {
                        BuyPPerkScreen.ReceivedServerResponse();
                    }
                    break;
                // The balance reply reuses the request's type byte and carries a 32-bit balance.
                case PSMessageType.CurrencyStatusRequest:
                    m_playerCurrency = buffer.ReadInt32();

                    BuyPPerkScreen.ReceivedServerResponse();
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Plays out the outcome pending for playerIndex and then resets that player's entries to
        /// None and 255. HandleData calls it right after applying a state update for that player,
        /// so the result appears after the update it belongs to.
        /// </summary>
        private void HandleDelayedState(byte playerIndex)
        {
            switch (m_delayedState[playerIndex])
            {
                // Attacked and Killed both go through SendKillCode with the stored attacker, and
                // only Killed makes the victim die.
                case DelayedStates.Attacked:
                    SendKillCode(m_responsibleID[playerIndex], playerIndex, false);
                    break;

                case DelayedStates.Killed:
                    SendKillCode(m_responsibleID[playerIndex], playerIndex, true);
                    break;

                // The block message and the repulsion visual both need a current screen with a
                // chat, otherwise the state is simply cleared.
                case DelayedStates.Blocked:
                    if (CurrentGame.GameScreen != null)
                    {
                        if (CurrentGame.GameScreen.Chat != null)
                        {
                            CurrentGame.GameScreen.Chat.BlockSuccessMessage(m_responsibleID[playerIndex], playerIndex);
                            GameplayScreen gameScreen = CurrentGame.GameScreen as GameplayScreen;
                            // Prime the visual response to the repel for all other clients
                            if (gameScreen != null)
                            {
                                gameScreen.PlayerVisualRepulsion(playerIndex, m_responsibleID[playerIndex]);
                            }
                        }
                    }
                    break;
                // Repel entries come in pairs that point at each other. This case also clears the
                // partner's entries, so when the partner's update arrives it finds None and the
                // message is shown only once.
                case DelayedStates.Repelled:
                    if (CurrentGame.GameScreen != null)
                    {
                        if (CurrentGame.GameScreen.Chat != null)
                        {
                            CurrentGame.GameScreen.Chat.RepelMessage(m_responsibleID[playerIndex], playerIndex);
                        }
                    }
                    m_delayedState[m_responsibleID[playerIndex]] = DelayedStates.None;
                    m_responsibleID[m_responsibleID[playerIndex]] = 255;
                    break;
                // Kills the victim and names the attacker together with the bank target stored
                // under the attacker's index. If the local player caused the detonation it becomes
                // the local last attacker, and if the local player died its target lock is reset.
                case DelayedStates.DetonationDeath:
                    if (CurrentGame.GameScreen != null)
                    {
                        CurrentGame.GameScreen.Characters[playerIndex].Die();
                        if (CurrentGame.GameScreen.Chat != null)
                        {
                            CurrentGame.GameScreen.Chat.ExplosionKillMessage(m_responsibleID[playerIndex], m_bankTargetID[m_responsibleID[playerIndex]], playerIndex);
                        }
                        if (m_responsibleID[playerIndex] == CurrentGame.GameScreen.LocalPlayerIndex)
                        {
                            CurrentGame.GameScreen.Local.LastAttackerIndex = m_responsibleID[playerIndex];
                        }
                        else if (playerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                        {
                            CurrentGame.GameScreen.Local.PotentialTargetID = 255;
                            CurrentGame.GameScreen.Local.OldPotentialTargetID = 255;
                            CurrentGame.GameScreen.Local.CurrentFrameState.LockTarget = 255;
                        }
                    }
                    break;

            }
            m_delayedState[playerIndex] = DelayedStates.None;
            m_responsibleID[playerIndex] = 255;
        }

        /// <summary>
        /// Does nothing unless the screen and both characters exist. The attacker spawns kill stars
        /// and both players lose their lock target. When the attacker is local, the combo count
        /// goes up, the bling shows the attacker's absorbed points, the combo window ends 0.5 after
        /// ScreenManager.TotalTime, and the camera shakes.
        /// </summary>
        private void SendKillCode(byte attackerIndex, byte victimIndex, bool isVictimDead)
        {
            // Spawn kill stars
            if (CurrentGame.GameScreen != null)
            {
                if (CurrentGame.GameScreen.Characters != null)
                {
                    if (CurrentGame.GameScreen.Characters[attackerIndex] != null)
                    {
                        if (CurrentGame.GameScreen.Characters[victimIndex] != null)
                        {
                            CurrentGame.GameScreen.Characters[attackerIndex].SpawnKillStars(victimIndex);
                            CurrentGame.GameScreen.Characters[attackerIndex].CurrentState.LockTarget = 255;
                            CurrentGame.GameScreen.Characters[victimIndex].CurrentState.LockTarget = 255;
                            if (attackerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                            {
                                CurrentGame.GameScreen.Local.IncrementKillChainCombo();
                                GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kFrag, m_absorbedPoints[attackerIndex]); // Moved bling trigger here for visual appeal
                                CurrentGame.GameScreen.Local.NextComboLimit = ScreenManager.TotalTime + 0.5f;
                                // All this helps run through the requisite locking logic again
                                CurrentGame.GameScreen.Local.PotentialTargetID = 255;
                                CurrentGame.GameScreen.Local.OldPotentialTargetID = 255;
                                CurrentGame.GameScreen.Local.CurrentFrameState.LockTarget = 255;
                                GameplayScreen.Instance.Camera.ShakeCamera(5);
                            }
                            // A local victim also drops its targeting, so its locking starts over
                            // cleanly.
                            if (victimIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                            {
                                CurrentGame.GameScreen.Local.PotentialTargetID = 255;
                                CurrentGame.GameScreen.Local.OldPotentialTargetID = 255;
                                CurrentGame.GameScreen.Local.CurrentFrameState.LockTarget = 255;
                            }
                            // Only a fatal hit kills the victim and posts the kill message to
                            // chat.
                            if (isVictimDead)
                            {
                                CurrentGame.GameScreen.Characters[victimIndex].Die();
                                CurrentGame.GameScreen.Chat.KillMessage(attackerIndex, victimIndex);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Packets with no bytes are ignored. The first byte picks the operation. A host handles
        /// only the operations that clients send and returns after its switch, so the client cases
        /// below never run on a host.
        /// </summary>
        private void HandleData(NetConnection conn, NetBuffer buffer)
        {
            if (buffer.LengthBytes < 1)
                return;

            NetworkOperations operationType = (NetworkOperations)buffer.ReadByte();
            
            if (IsHosting)
            {
                switch (operationType)
                {
                    case NetworkOperations.StateChange:
                        PSCharacterStateChange stateChange = PSCharacterStateChange.Decode(buffer);
                        // The connection's Tag holds the server-side character. The change is
                        // dropped when the tag is missing or is some other type.
                        PSServerCharacter server = conn.Tag as PSServerCharacter;
                        if (server != null)
                            server.ReceiveChange(stateChange);
                        break;
                    case NetworkOperations.BuyPerk:
                        {
                            // The sender comes from the connection through SenderIndex, and the
                            // index byte the client wrote is read and skipped. Nothing is applied
                            // when the connection matches no player, which gives 255.
                            byte senderIndex = SenderIndex(conn);
                            buffer.ReadByte();
                            string boughtPerk = buffer.ReadString();
                            if (senderIndex != 255)
                            {
                                ApplyPerkBought(senderIndex, boughtPerk);
                            }
                            break;
                        }
                    case NetworkOperations.UsePPerk:
                        {
                            byte senderIndex = SenderIndex(conn);
                            buffer.ReadByte();
                            // The opponent index is taken from the packet as sent.
                            byte opponentIndex = buffer.ReadByte();
                            string activatedPerk = buffer.ReadString();
                            if (senderIndex != 255)
                            {
                                ServerActivatePPerk(activatedPerk, senderIndex, opponentIndex);
                            }
                            break;
                        }
                    case NetworkOperations.ChatMessage:
                        {
                            byte senderIndex = SenderIndex(conn);
                            buffer.ReadByte();
                            string chatText = buffer.ReadString();
                            if (senderIndex != 255)
                            {
                                ProcessChatString(senderIndex, chatText);
                            }
                            break;
                        }
                    // Unlike the other host cases, the player id here comes from the packet. The
                    // player is marked spawnable only if the id is in range and that player is
                    // currently dead.
                    case NetworkOperations.PlayerReady:
                        byte id = buffer.ReadByte();
                        if (CurrentGame.GameScreen != null && CurrentGame.GameScreen.Server != null)
                        {
                            if (id < CurrentGame.GameScreen.Server.Players.Length && CurrentGame.GameScreen.Server.Players[id] != null
                                && (CurrentGame.GameScreen.Server.Players[id].CurrentFrameState.Actions & ActionStates.Dead) == ActionStates.Dead)
                            {
                                CurrentGame.GameScreen.Server.Players[id].Spawnable = true;
                            }
                        }

                        break;
                    default:
                        PSLog.Info("Warning! Unhandled NetworkOperation for host: " + operationType);
                        break;
                }
                return;
            }
            // Operations that the host sends to a client.
            switch (operationType)
            {
                // This must arrive before the combat cases can do anything, because those cases
                // skip their work while the per-player arrays are still null.
                case NetworkOperations.InitialiseClient:
                    InitialiseClient(buffer);
                    break;
                case NetworkOperations.AddPlayer:
                    AddPlayer(buffer, true);
                    break;
                case NetworkOperations.UpdateRoundTime:
                    ClientUpdateRoundTime(buffer);
                    break;
                case NetworkOperations.RemovePlayer:
                    RemovePlayer(buffer);
                    break;
                // Applies the host's authoritative state for the local character, then plays out
                // any delayed outcome pending for the local player.
                case NetworkOperations.ServerCorrectionState:
                    if (CurrentGame.GameScreen != null && CurrentGame.GameScreen.Client != null && CurrentGame.GameScreen.Client.Self != null)
                    {
                        PSCharacterState serverState = PSCharacterState.Decode(CurrentGame.GameScreen.Client.Self.Character, buffer, false);
                        CurrentGame.GameScreen.Client.Self.AddServerCorrection(serverState);
                        // Check if we should be receiving a secondary interupt notification
                        if (m_delayedState != null && 
                            CurrentGame.GameScreen.LocalPlayerIndex < m_delayedState.Length && m_delayedState[CurrentGame.GameScreen.LocalPlayerIndex] != DelayedStates.None)
                        {
                            HandleDelayedState(CurrentGame.GameScreen.LocalPlayerIndex);
                        }
                    }
                    break;
                // Holds several players in one packet. Each entry is an index byte followed by
                // that player's state, and entries are read until the bit position reaches the
                // packet's bit length.
                case NetworkOperations.ProxyUpdate:
                    // Multiple updates per packet
                    while (buffer.Position < buffer.LengthBits)
                    {
                        byte playerIndex = buffer.ReadByte();
                        if (CurrentGame.GameScreen != null && CurrentGame.GameScreen.Client != null)
                        {
                            if (playerIndex < CurrentGame.GameScreen.Client.Others.Length && CurrentGame.GameScreen.Client.Others[playerIndex] != null)
                            {
                                PSCharacterState update = PSCharacterState.Decode(CurrentGame.GameScreen.Client.Others[playerIndex].Character, buffer, true);
                                CurrentGame.GameScreen.Client.Others[playerIndex].AddProxyUpdate(update);
                                // Check if we should be receiving a secondary interupt notification
                                if (m_delayedState != null &&
                                    playerIndex < m_delayedState.Length && m_delayedState[playerIndex] != DelayedStates.None)
                                {
                                    HandleDelayedState(playerIndex);
                                }
                            }
                        }
                    }
                    break;
                // Stores the absorbed points and defers the outcome until the victim's next
                // update. With one-hit kills the attacker absorbs all of the victim's last
                // unbanked score, otherwise half of it. For example, 37 unbanked gives 37 or 18,
                // because the float 18.5 truncates when cast to byte.
                case NetworkOperations.AttackSuccessful:
                    {
                        byte attackerIndex = buffer.ReadByte();
                        byte victimIndex = buffer.ReadByte();
                        bool isFatalHit = buffer.ReadBoolean();
                        if (m_absorbedPoints != null && attackerIndex < m_absorbedPoints.Length)
                        {
                            m_absorbedPoints[attackerIndex] = (byte)(GameInfo.OneHitKills ? 
                                                                    CurrentGame.GameScreen.Characters[victimIndex].LastUnbankedScore :
                                                                    CurrentGame.GameScreen.Characters[victimIndex].LastUnbankedScore * 0.5f);
                            m_responsibleID[victimIndex] = attackerIndex;
                            m_delayedState[victimIndex] = isFatalHit ? DelayedStates.Killed : DelayedStates.Attacked;
                        }

                        break;
                    }
                // Defers the block until the retreating attacker's next update, with the
                // attacker's entry pointing at the defender.
                case NetworkOperations.BlockSuccessful:
                    {
                        byte mightyDefender = buffer.ReadByte();
                        byte retreatingAttacker = buffer.ReadByte();
                        if (m_responsibleID != null && retreatingAttacker < m_responsibleID.Length)
                        {
                            m_responsibleID[retreatingAttacker] = mightyDefender;
                            m_delayedState[retreatingAttacker] = DelayedStates.Blocked;
                        }
                        break;
                    }
                // Both players get Repelled and each entry points at the other. Whichever update
                // arrives first shows the message and clears both entries.
                case NetworkOperations.Repel:
                    {
                        byte playerIndexOne = buffer.ReadByte();
                        byte playerIndexTwo = buffer.ReadByte();
                        if (m_responsibleID != null && playerIndexOne < m_responsibleID.Length && playerIndexTwo < m_responsibleID.Length)
                        {
                            m_responsibleID[playerIndexOne] = playerIndexTwo;
                            m_responsibleID[playerIndexTwo] = playerIndexOne;
                            m_delayedState[playerIndexOne] = DelayedStates.Repelled;
                            m_delayedState[playerIndexTwo] = DelayedStates.Repelled;
                        }
                        break;
                    }
                // The bank target is filed under the attacker's index, where HandleDelayedState
                // reads it when it builds the explosion message.
                case NetworkOperations.DetonationDeath:
                    {
                        byte attackerIndex = buffer.ReadByte();
                        byte bankTarget = buffer.ReadByte();
                        byte victimIndex = buffer.ReadByte();
                        if (m_responsibleID != null && victimIndex < m_responsibleID.Length)
                        {
                            m_responsibleID[victimIndex] = attackerIndex;
                            m_delayedState[victimIndex] = DelayedStates.DetonationDeath;
                            m_bankTargetID[attackerIndex] = bankTarget;
                        }
                        break;
                    }
                // Runs at once instead of being deferred. The local player is recorded as its own
                // last attacker with a self-explosion death, the explode-chain statistic is
                // checked, and the local character dies.
                case NetworkOperations.DetonationComplete:
                    if (CurrentGame.GameScreen != null)
                    {
                        CurrentGame.GameScreen.Local.LastAttackerIndex = CurrentGame.GameScreen.LocalPlayerIndex;
                        CurrentGame.GameScreen.Local.LastDeathSelfExplosion = true;
                        PSStatistics.Instance.CheckTrackingMaximum(PSStatistics.Counts.ExplodeChain);
                        CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].Die();
                    }
                    break;
                // Position and velocity arrive as half-precision vectors. The spawn sound plays
                // only if the power-up was inactive, so updates for a live one make no sound, and
                // a zero velocity marks it as not moving.
                case NetworkOperations.UpdatePowerUp:
                    {
                        byte targetPowerUp = buffer.ReadByte();
                        Vector3 location = XnaSerialization.ReadHalfPrecisionVector3(buffer);
                        Vector3 velocity = XnaSerialization.ReadHalfPrecisionVector3(buffer);
                        if (Level.Instance != null)
                        {
                            if (Level.Instance.PowerUps != null)
                            {
                                if (targetPowerUp < Level.Instance.PowerUps.Length)
                                {
                                    if (Global.devData.soundEffects.active && !Level.Instance.PowerUps[targetPowerUp].IsActive)
                                    {
                                        ScreenManager.soundBank.PlayCue("Powerup Spawn");
                                    }
                                    Level.Instance.PowerUps[targetPowerUp].Reset(location, velocity, 1, true);
                                    // Non moving power ups are stationary!
                                    if (velocity == Vector3.Zero)
                                    {
                                        Level.Instance.PowerUps[targetPowerUp].IsMoving = false;
                                    }
                                }
                            }
                        }

                        break;
                    }
                // The pickup visual runs for every index received. When the local player made the
                // pickup it also gets a bling and one star.
                case NetworkOperations.PickupPowerUp:
                    {
                        byte powerupIndex = buffer.ReadByte();
                        byte playerIndex = buffer.ReadByte();
                        if (Level.Instance != null)
                        {
                            if (Level.Instance.PowerUps != null)
                            {
                                if (powerupIndex < Level.Instance.PowerUps.Length)
                                {
                                    Level.Instance.PowerUps[powerupIndex].IsActive = false;
                                }
                            }
                        }
                        if (GameplayScreen.Instance != null)
                        {
                            GameplayScreen.Instance.PowerUpVisualPickUp(powerupIndex);

                            if (playerIndex == GameplayScreen.Instance.LocalPlayerIndex)
                            {
                                // give some feedback
                                GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kFrag, 1);
                                GameplayScreen.Instance.LocalPlayer.m_persistentPerksSys.IncrementStarCount();
                            }
                        }

                        break;
                    }
                case NetworkOperations.ChatMessage:
                    ReceiveChatString(buffer);
                    break;
                // The rule set reads the remaining bytes itself, so their layout belongs to
                // ReadRuleUpdate.
                case NetworkOperations.RuleUpdate:
                    if (CurrentGame.GameScreen != null)
                    {
                        if (CurrentGame.GameScreen.RuleSet != null)
                        {
                            CurrentGame.GameScreen.RuleSet.ReadRuleUpdate(buffer);
                        }
                    }
                    break;
                // The map name is always read, even when no screen exists to change maps.
                case NetworkOperations.ChangeMap:
                    {
                        string newMap = buffer.ReadString();
                        if (CurrentGame.GameScreen != null)
                        {
                            CurrentGame.GameScreen.ChangeMap(newMap);
                        }
                        break;
                    }

                case NetworkOperations.BuyPerk:
                    ReceivePerkBought(buffer);
                    break;

                // The byte is cast straight to the achievement enumeration.
                case NetworkOperations.Achievement:
                    {
                        byte achievementIndex = buffer.ReadByte();
                        PSAchievement.SetAchievement((EAchievements)achievementIndex);
                    }
                    break;
                case NetworkOperations.UsePPerk:
                    ReceiveActivatePPerk(buffer);
                    break;

                case NetworkOperations.ZoneObject:
                    ReceiveSpawnZoneObject(buffer);
                    break;
                default:
                    PSLog.Info("Warning! Unhandled NetworkOperation for non-host: " + operationType);
                    break;
            }
        }

        /// <summary>
        /// A host hands every status change to the server screen when one exists. A client only
        /// tracks its host link: a disconnect clears both the endpoint and the connection, and
        /// Connected adopts conn only when it comes from HostEndPoint.
        /// </summary>
        private void HandleStatusChanged(NetConnection conn, NetBuffer buffer)
        {
            if (m_localIsHosting)
            {
                if (CurrentGame.GameScreen != null && CurrentGame.GameScreen.Server != null)
                {
                    // LAG: Server does this
                    CurrentGame.GameScreen.Server.HandleStatusChanged(conn, buffer);
                }
            }
            else
            {
                // Once disconnected, HostEndPoint is null, so reconnecting has to go through the
                // overload that takes a hostname and port.
                if (conn.Status == NetConnectionStatus.Disconnected)
                {
                    m_hostConnection = null;
                    m_hostEndPoint = null;
                }
                else if (conn.Status == NetConnectionStatus.Connected)
                {
                    // We were discovered as a host, as its IP address was part of a discovery response, so
                    // we can send join requests directly
                    if (conn.RemoteEndpoint.Equals(m_hostEndPoint))
                    {
                        m_hostConnection = conn;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a list holding the one configured master address and removes any nulls from it.
        /// Returns false only when the list ends up empty. True means the connect was started, and
        /// its outcome is logged later by MasterServerStatusChanged.
        /// </summary>
        public bool LoginToMasterServer(string username, string password)
        {
            List<IPEndPoint> masters = new List<IPEndPoint>();
            masters.Add(new IPEndPoint(NetUtility.Resolve(PSConstants.masterIP), 14343));
            while (masters.Contains(null)) {
                masters.Remove(null);
            }

            if (masters.Count < 1) {
                return false;
            } else {
                PSLog.Info("Connecting to master server(s)...");
                m_masterServerClient.Connect(masters, username, password, "1.2.0.0");
                return true;
            }
        }
        /// <summary>
        /// Safe to call before any master connection exists, because only a null client is skipped.
        /// </summary>
        public void DisconnectFromMasterServer()
        {
            if (m_masterServerClient != null)
            {
                m_masterServerClient.Disconnect();
            }
        }
        /// <summary>
        /// The master disconnect has to come before the shutdown because the master client sends
        /// through the same peer that is about to close.
        /// </summary>
        public void HardExit()
        {
            DisconnectFromMasterServer();
            Thread.Sleep(100); // This allows master server to return us to starting state before fully exiting the program if we are currently hosting

            if (m_peer != null)
            {
                m_peer.Shutdown("Ended session");
            }
        }

        /// <summary>
        /// Handles the host's first message to a joiner. It sizes the per-player arrays by
        /// GameInfo.MaxPlayers and fills them with 255 or None. It then reads, in order: map name,
        /// local index and team, round status, age and length, max score, max power-ups, one-hit
        /// flag, the game info block, local points, the other players and the power-ups. The host
        /// has to write the fields in exactly this order.
        /// </summary>
        private void InitialiseClient(NetBuffer buffer)
        {
            m_absorbedPoints = new byte[GameInfo.MaxPlayers];
            m_responsibleID = new byte[GameInfo.MaxPlayers];
            m_bankTargetID = new byte[GameInfo.MaxPlayers];
            m_delayedState = new DelayedStates[GameInfo.MaxPlayers];
            m_votesReceived = new bool[GameInfo.MaxPlayers];
            for (int i = 0; i < m_responsibleID.Length; ++i)
            {
                m_absorbedPoints[i] = 255;
                m_responsibleID[i] = 255;
                m_bankTargetID[i] = 255;
                m_delayedState[i] = DelayedStates.None;
            }

            string mapName = buffer.ReadString();
            byte localPlayerIndex = buffer.ReadByte();
            byte localPlayerTeam = buffer.ReadByte();

            CurrentGame.GameScreen.LocalPlayerIndex = localPlayerIndex;
            GameInfo.CurrentMapName = mapName;

            GameplayScreen gameScreen = (GameplayScreen)CurrentGame.GameScreen;

            gameScreen.CurrentRoundStatus = (GameRoundStatus)buffer.ReadByte();
            // The round start is moved back by the reported age plus half the round-trip time. For
            // example, with PSTime.Now at 100, an age of 20 and a round trip of 0.2, the round is
            // taken to have started at 79.9.
            gameScreen.CurrentRoundStarted = PSTime.Now - buffer.ReadSingle() - HostConnection.AverageRoundtripTime * 0.5f;
            gameScreen.CurrentRoundLength = buffer.ReadSingle();
            GameInfo.MaxScore = buffer.ReadUInt32();
            GameInfo.MaxPowerups = buffer.ReadByte();
            GameInfo.OneHitKills = buffer.ReadBoolean();
            GameInfo.Decode(buffer, false, false);
            // The local character is set up with its team before the self wrapper below is built
            // around the character at the local index.
            gameScreen.SetUpSelf(localPlayerTeam);

            // Recreate perk system with values obtained from the host
            CurrentGame.GameScreen.Client.Self = new PSSelfCharacter(CurrentGame.GameScreen.Characters[localPlayerIndex]);
            int currentPointsAmount = buffer.ReadInt32();
            CurrentGame.GameScreen.Client.Self.Character.m_perkSystem.AddPoints(currentPointsAmount);
            byte activePlayers = buffer.ReadByte();
            // Counts the local player plus every player listed next. NumberOfPlayers restarts at 1
            // and AddPlayer raises it for each human it reads.
            ActiveCharacters = (byte)(activePlayers + 1);
            GameInfo.NumberOfPlayers = 1;
            for (byte i = 0; i < activePlayers; ++i)
            {
                AddPlayer(buffer, false);
            }

            // Read powerups
            byte powerupCount = buffer.ReadByte();
            for (byte i = 0; i < powerupCount; ++i)
            {
                byte number = buffer.ReadByte();
                Vector3 location = XnaSerialization.ReadHalfPrecisionVector3(buffer);
                // Power-ups from the initial snapshot are placed with zero velocity, at rest.
                Level.Instance.PowerUps[number].Reset(location, Vector3.Zero, 1.0f, false);
            }
        }

        /// <summary>
        /// Reads index, team, name, weapon and hat. For any index other than the local player's it
        /// also sets up the character and reads a player-controlled flag. newlyJoined is false
        /// during InitialiseClient, so snapshot entries neither raise ActiveCharacters again nor
        /// post join messages.
        /// </summary>
        public void AddPlayer(NetBuffer buffer, bool newlyJoined)
        {
            byte index = buffer.ReadByte();
            byte team = buffer.ReadByte();
            string name = buffer.ReadString();
            byte weapon = buffer.ReadByte();
            byte hat = buffer.ReadByte();

            if (index != CurrentGame.GameScreen.LocalPlayerIndex)
            {
                bool wasActive = !CurrentGame.GameScreen.Characters[index].IsActive;
                CurrentGame.GameScreen.SetupPlayer(index, null, name, team,
                    weapon, hat);
                CurrentGame.GameScreen.Characters[index].IsPlayerControlled = buffer.ReadBoolean();
                if(CurrentGame.GameScreen.Characters[index].IsPlayerControlled)
                    GameInfo.NumberOfPlayers += 1;
                else if(!wasActive)
                    GameInfo.NumberOfPlayers -= 1;
                if (newlyJoined)
                {
                    // Increment counter for slots in play
                    ActiveCharacters++;
                    // Notify local player about arrival
                    CurrentGame.GameScreen.Chat.PlayerJoinMessage(index);
                }
            }
        }

        /// <summary>
        /// A kicked flag means the local player was kicked. The gameplay screen handles that and
        /// nothing more is read. Otherwise the character is removed, the mesh part it was touching
        /// loses one contact, and both player counters drop by one.
        /// </summary>
        public void RemovePlayer(NetBuffer buffer)
        {
            byte playerIndex = buffer.ReadByte();
            bool isKicked = buffer.ReadBoolean();
            if (isKicked)
            {
                GameplayScreen.Instance.Kicked();
                return;
            }
            if (CurrentGame.GameScreen != null)
            {
                if (CurrentGame.GameScreen.Characters != null)
                {
                    if (CurrentGame.GameScreen.Characters.Length > playerIndex)
                    {
                        if (CurrentGame.GameScreen.Characters[playerIndex] != null)
                        {
                            CurrentGame.GameScreen.Characters[playerIndex].RemovePlayer();
                            if (CurrentGame.GameScreen.Characters[playerIndex].contactMeshPart != -1
                                && CurrentGame.GameScreen.Characters[playerIndex].contactMeshPart < Level.Instance.MeshPartOctree.MeshPartCount)
                                Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[playerIndex].contactMeshPart].CharactersInContact--;
                            // Decrement counter for slots in play
                            ActiveCharacters--;
                            GameInfo.NumberOfPlayers -= 1;
                            if (CurrentGame.GameScreen.Client != null)
                            {
                                CurrentGame.GameScreen.Client.RemoveOther(playerIndex);
                            }
                            //Notify local player about quit
                            CurrentGame.GameScreen.Chat.PlayerQuitMessage(playerIndex);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A host of a multi-player game broadcasts a Disconnect operation, closes every connected
        /// client, clears the master client's game info and, for internet games, sends a hosting
        /// update to the master server. A client closes its host link instead. In both cases the
        /// stored game info is replaced with a fresh object.
        /// </summary>
        public void QuitGameConnection()
        {
            if (m_peer != null)
            {
                if (m_localIsHosting && !IsOnePlayerGame)
                {
                    NetBuffer buffer = Peer.CreateBuffer(1);
                    buffer.Write((byte)NetworkOperations.Disconnect);

                    ((NetServer)m_peer).SendToAll(buffer, NetChannel.ReliableInOrder2);
                    for (int i = 0; i < ((NetServer)m_peer).Connections.Count; ++i)
                    {
                        if (((NetServer)m_peer).Connections[i] != null && ((NetServer)m_peer).Connections[i].Status == NetConnectionStatus.Connected)
                        {
                            ((NetServer)m_peer).Connections[i].Disconnect("Quitting", 0f);
                        }
                    }
                    m_masterServerClient.GameInfo = null;

                    if (!m_isLanGame)
                    {
                        m_masterServerClient.SendHostingUpdate();
                    }
                }
                else if (m_hostConnection != null)
                {
                    m_hostConnection.Disconnect("Quitting", 0f);
                }
                m_gameInfo = new MasterServerCommon.PSNetGameInfo();
            }
        }

        /// <summary>
        /// Reads status, round age and length. Moving into InProgress from any other status shows
        /// the welcome screen, and WaitingForPlayers resets the rule set. Unlike InitialiseClient,
        /// this path does not correct the age for round-trip time.
        /// </summary>
        private void ClientUpdateRoundTime(NetBuffer buffer)
        {
            GameRoundStatus status = (GameRoundStatus)buffer.ReadByte();
            float now = buffer.ReadSingle();
            float length = buffer.ReadSingle();
            PSLog.Info("Received round info: " + status + ", Age: " + now + ", Length: " + length);
            if (status == GameRoundStatus.InProgress &&
                CurrentGame.GameScreen.CurrentRoundStatus != GameRoundStatus.InProgress)
            {
                GameplayScreen.Instance.WelcomeScreen();
            }
            CurrentGame.GameScreen.CurrentRoundStatus = status;
            CurrentGame.GameScreen.CurrentRoundStarted = PSTime.Now - now;
            CurrentGame.GameScreen.CurrentRoundLength = length;

            if (status == GameRoundStatus.WaitingForPlayers)
            {
                CurrentGame.GameScreen.RuleSet.Reset();
            }
        }

        /// <summary>
        /// Logs the peer's statistics for the host connection, which is null while hosting.
        /// </summary>
        public void PrintNetworkStatistics()
        {
            PSLog.Info(m_peer.GetStatisticsString(m_hostConnection));
        }

        /// <summary>
        /// Searches the server's player slots in order for the one that owns conn. 255 means there
        /// was no match or no server, which is why the search stops before index 255.
        /// </summary>
        private byte SenderIndex(NetConnection conn)
        {
            if (conn != null && CurrentGame.GameScreen != null && CurrentGame.GameScreen.Server != null && CurrentGame.GameScreen.Server.Players != null)
            {
                for (int i = 0; i < CurrentGame.GameScreen.Server.Players.Length && i < 255; i++)
                {
                    if (CurrentGame.GameScreen.Server.Players[i] != null && CurrentGame.GameScreen.Server.Players[i].Connection == conn)
                    {
                        return (byte)i;
                    }
                }
            }
            return 255;
        }

        /// <summary>
        /// Client side of a relayed chat line, made of a sender index and then the text. An index
        /// of 255 marks a command result from the host.
        /// </summary>
        private void ReceiveChatString(NetBuffer buffer)
        {
            byte playerIndex = buffer.ReadByte();
            string newChatString = buffer.ReadString();
            ProcessChatString(playerIndex, newChatString);
        }

        /// <summary>
        /// Used by both host and client. Ordinary text is shown locally, and on the host it is also
        /// relayed through the server. Text starting with '/' is never shown: on the host it runs
        /// as a command, and on a client it is dropped. Null or empty text does nothing.
        /// </summary>
        private void ProcessChatString(byte playerIndex, string newChatString)
        {
            if (CurrentGame.GameScreen != null)
            {
                if(!String.IsNullOrEmpty(newChatString))
                {
                    if(CurrentGame.GameScreen.Chat != null && newChatString[0] != '/')
                    {
                        CurrentGame.GameScreen.Chat.ReceiveChatMessage(playerIndex, newChatString);
                    }
                    if(IsHosting && CurrentGame.GameScreen.Server != null)
                    {
                        if (newChatString[0] == '/')
                        {
                            ParseChatCommand(playerIndex, newChatString);
                        }
                        else
                        {
                            CurrentGame.GameScreen.Server.SendChatString(playerIndex, newChatString);
                        }
                    }
                }
            }
        }
        /// <summary>
        /// A host acts as player 0 and sends nothing itself. A client sends the type byte, its
        /// index and the text on channel ReliableOrdered0, but only while its host link is
        /// connected. The buffer size is the text's UTF-8 byte count plus 3.
        /// </summary>
        public void SendChatString(string chatString)
        {
            if (IsHosting)
            {
                if(chatString[0] == '/')
                {
                    ParseChatCommand(0, chatString);
                }
                else
                {
                    CurrentGame.GameScreen.Server.SendChatString(0, chatString);
                }
            }
            else if (HostConnection != null)
            {
                if (HostConnection.Status == NetConnectionStatus.Connected)
                {
                    NetBuffer buffer = Peer.CreateBuffer(Encoding.UTF8.GetByteCount(chatString) + 3);


                    buffer.Write((byte)NetworkOperations.ChatMessage);
                    buffer.Write(CurrentGame.GameScreen.LocalPlayerIndex);
                    buffer.Write(chatString);

                    HostConnection.SendMessage(buffer, NetChannel.ReliableOrdered0);
                }
            }
        }

        /// <summary>
        /// A playerIndex of 255 broadcasts to every player with a connected link, with 255 written
        /// as the sender. Any other index sends only to that player, also marked with sender 255.
        /// Players without a live connection are skipped.
        /// </summary>
        public void SendCommandResult(string result, byte playerIndex)
        {
            // This means to send to all clients
            if (playerIndex == 255)
            {
                NetBuffer buffer = Instance.Peer.CreateBuffer(Encoding.UTF8.GetByteCount(result) + 3);
                buffer.Write((byte)NetworkOperations.ChatMessage);
                buffer.Write(playerIndex);
                buffer.Write(result);
                for (int i = 0; i < CurrentGame.GameScreen.Server.Players.Length; i++)
                {
                    if (CurrentGame.GameScreen.Server.Players[i] != null)
                    {
                        if (CurrentGame.GameScreen.Server.Players[i].Connection != null)
                        {
                            if (CurrentGame.GameScreen.Server.Players[i].Connection.Status == NetConnectionStatus.Connected)
                            {
                                CurrentGame.GameScreen.Server.Players[i].Connection.SendMessage(buffer, NetChannel.ReliableOrdered0);
                            }
                        }
                    }
                }
            }
            else
            {
                if (CurrentGame.GameScreen.Server.Players[playerIndex] != null)
                {
                    NetConnection conn = CurrentGame.GameScreen.Server.Players[playerIndex].Connection;
                    if (conn != null)
                    {
                        if (conn.Status == NetConnectionStatus.Connected)
                        {
                            NetBuffer buffer = Peer.CreateBuffer(Encoding.UTF8.GetByteCount(result) + 3);
                            buffer.Write((byte)NetworkOperations.ChatMessage);
                            buffer.Write((byte)255);
                            buffer.Write(result);
                            conn.SendMessage(buffer, NetChannel.ReliableOrdered0);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Splits the text on single spaces and switches on the first word, which is
        /// case-sensitive. Unknown commands do nothing. Admin rights come only from a successful
        /// /login and are checked again by each command that needs them.
        /// </summary>
        private void ParseChatCommand(byte playerIndex, string command)
        {
            string[] commandArray = command.Split(' ');
            switch (commandArray[0])
            {
                case "/login":
                {
                    // Login to allow game host to use command list
                    if(AdminPassword != "" && commandArray.Length > 1 && commandArray[1] == AdminPassword)
                    {
                        CurrentGame.GameScreen.Server.Players[playerIndex].IsAdmin = true;
                        SendCommandResult("Login Successful", playerIndex);
                    }
                    else
                    {
                        SendCommandResult("Incorrect Password", playerIndex);
                    }
                    break;
                }
                case "/maxbots":
                {
                    // Sets max bots
                    if(CurrentGame.GameScreen.Server.Players[playerIndex].IsAdmin)
                    {
                        // If the number is missing or is not an integer, the current maximum is
                        // kept, but the bot count is still adjusted and reported.
                        int newMaxBots = m_maxBots;
                        try
                        {
                            newMaxBots = Int32.Parse(commandArray[1]);
                        }
                        catch (Exception)
                        {
                        }
                        // Values at or above MaxPlayers are clamped, so 20 with MaxPlayers of 12
                        // becomes 12. Bots are then added at index ActiveCharacters until the
                        // count reaches the target, and removed while the count is above both the
                        // human count and the target. The loops end only because AddBot and
                        // RemoveBot change ActiveCharacters.
                        if (newMaxBots < GameInfo.MaxPlayers)
                        {
                            m_maxBots = newMaxBots;
                        }
                        else
                        {
                            m_maxBots = GameInfo.MaxPlayers;
                        }

                        while (ActiveCharacters < m_maxBots)
                        {
                            CurrentGame.GameScreen.Server.AddBot(ActiveCharacters, -1);
                        }
                        while (ActiveCharacters > GameInfo.NumberOfPlayers && ActiveCharacters > m_maxBots)
                        {
                            CurrentGame.GameScreen.Server.RemoveBot();
                        }

                        SendCommandResult("Max Bots set to " + m_maxBots, playerIndex);
                    }
                    else
                    {
                        SendCommandResult("Must be Admin to change bot count", playerIndex);
                    }
                    break;
                }
                case "/kick":
                {
                    // Vote to kick specified player
                    if (m_currentKickVote == 255 && commandArray.Length > 1)
                    {
                        string kickName = commandArray[1];

                        for (byte i = 0; i < GameInfo.NumberOfPlayers; i++)
                        {
                            if (CurrentGame.GameScreen.LocalPlayerIndex != i && CurrentGame.GameScreen.Characters[i].Name == kickName)
                            {
                                m_currentKickVote = i;
                                m_votesReceived = new bool[GameInfo.MaxPlayers];
                                SendCommandResult("A vote has been initiated to kick " + kickName + ". Enter /y for yes or /n for no", 255);
                                break;
                            }
                        }
                        
                    }
                    break;
                }
                case "/yes":
                case "/y":
                {
                     // Each player gets one ballot per vote. The vote closes early once the number
                     // of ballots equals NumberOfPlayers.
                     if(m_currentKickVote != 255)
                        {
                        if (!m_votesReceived[playerIndex])
                        {
                            m_votes.Add(true);
                            m_votesReceived[playerIndex] = true;
                            if (m_votes.Count == GameInfo.NumberOfPlayers)
                            {
                                TallyVotes();
                            }
                        }
                    }
                    break;
                }
                case "/no":
                case "/n":
                {
                    if(m_currentKickVote != 255)
                    {
                        if (!m_votesReceived[playerIndex])
                        {
                            m_votes.Add(false);
                            m_votesReceived[playerIndex] = true;
                            if (m_votes.Count == GameInfo.NumberOfPlayers)
                            {
                                TallyVotes();
                            }
                        }
                    }
                    break;
                }
                case "/nextmap":
                case "/map":
                {
                    // The name must be a full level whose description lists the current rule set.
                    // When it is not, an admin's command is dropped without a reply.
                    if (CurrentGame.GameScreen.Server.Players[playerIndex].IsAdmin)
                    {
                        string gameType = PSConstants.g_ruleSets[GameInfo.RuleSetType];
                        if (commandArray.Length > 1 && LevelDescContains(commandArray[1], gameType))
                        {
                            CurrentGame.GameScreen.Server.NextMap = commandArray[1];
                            SendCommandResult("Next Map set to " + commandArray[1], 255);
                        }
                    }
                    else
                    {
                        SendCommandResult("Must be Admin to change map", playerIndex);
                    }
                    break;
                }
                // Any player may ask to change team, because there is no admin check here.
                case "/teamchange":
                case "/tc":
                {
                    CurrentGame.GameScreen.RuleSet.ServerChangeTeam(playerIndex);
                    break;
                }
            }
        }
        /// <summary>
        /// A kick needs a strict majority of the ballots cast: 3 yes and 2 no kicks, while 2 and 2
        /// keeps the player. Players who did not vote count for neither side. Afterwards the
        /// ballots, flags, target and timer are all reset, so a new /kick can begin.
        /// </summary>
        private void TallyVotes()
        {
            if (m_votes != null)
            {
                if (m_currentKickVote != 255)
                {
                    if (m_votesReceived != null)
                    {
                        int yesVotes = 0;
                        int noVotes = 0;
                        for (int i = 0; i < m_votes.Count; i++)
                        {
                            if (m_votes[i])
                            {
                                yesVotes++;
                            }
                            else
                            {
                                noVotes++;
                            }
                        }
                        if (yesVotes > noVotes)
                        {
                            SendCommandResult(CurrentGame.GameScreen.Characters[m_currentKickVote].Name + " has been kicked", 255);
                            CurrentGame.GameScreen.Server.KickPlayer(m_currentKickVote);
                        }
                        else
                        {
                            SendCommandResult(CurrentGame.GameScreen.Characters[m_currentKickVote].Name + " can stay", 255);
                        }
                        m_votes.Clear();
                        Array.Clear(m_votesReceived, 0, m_votesReceived.Length);
                        m_currentKickVote = 255;
                        m_voteTimer = 0;
                    }
                }
            }
        }

        /// <summary>
        /// Finds the level in PSConstants.fullLevels without regard to case. The scan runs from the
        /// end, so the lowest matching index wins, and column 3 of that level's description is
        /// used. The text after the first ':' is split on commas, and each mode, with spaces
        /// removed and lower-cased, is compared with the game type treated the same way. For
        /// example, "Team Mode" matches " team mode".
        /// </summary>
        private bool LevelDescContains(string levelName, string gametype)
        {
            int levelIndex = Int32.MaxValue;
            for (int i = PSConstants.fullLevels.Length - 1; i >= 0; --i)
            {
                if (PSConstants.fullLevels[i].ToLowerInvariant() == levelName.ToLowerInvariant())
                {
                    levelIndex = i;
                }
            }
            if (levelIndex == Int32.MaxValue)
            {
                return false;
            }
            string LevelDescription = PSConstants.g_levelDescription[levelIndex, 3];

            gametype = gametype.Replace(" ", "");
            gametype = gametype.ToLowerInvariant();
            
            string[] Split = LevelDescription.Split(':');
            string[] modeSplit = Split[1].Split(',');
            for (int i = 0; i < modeSplit.Length; i++)
            {
                modeSplit[i] = modeSplit[i].Replace(" ", "");
                modeSplit[i] = modeSplit[i].ToLowerInvariant();
                if (gametype == modeSplit[i])
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// A host sends through the server as player 0. A client looks up its connection to
        /// HostEndPoint and sends the type byte, its index and the perk name on ReliableInOrder2,
        /// and does nothing when no host endpoint is set.
        /// </summary>
        public void SendPerkBought(string perkString)
        {
            if (IsHosting)
            {
                CurrentGame.GameScreen.Server.SendPerkBought(0, perkString);
            }
            else
            {
                if (HostEndPoint != null)
                {
                    NetConnection conn = Peer.GetConnection(HostEndPoint);
                    NetBuffer buffer = Peer.CreateBuffer(Encoding.UTF8.GetByteCount(perkString) + 3);


                    buffer.Write((byte)NetworkOperations.BuyPerk);
                    buffer.Write(CurrentGame.GameScreen.LocalPlayerIndex);
                    buffer.Write(perkString);

                    conn.SendMessage(buffer, NetChannel.ReliableInOrder2);
                }
            }
        }

        /// <summary>
        /// Maps a perk name to an effect. Most names give a power-up to the activating player
        /// against the opponent, but "Big" swaps the two so the opponent receives it. VoidPerk and
        /// SuckBomb spawn a zone object at the activator's world matrix instead. Unknown names do
        /// nothing.
        /// </summary>
        private void ServerActivatePPerk(string perkNamString, byte playerIndex, byte opponentIndex)
        {
            if (CurrentGame.GameScreen != null)
            {
                if (CurrentGame.GameScreen.Characters != null)
                {
                    if (CurrentGame.GameScreen.Characters[playerIndex] != null)
                    {
                        switch (perkNamString)
                        {
                            case "FlameSword":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(playerIndex, opponentIndex, PowerUpType.PowerAttack);
                                }
                                break;
                            case "ConstShield":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(playerIndex, opponentIndex, PowerUpType.ConstantShield);
                                }
                                break;
                            case "Stealth":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(playerIndex, opponentIndex, PowerUpType.Stealth);
                                }
                                break;
                            case "ChainDet":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(playerIndex, opponentIndex, PowerUpType.ChainDetonate);
                                }
                                break;
                            case "DExpl":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(playerIndex, opponentIndex, PowerUpType.DoubleExplosion);
                                }
                                break;
                            case "Big":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(opponentIndex, playerIndex, PowerUpType.Big);
                                }
                                break;
                            case "Unlock":
                                {
                                    CurrentGame.GameScreen.Server.PickupPowerup(playerIndex, opponentIndex, PowerUpType.Unlock);
                                }
                                break;
                            case "VoidPerk":
                                {
                                    SpawnZoneObject(1, playerIndex, CurrentGame.GameScreen.Characters[playerIndex].CurrentWorld);
                                }
                                break;
                            case "SuckBomb":
                                SpawnZoneObject(2, playerIndex, CurrentGame.GameScreen.Characters[playerIndex].CurrentWorld);
                                break;
                            default:
                                break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Skips a leading byte and then reads the same fields, in the same order, as
        /// ReceiveActivatePPerk.
        /// </summary>
        public void ActivatePPerk(NetBuffer buffer)
        {
            byte rule = buffer.ReadByte();
            byte playerIndex = buffer.ReadByte();
            byte opponentIndex = buffer.ReadByte();
            string perkNamString = buffer.ReadString();            
            ServerActivatePPerk(perkNamString, playerIndex, opponentIndex);
        }

        /// <summary>
        /// Client side of a perk activation, with the fields read in the order player, opponent,
        /// perk name.
        /// </summary>
        private void ReceiveActivatePPerk(NetBuffer buffer)
        {
            byte playerIndex = buffer.ReadByte();
            byte opponentIndex = buffer.ReadByte();
            string perkNamString = buffer.ReadString();
            ServerActivatePPerk(perkNamString, playerIndex, opponentIndex);
        }
        private void ReceivePerkBought(NetBuffer buffer)
        {
            byte playerIndex = buffer.ReadByte();
            string perkString = buffer.ReadString();
            ApplyPerkBought(playerIndex, perkString);
        }

        /// <summary>
        /// Gives the perk to the character and sets its perk variable when the character exists. On
        /// the host it is then passed to Server.SendPerkBought, even when no character was found.
        /// </summary>
        private void ApplyPerkBought(byte playerIndex, string perkString)
        {
            if (CurrentGame.GameScreen != null)
            {
                if (CurrentGame.GameScreen.Characters != null)
                {
                    if (CurrentGame.GameScreen.Characters[playerIndex] != null)
                    {
                        CurrentGame.GameScreen.Characters[playerIndex].m_perkSystem.GivePerk(perkString);
                        CurrentGame.GameScreen.Characters[playerIndex].SetPerkVariable(perkString);
                    }
                }
                if (IsHosting)
                {
                    if (CurrentGame.GameScreen.Server != null)
                    {
                        CurrentGame.GameScreen.Server.SendPerkBought(playerIndex, perkString);
                    }
                }
            }
        }

        /// <summary>
        /// Reads type, owner and world matrix in the same order that SpawnZoneObject writes them.
        /// </summary>
        private void ReceiveSpawnZoneObject(NetBuffer buffer)
        {
            byte zoneType = buffer.ReadByte();
            byte index = buffer.ReadByte();
            Matrix world = XnaSerialization.ReadMatrix(buffer);
            SpawnZoneObject(zoneType, index, world);

        }

        /// <summary>
        /// Type 1 adds a VoidZone and type 2 adds a SuckZone. Any other type adds nothing locally
        /// but is still forwarded. On a dedicated server the suck zone gets no content manager. On
        /// the host the zone is then sent to every connected player, who rebuilds it through
        /// ReceiveSpawnZoneObject without sending it on.
        /// </summary>
        private void SpawnZoneObject(byte zoneType, byte owner, Matrix world)
        {
            // void zone
            if (zoneType == 1)
            {
                Level.Instance.ZoneObjects.Add(new VoidZone(world, 50f, 30f, owner));
            }
            else if (zoneType == 2)
            {
                Level.Instance.ZoneObjects.Add(new SuckZone(world, 50f, 15f, CurrentGame.GameScreen.IsDedicatedServer ? null : GameplayScreen.Instance.ContentManager, owner));
            }

            if (IsHosting)
            {
                NetBuffer currBuffer = Peer.CreateBuffer();

                currBuffer.Write((byte)NetworkOperations.ZoneObject);
                currBuffer.Write(zoneType);
                currBuffer.Write(owner);
                XnaSerialization.WriteMatrix(currBuffer, world);

                for (int i = 0; i < CurrentGame.GameScreen.Server.Players.Length; i++)
                {
                    if (CurrentGame.GameScreen.Server.Players[i] != null)
                    {
                        if (CurrentGame.GameScreen.Server.Players[i].Connection != null)
                        {
                            if (CurrentGame.GameScreen.Server.Players[i].Connection.Status == NetConnectionStatus.Connected)
                            {
                                CurrentGame.GameScreen.Server.Players[i].Connection.SendMessage(currBuffer, NetChannel.ReliableOrdered0);
                            }
                        }
                    }
                }
            }
        }
    }

}
