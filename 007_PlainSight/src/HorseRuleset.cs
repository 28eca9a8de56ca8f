/*
 * Runs a timed tag-the-target game mode for both host and clients. Each round one tag object,
 * built from the level's tag points, is active, and a team takes it by catching it in an explosion
 * while holding a higher unbanked score than the current holder. The host drives the round in
 * ServerUpdate: it cycles to the next tag object when a round ends, banks the holder's pending
 * score, and broadcasts RuleUpdate messages for round start, new holders, joins and a
 * once-a-second tick. Every peer queues incoming rule updates through ReadRuleUpdate and applies
 * them in HandleRuleUpdates during Update. Update then animates character colour and scale, the
 * countdown messages and the glow on the active tag mesh. The server and client paths share
 * tagObjectIndex, roundTimeStart, state and the tag object list, and -1 in tagObjectIndex means no
 * round has begun.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Collision.CollisionTests;
using Lidgren.Network;
using PlainSight;

using AdvancedModelSystem;

namespace PlainSight
{
    /// <summary>
    /// Implements IRuleSet. The constructor must run after NetManager game info and the Level tag
    /// points are available, because it sizes the teams and builds one TagObject per tag point from
    /// them.
    /// </summary>
    public class HorseRuleset : IRuleSet
    {
        /// <summary>
        /// Values are sent as single bytes after the RuleUpdate operation code, so their numeric
        /// order is part of the network format. NextRound, Join, PlayerTag and UpdateTick only
        /// label messages. The state field itself is set only to Start, Pending or InProgress, or
        /// to the byte carried by the host's tick.
        /// </summary>
        private enum RoundState
        {
            Start = 0,          // 00    Server and Client
            Pending,            // 01    Server and Client
            InProgress,         // 02    Server and Client
            NextRound,          // 03    Client
            Join,               // 04    Server
            PlayerTag,          // 05    Server and Client
            UpdateTick,         // 06
        }

        private RoundState state;       // Current game state
        private PSTeam[] teams;         // [Team Color] For every team, a list of character indexes
        /// <summary>
        /// Fires the final-minute countdown messages. Its counters must be cleared between rounds
        /// so they can fire again.
        /// </summary>
        private BlingTimerManager m_blingTimerManager;
        /// <summary>
        /// Top-left point for the target score text, computed in LoadContent from the status box.
        /// </summary>
        private Vector2 m_scoreTextPosition;
        
        private ScoreBoard m_scoreBoard;

        /// <summary>
        /// Countdown or prompt text, rewritten each frame by IsRoundEnd and by the client state
        /// machine in Update.
        /// </summary>
        private string messageText;
        /// <summary>
        /// Set once the countdown drops below a minute, so the next return to a minute or more can
        /// be recognised as a new round.
        /// </summary>
        private bool m_reportMinuteLeft;

        // Separate store for tag objects which contain details of last victor, including score
        List<TagObject> tagObjects;

        /// <summary>
        /// FIFO of cloned rule-update messages. ReadRuleUpdate fills it, and HandleRuleUpdates
        /// drains it in arrival order on the next Update.
        /// </summary>
        private List<NetBuffer> m_ruleUpdateBuffer;

        /// <summary>
        /// Holds -1 before the first round and after Reset. Otherwise it indexes tagObjects and
        /// cycles through every entry, wrapping back to 0.
        /// </summary>
        int tagObjectIndex;             // Index of current game target in list, 0-1

        // Round count details
        byte roundTotal;                // No. of rounds, or 0 for infinite
        /// <summary>
        /// Compared with roundTotal only when roundTotal is nonzero, and incremented before the
        /// comparison. With roundTotal 3, the counts 1, 2 and 3 each start another round after the
        /// first, and count 4 starts none.
        /// </summary>
        byte roundCount;                // Round count

        // Round End details
        double roundTimeStart;          // Server time at round start
        /// <summary>
        /// Set to 120 in the constructor. IsRoundEnd and the five-second achievement window in
        /// ExplosionCompleted both measure against it.
        /// </summary>
        double roundTimeLength;         // Round length in seconds
        
        // Client update sync
        double tickStart;               // Time last sync tick was performed

        // Flag for new round
        bool nextRound;
        /// <summary>
        /// Stays false until PlayerJoined or a one-player LoadContent starts the first round. Reset
        /// leaves it unchanged.
        /// </summary>
        bool gameStarted;

        /// <summary>
        /// Seconds left in the round. IsRoundEnd computes it on the host, and clients copy it from
        /// the tick message.
        /// </summary>
        double roundTimeCurrent;        // [Temp value]

        /// <summary>
        /// Receive the out values of the sphere-mesh test in ExplosionCompleted.
        /// </summary>
        Vector3 normal1, normal2;
        float intersection;

        /// <summary>
        /// Counts ServerUpdate calls between power-up spawns, not seconds.
        /// </summary>
        int m_powerUpTimer;

        public ScoreBoard ScoreBoard
        {
            get { return m_scoreBoard; }
            set { m_scoreBoard = value; }
        }

        public PSTeam[] Teams
        {
            get { return teams; }
        }

        /// <summary>
        /// Server-Side constructor
        /// Called by server Start()
        /// </summary>
        public HorseRuleset()
        {
            currentScore = 0.0f;
            m_ruleUpdateBuffer = new List<NetBuffer>();

            m_blingTimerManager = new BlingTimerManager();

            // Team play gets one team per configured team. Otherwise each player slot gets its own
            // team, so a player index doubles as a team index.
            if (NetManager.Instance.GameInfo.TeamPlay)
                teams = new PSTeam[NetManager.Instance.GameInfo.NumberOfTeams];
            else
                teams = new PSTeam[NetManager.Instance.GameInfo.MaxPlayers];

            for(byte i = 0; i < teams.Length; ++i)
            {
                // Team colours come from the colour map by index. Free-for-all teams start white
                // because Update colours those players from their score instead.
                teams[i] = new PSTeam(NetManager.Instance.GameInfo.TeamPlay ? PSConstants.ColourMap[i].ToVector4() : Vector4.One);
            }
            
            tickStart = 0.0;
            
            tagObjects = new List<TagObject>();

            roundTimeLength = 120.0;

            // Server-side
            state = RoundState.Start;
            state = RoundState.Start;
            
            m_scoreBoard = new ScoreBoard();
            
            // Tag objects start inactive. ServerStartNewRound on the host, or LocalStartNewRound
            // on a client, activates one per round.
            for (ushort i = 0; i < Level.Instance.TagPoints.Length; i++)
            {
                TagObject temp = new TagObject(Level.Instance.TagPoints[i]);
                temp.Active = false;
                tagObjects.Add(temp);
            }

            // Passes 1 and the game's maximum score to PSScoring, which Update later asks for each
            // character's colour and scale.
            PSScoring.SetupScoring(1, NetManager.Instance.GameInfo.MaxScore);
        }

        /// <summary>
        /// Client Loader
        /// </summary>
        /// <param name="content"></param>
        public void LoadContent(ContentManager content)
        {            
            // The label width, including its trailing spaces, sizes the status box so the number
            // DrawUI appends after it fits.
            Vector2 tempRes = ScreenManager.TextFont.MeasureString("Target:   ");
            m_scoreTextPosition = GameplayScreen.Instance.UI.SetStatusBoxSize(3, (int)tempRes.X);
            // Nudges the text 2 pixels right and half a line down inside the box.
            m_scoreTextPosition.X += 2;
            m_scoreTextPosition.Y += ScreenManager.TextFont.LineSpacing * 0.5f;

            // Mostly used for debugging as the server usually starts the game
            if (NetManager.Instance.IsOnePlayerGame)
            {
                // Without a remote peer no PlayerJoined call arrives to start play, so the round
                // begins here.
                ServerStartNewRound();
                gameStarted = true;
            }
        }

        /// <summary>
        /// Returns the rule to its pre-round state without rebuilding teams. Scores, timers and the
        /// message queue are cleared, and tagObjectIndex goes to -1 so the next PlayerJoined starts
        /// a fresh round. The tag objects are recreated from the level so none stays active.
        /// </summary>
        public void Reset()
        {
            m_ruleUpdateBuffer.Clear();
            currentScore = 0.0f;
            state = RoundState.Start;
            roundTimeCurrent = 0.0;
            roundTimeStart = 0.0;
            messageText = "";
            tagObjectIndex = -1;
            tickStart = 0.0;

            for (byte i = 0; i < teams.Length; ++i)
            {
                teams[i].UnbankedScore = 0.0f;
                teams[i].BankedScore = 0.0f;
            }

            // Remove previous tag objects
            for (int i = tagObjects.Count - 1; i >= 0; --i)
            {
                tagObjects[i].Clear();
            }
            tagObjects.Clear();

            // Create new tag objects
            for (ushort i = 0; i < Level.Instance.TagPoints.Length; i++)
            {
                TagObject temp = new TagObject(Level.Instance.TagPoints[i]);
                temp.Active = false;
                tagObjects.Add(temp);
            }
        }

        /// <summary>
        /// Frees memory
        /// Called by Gameplay.Unload
        /// </summary>
        public void Unload()
        {
            // Team member lists are cleared and the array released. Update and GetTeamID index
            // teams directly, so neither may run after this.
            m_scoreBoard = null;
            if (teams != null)
            {
                for(byte i = 0; i < teams.Length; ++i)
                {
                    teams[i].TeamMembers.Clear();

                    teams[i] = null;
                }
                teams = null;
            }
        }

        /// <summary>
        /// Host-side join handling. If no round exists yet, the join starts one, which also
        /// broadcasts it. Otherwise the current round is resent to everyone so the newcomer can
        /// catch up.
        /// </summary>
        public void PlayerJoined(byte playerIndex)
        {
            // Send round information - round timer start, server time and tag position (tag id) / hi score
            // on round start, server sends update
            // probably easier to send "turn on object" command to client, which they can create from level data
            if (!gameStarted || tagObjectIndex < 0)
            {
                ServerStartNewRound();
                gameStarted = true;
            }
            else
            {
                SendRoundInfo();
            }
        }

        /// <summary>
        /// When at most one active character remains, the round is abandoned. The rule resets,
        /// every level power-up is switched off, and the server goes back to waiting for players.
        /// </summary>
        public void PlayerQuit(byte playerIndex)
        {
            // last man standing
            if (NetManager.Instance.ActiveCharacters <= 1)
            {
                // reset the rule
                Reset();
                
                // clear the powerups as they will never be turned off
                for (int i = Level.Instance.PowerUps.Length - 1; i >= 0; --i)
                {
                    Level.Instance.PowerUps[i].IsActive = false;
                }

                // can only be the single character left at this point
                CurrentGame.GameScreen.Server.SetRound(GameRoundStatus.WaitingForPlayers, 0, 0);
            }
        }

        public void ServerChangeTeam(byte playerIndex)
        {
            // done in gameplayscreen
        }

        public void ClientChangeTeam(byte playerIndex)
        {
            // ui feedback for local palyer
            // done in gameplayscreen
        }

        /// <summary>
        /// Writes the operation byte, Join, a double start time, a byte tag index, a byte holder
        /// team and a float holder score: 1+1+8+1+1+4 = 16 bytes, matching the initial buffer size.
        /// HandleRuleUpdates reads the fields back in the same order. tagObjectIndex must be at
        /// least 0 here, because it indexes tagObjects.
        /// </summary>
        public void SendRoundInfo()
        {
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(16);
            message.Write((byte)NetworkOperations.RuleUpdate);
            message.Write((byte)RoundState.Join);
            
            message.Write(roundTimeStart);
            message.Write((byte)tagObjectIndex);
            message.Write(tagObjects[tagObjectIndex].GetTeam());
            message.Write(tagObjects[tagObjectIndex].GetScore());

            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);
        }

        /// <summary>
        /// Host-only step, called from Update before queued messages are handled. It spawns
        /// power-ups, advances the round state machine and sends the once-a-second tick.
        /// </summary>
        private void ServerUpdate(float elapsedTime)
        {
            if (NetManager.Instance.GameInfo.NumberOfPlayers > 1)
            {
                m_powerUpTimer++;

                int maxMinutes = 60 * 120;
                // The spawn interval shrinks as players increase. With 4 players maxTime is 7200 /
                // 4 = 1800, so a power-up spawns on the 1801st call and the counter restarts.
                int maxTime = maxMinutes / NetManager.Instance.GameInfo.NumberOfPlayers;

                if (m_powerUpTimer > maxTime)
                {
                    CurrentGame.GameScreen.Server.SpawnPowerup();

                    m_powerUpTimer = 0;
                }
            }

            switch (state)
            {
                case RoundState.Start:  // Called when server has been start, or after next round param
                    {
                        // Update game state
                        tagObjectIndex = -1;
                        state = RoundState.Pending;

                        // Send update to clients
                        NetBuffer nwMessage = NetManager.Instance.Peer.CreateBuffer(sizeof(byte) * 2);
                        nwMessage.Write((byte)NetworkOperations.RuleUpdate);
                        nwMessage.Write((byte)RoundState.Start);
                        CurrentGame.GameScreen.Server.SendRuleUpdateToAll(nwMessage);
                    }
                    break;
                case RoundState.Pending:
                    messageText = "Get Ready...";

                    // Pending waits here on each update until gameStarted is set by the first
                    // join.
                    if (gameStarted)
                    {
                        ServerStartNewRound();
                    }
                    break;
                case RoundState.InProgress:
                    {
                        // Test Round Length
                        if (IsRoundEnd(elapsedTime) || hitMax)
                        {
                            hitMax = false;
                            // The current holder's team banks the pending score before
                            // ServerStartNewRound moves on to the next tag object.
                            DoSetScore(tagObjects[tagObjectIndex].GetTeam());

                            roundTimeStart = 0.0;

                            // if round size count is 0, keep going forever
                            if (roundTotal == 0)
                            {
                                ServerStartNewRound();
                            }
                            else
                            {
                                // increase round count and restart if round count is less than limit
                                roundCount++;
                                // Once roundCount exceeds roundTotal, no further round is started
                                // from here.
                                if (roundCount <= roundTotal)
                                {
                                    ServerStartNewRound();
                                }
                            }
                        }
                    }
                    break;
            }

            // update all clients with round state every second
            if (IsElapsed(tickStart, 1.0f))
            {
                SendClientUpdateTick();
                tickStart = ScreenManager.TotalTime;
            }
        }

        /// <summary>
        /// Writes the operation byte, UpdateTick, a double of seconds left and a byte state: 11
        /// bytes, matching the buffer size. Clients take both values over in ReceiveUpdateTick,
        /// which keeps their countdown and state in step with the host.
        /// </summary>
        private void SendClientUpdateTick()
        {
            NetBuffer nwMessage = NetManager.Instance.Peer.CreateBuffer((int)(sizeof(byte) * 3) + sizeof(double));
            nwMessage.Write((byte)NetworkOperations.RuleUpdate);
            nwMessage.Write((byte)RoundState.UpdateTick);

            nwMessage.Write(roundTimeCurrent);
            nwMessage.Write((byte)state);

            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(nwMessage);
        }

        /// <summary>
        /// Must read in the same order that SendClientUpdateTick writes.
        /// </summary>
        private void ReceiveUpdateTick(NetBuffer message)
        {
            roundTimeCurrent = message.ReadDouble();
            state = (RoundState)message.ReadByte();
        }

        /// <summary>
        /// Handles recieved rule updates from server
        /// </summary>
        private void HandleRuleUpdates()
        {
            // Handles every queued message, oldest first, and removes each one only after its
            // handler has read it. The first byte read is taken as the RoundState that every
            // sender writes after the RuleUpdate code.
            while (m_ruleUpdateBuffer.Count > 0)
            {
                NetBuffer nwMessage = m_ruleUpdateBuffer[0];
                RoundState t_state = (RoundState)nwMessage.ReadByte();
                switch (t_state)
                {
                    // Common states
                    case RoundState.Start:
                    case RoundState.Pending:
                    case RoundState.InProgress:
                        state = t_state;
                        break;

                    // New round start, reset stats, update total
                    case RoundState.NextRound:
                        // Before adopting the new round, the result of the previous tag is
                        // announced locally. A holder team of 255 means nobody held it.
                        if (tagObjectIndex >= 0)
                        {
                            if (tagObjects[tagObjectIndex].GetTeam() != 255)
                            {
                                // bingle got a point
                                if (tagObjects[tagObjectIndex].GetTeam() == GameplayScreen.Instance.LocalPlayer.TeamID)
                                {
                                    if (!CurrentGame.GameScreen.IsDedicatedServer)
                                    {
                                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "UWIN");
                                    }

                                    // Add 1 to statistic: LightenCap
                                    PSStatistics.Instance.IncrementCount(PSStatistics.Counts.LightenCap);
                                }
                                else
                                {
                                    if (!CurrentGame.GameScreen.IsDedicatedServer)
                                    {
                                        // other team got a point
                                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OWIN", 
                                            GameplayScreen.Instance.Characters[tagObjects[tagObjectIndex].GetTeam()].Name);
                                    }
                                }
                            }
                        }

                        // The host's start time and the new tag index follow the state byte, in
                        // the order ServerStartNewRound writes them.
                        roundTimeStart = nwMessage.ReadDouble();
                        tagObjectIndex = (int)nwMessage.ReadByte();

                        state = RoundState.InProgress;
                        // Update sees this flag and activates the new tag object through
                        // LocalStartNewRound.
                        nextRound = true;
                        break;

                    case RoundState.PlayerTag:
                        {
                            byte id = nwMessage.ReadByte();
                            float score = nwMessage.ReadFloat();

                            // change led by between bingle/orange
                            bool changeBling = tagObjects[tagObjectIndex].SetHiScore(id, score);
                            // The lead message appears only when SetHiScore returns true. The
                            // holder's name is looked up in Characters using the team id received.
                            if (changeBling)
                            {
                                if (id == GameplayScreen.Instance.LocalPlayer.TeamID)
                                {
                                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "ULEAD");
                                }
                                else
                                {
                                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OLEAD", 
                                        GameplayScreen.Instance.Characters[id].Name);
                                }
                            }
                            break;
                        }
                    
                    // new player joined, get round info time start, index, holder
                    case RoundState.Join:
                        // A joining client jumps straight to InProgress and restores the current
                        // holder and score on the indicated tag object.
                        state = RoundState.InProgress;

                        roundTimeStart = nwMessage.ReadDouble();
                        tagObjectIndex = nwMessage.ReadByte();
                        byte tempHolder = nwMessage.ReadByte();
                        float holderScore = nwMessage.ReadFloat();
                        tagObjects[tagObjectIndex].SetHiScore(tempHolder, holderScore);
                        break;

                    case RoundState.UpdateTick:
                        ReceiveUpdateTick(nwMessage);
                        break;
                }
                m_ruleUpdateBuffer.RemoveAt(0);
            }
        }

        /// <summary>
        /// Clones the buffer so it can still be read when HandleRuleUpdates runs later in Update.
        /// </summary>
        public void ReadRuleUpdate(NetBuffer message)
        {
            m_ruleUpdateBuffer.Add(NetBuffer.Clone(message));
        }

        /// <summary>
        /// Score earned by the latest tag. ExplosionCompleted sets it, and DoSetScore banks it to
        /// the holder's team at round end.
        /// </summary>
        float currentScore; // Temp score until round has ended

        /// <summary>
        /// Scratch targets for the per-character fade in Update.
        /// </summary>
        Vector4 colourTarget;
        float scaleTarget;

        /// <summary>
        /// Runs on every peer each frame: host logic first, then queued rule updates, so state
        /// changes from either are visible to the rest of this update.
        /// </summary>
        public void Update(float elapsedTime)
        {
            if (NetManager.Instance.IsHosting)
            {
                ServerUpdate(elapsedTime);
            }
            HandleRuleUpdates();

            // Fade colours and scales to new targets, colour/scale dependent on local player score
            for (byte i = 0; i < teams.Length; ++i)
            {
                for (byte j = 0; j < teams[i].TeamMembers.Count; ++j)
                {
                    // Stealth overrides both targets, giving fully transparent black at half
                    // scale.
                    if (CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].CurrentState.ActivePowerUp == PowerUpType.Stealth)
                    {
                        colourTarget = Vector4.Zero;
                        scaleTarget = 0.5f;
                    }
                    else
                    {
                        // Free-for-all players are coloured by their own unbanked score, and team
                        // players by their team colour. Scale follows unbanked score in both
                        // cases.
                        if (!NetManager.Instance.GameInfo.TeamPlay)
                        {
                            colourTarget = PSScoring.GetColor(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                        }
                        else
                        {
                            colourTarget = teams[i].TeamColour;
                        }

                        scaleTarget = PSScoring.GetScale(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                    }

                    if (CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Colour != colourTarget)
                    {
                        // Lerping with elapsedTime as the amount closes a share of the remaining
                        // gap each frame. At 0.016 seconds per frame that is about 1.6 percent, so
                        // values ease towards the target instead of jumping.
                        CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Colour =
                            Vector4.Lerp(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Colour, 
                            colourTarget, elapsedTime);
                    }
                    if (CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Scale != scaleTarget)
                    {
                        CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Scale =
                            MathHelper.Lerp(CurrentGame.GameScreen.Characters[teams[i].TeamMembers[j]].Scale,
                            scaleTarget, elapsedTime);
                    }

                }
            }

            switch (state)
            {
                // Every peer passes through Start once. The prompt shows only when more than one
                // character is active and the peer is not a dedicated server. The state then moves
                // to Pending to wait for the round to begin.
                case RoundState.Start:
                    messageText = "Get Ready...";

                    if (NetManager.Instance.ActiveCharacters > 1 && !CurrentGame.GameScreen.IsDedicatedServer)
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "PREP");
                    }

                    state = RoundState.Pending;
                    break;

                case RoundState.InProgress:
                    // With 75.4 seconds left, minutes is 1 and seconds is 15, shown as 1:15.
                    int minutes = (int)(roundTimeCurrent / 60);
                    int seconds = (int)roundTimeCurrent - (minutes * 60);

                    messageText = minutes + ":" + seconds.ToString("00");

                    if (!CurrentGame.GameScreen.IsDedicatedServer)
                    {
                        // In the last minute the remaining seconds feed the countdown counters,
                        // and each counter fires once.
                        if (minutes < 1)
                        {
                            m_blingTimerManager.Update(seconds);
                            if (!m_reportMinuteLeft)
                            {
                                m_reportMinuteLeft = true;
                            }
                        }

                        // Minutes going back to 1 or more after the last minute means a new round
                        // has begun. A delayed message fires and the counters are rearmed.
                        if (minutes >= 1 && m_reportMinuteLeft)
                        {
                            m_reportMinuteLeft = false;
                            GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kDelayedMessage, "NUTRG");
                            m_blingTimerManager.Clear();
                        }
                    }

                    // Mirrors the server's round counting so this peer activates its own copy of
                    // the new tag object.
                    if (nextRound)
                    {
                        roundTimeStart = 0;
                        m_reportMinuteLeft = false;
                        // round counting reset
                        if (roundTotal == 0)
                        {
                            LocalStartNewRound();
                        }
                        else
                        {
                            roundCount++;
                            if (roundCount <= roundTotal)
                            {
                                LocalStartNewRound();
                            }
                        }
                    }
                    break;
            }

            UpdateGlowingMeshes(elapsedTime);
        }

        /// <summary>
        /// Phase in radians for the glow pulse in UpdateGlowingMeshes. It is reset to 0 at each
        /// round start.
        /// </summary>
        float alpha; // for fade code ->

        /// <summary>
        /// Adds currentScore to the banked score in the top state of each non-null server player on
        /// the given team. It then zeroes currentScore so the same points cannot be banked twice.
        /// </summary>
        void DoSetScore(byte team)
        {
            // bank the score
            PSCharacterState cur;

            foreach (PSServerCharacter player in CurrentGame.GameScreen.Server.Players)
            {
                if (player != null && player.TeamID == team)
                {
                    cur = player.StateStack.PeekState();
                    cur.BankedScore += currentScore;
                }
            }
            currentScore = 0.0f;
        }

        /// <summary>
        /// Host-only. As a side effect it refreshes roundTimeCurrent and the countdown text, then
        /// reports whether more than roundTimeLength seconds have passed since the round began. A
        /// 120-second round started at time 10 reports true after time 130.
        /// </summary>
        private bool IsRoundEnd(float elapsedTime)
        {
            roundTimeCurrent = roundTimeLength - (ScreenManager.TotalTime - roundTimeStart);

            int minutes = (int)(roundTimeCurrent / 60);
            int seconds = (int)roundTimeCurrent - (minutes * 60);
            messageText = minutes + ":" + seconds.ToString("00");

            return IsElapsed(roundTimeStart, roundTimeLength);
        }

        /// <summary>
        /// Uses strictly greater than, so exactly the given number of seconds is not yet enough.
        /// </summary>
        private bool IsElapsed(double startTime, double elapsed)
        {
            if ((ScreenManager.TotalTime - startTime) > elapsed)
                return true;
            return false;
        }

        // If possible, server-only
        private void ServerStartNewRound()
        {
            // A non-dedicated host first announces the previous tag's result. The index then
            // advances and wraps: with three tag objects, 2 becomes 0, and -1 also becomes 0. The
            // new tag is activated, its start time stamped, NextRound broadcast, and the host's
            // state set to InProgress.
            if (tagObjectIndex >= 0)
            {
                tagObjects[tagObjectIndex].Clear();

                if (!CurrentGame.GameScreen.IsDedicatedServer)
                {
                    if (tagObjects[tagObjectIndex].GetTeam() != 255)
                    {
                        // bingle got a point
                        if (tagObjects[tagObjectIndex].GetTeam() == GameplayScreen.Instance.LocalPlayer.TeamID)
                        {
                            GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "UWIN");

                            // Add 1 to statistic: LightenCap
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.LightenCap);
                        }
                        else
                        {
                            // other team got a point
                            GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OWIN",
                                GameplayScreen.Instance.Characters[tagObjects[tagObjectIndex].GetTeam()].Name);
                        }
                    }
                }
            }

            // Pick next object
            if (tagObjectIndex < tagObjects.Count - 1)
                ++tagObjectIndex;
            else
                tagObjectIndex = 0;

            // Enable object trigger updates
            tagObjects[tagObjectIndex].Active = true;

            // Update time/current object
            roundTimeStart = ScreenManager.TotalTime;

            // Writes the operation byte, NextRound, a double start time and a byte index: 11
            // bytes.
            NetBuffer nwMessage = NetManager.Instance.Peer.CreateBuffer((int)(sizeof(byte) * 3) + sizeof(double));
            nwMessage.Write((byte)NetworkOperations.RuleUpdate);
            nwMessage.Write((byte)RoundState.NextRound);

            nwMessage.Write(roundTimeStart);
            nwMessage.Write((byte)tagObjectIndex);

            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(nwMessage);

            // Update server state
            state = RoundState.InProgress;

            alpha = 0;
        }

        /// <summary>
        /// Client counterpart of ServerStartNewRound. It uses the index already received in the
        /// NextRound message and clears the nextRound flag so this runs once per round.
        /// </summary>
        private void LocalStartNewRound()
        {
            nextRound = false;
            alpha = 0;

            tagObjects[tagObjectIndex].Clear();
            tagObjects[tagObjectIndex].Active = true;
        }

        /// <summary>
        /// Pulses the glow of every mesh part belonging to the current tag object and lets all
        /// other parts fade. Nothing happens before the first round.
        /// </summary>
        public void UpdateGlowingMeshes(float elapsedTime)
        {
            if (tagObjectIndex == -1)
            {
                return;
            }

             for (int i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; i++)
            {
                if (Level.Instance.MeshPartOctree.MeshParts[i].MeshID == tagObjects[tagObjectIndex].MeshID)
                {
                    Level.Instance.MeshPartOctree.MeshParts[i].CharactersInContact = 1;

                    Color tempColor = new Color(tagObjects[tagObjectIndex].GetColour());
                    // The sine keeps alpha between 0.3 and 0.9 of full, so the byte ranges from 76
                    // to 229 and the tag never goes fully dark or fully opaque.
                    tempColor.A = (byte)((Math.Sin(alpha) * 0.3f + 0.6f) * 255);
                    alpha += elapsedTime;	// Seems to work ok for ~moderately smooth fading

                    Level.Instance.MeshPartOctree.MeshParts[i].SetGlowColour(tempColor.ToVector4());
                }
                else
                {
                    Level.Instance.MeshPartOctree.MeshParts[i].Fade(elapsedTime);
                }
            }
        }

        /// <summary>
        /// In free-for-all each player is its own team, so the player id is the team id. In team
        /// play an existing membership is returned; otherwise the player joins the smallest team.
        /// With member counts 2, 1, 1 the strict comparison picks team 1, the lowest index among
        /// ties.
        /// </summary>
        public Byte GetTeamID(Byte playerID)
        {
            if (!NetManager.Instance.GameInfo.TeamPlay)
            {
                teams[playerID].AddMember(playerID);
                return playerID;
            }
            else
            {
                // A player already on a team keeps that team instead of being added again.
                if (Teams[0].TeamMembers.Contains(playerID))
                {
                    return 0;
                }

                if (Teams[1].TeamMembers.Contains(playerID))
                {
                    return 1;
                }

                for (byte i = 2; i < teams.Length; i++)
                {
                    if (teams[i].TeamMembers.Contains(playerID))
                        return i;
                }

                int min = int.MaxValue;
                byte index = 255;

                // check count
                for (byte i = 0; i < teams.Length; ++i)
                {
                    if (teams[i].TeamMembers.Count < min)
                    {
                        min = teams[i].TeamMembers.Count;
                        index = i;
                    }
                }
                teams[index].AddMember(playerID);
                return index;
            }
        }

        /// <summary>
        /// Credits the attacker first. Unless the victim's current state carries the Dead action
        /// flag, the victim is then launched along the attacker's scaled velocity, passed through
        /// Global.SafeNormalise, and put into a jump.
        /// </summary>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            attacker.AttackSuccess(victim, 1.0f, true);

            PSCharacterState cur_victim = victim.StateStack.PeekState();
            bool bounceAttackActive = ActionStateHelper.Test(cur_victim.Actions, ActionStates.Dead);

            if(!bounceAttackActive)
            {
                Vector3 hitVelocity = attacker.CurrentFrameState.Velocity * attacker.Character.Scale;
                Vector3 normVelocity = Global.SafeNormalise(hitVelocity);

                victim.SetVelocity(normVelocity);
                victim.SetActive(ActionStates.Jump);
            }
        }

        /// <summary>
        /// Kills each enemy at most once per detonation. The victim list built here also multiplies
        /// the tag score in ExplosionCompleted.
        /// </summary>
        public Boolean ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            if (victim.TeamID != detonator.TeamID && !detonator.DetonationVictims.Contains(victim))
            {
                detonator.DetonationVictims.Add(victim);
                victim.Die();

                return true;        // True submits a chain kill
            }
            return false;
        }

        /// <summary>
        /// Host-side end of an explosion. A sphere of the explosion size, centred on the
        /// detonator's outer collision sphere, is tested against the current tag's mesh parts. A
        /// hit may take the tag, and the detonator dies afterwards in every case.
        /// </summary>
        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            // Did the tag get hit?
            CollisionSphere cs = new CollisionSphere(detonator.CurrentFrameState.ExplosionSize(), detonator.Character.OuterCollisionSphere.CurrentWorld);

            for (int i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; i++)
            {
                if (Level.Instance.MeshPartOctree.MeshParts[i].MeshID == tagObjects[tagObjectIndex].MeshID)
                {
                    // A test result of 1 counts as a hit. Only the first hit part is scored,
                    // because both exits below break out of the loop.
                    if (SphereMeshCollisionTester.Singleton.TestCollision(
                        cs, Level.Instance.MeshPartOctree.MeshParts[i].CollisionShapes[0],
                        out normal1, out normal2, out intersection) == 1)
                    {
                        bool allowAchievement = false;

                        // Allow achievements unless bingle is holding the tag at 1 and someone else steals it and does PU+R at 1
                        
                        float t_tagScore = tagObjects[tagObjectIndex].GetScore();
                        if (t_tagScore > 1.0f)
                        {
                            // if this is true, the character that previously held the tag had a score of 1
                            allowAchievement = true;
                        }
                        
                        // When SetHiScore reports true, the pending score is recomputed and all
                        // clients receive a PlayerTag message.
                        if (tagObjects[tagObjectIndex].SetHiScore(detonator.Character.TeamID,
                            detonator.CurrentFrameState.UnbankedScore))
                        {
                            if (allowAchievement)
                            {
                                CurrentGame.GameScreen.Server.SendAchievementToClient(detonator.Character.PlayerIndex, EAchievements.ACH_LU_RETAG);
                            }

                            // Score is (unbanked - 1) × (victims + 1) × chain multiplier. Unbanked
                            // 3, 2 victims and multiplier 1.5 give 2 × 3 × 1.5 = 9.
                            currentScore = ((detonator.CurrentFrameState.UnbankedScore - 1.0f) * (detonator.DetonationVictims.Count + 1) * detonator.ChainKillMultiplier);

                            // send out tag info
                            NetBuffer msg = NetManager.Instance.Peer.CreateBuffer((sizeof(byte) * 3) + sizeof(float));
                            // Writes the operation byte, PlayerTag, a byte team and a float score:
                            // 7 bytes, matching the buffer size.
                            msg.Write((byte)NetworkOperations.RuleUpdate);
                            msg.Write((byte)RoundState.PlayerTag);
                            msg.Write(detonator.Character.TeamID);
                            msg.Write(detonator.CurrentFrameState.UnbankedScore);
                            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);

                            if (!CurrentGame.GameScreen.IsDedicatedServer)
                            {
                                if (detonator.Character.TeamID == GameplayScreen.Instance.LocalPlayer.TeamID)
                                {
                                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "ULEAD");
                                }
                                else
                                {
                                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OLEAD",
                                        GameplayScreen.Instance.Characters[detonator.Character.TeamID].Name);
                                }
                            }
                        }
                        
                        // Only a detonator whose unbanked score exactly equals the game's maximum
                        // goes on to end the round.
                        if (NetManager.Instance.GameInfo.MaxScore != detonator.CurrentFrameState.UnbankedScore)
                        {
                            break;
                        }

                        // Seconds left, computed as in IsRoundEnd. A value between 4.5 and 5.5
                        // earns the last-seconds achievement.
                        float strokeTime = (float)(roundTimeLength - (ScreenManager.TotalTime - roundTimeStart)); ;
                        if (strokeTime < 5.5f && strokeTime > 4.5f)
                        {
                            CurrentGame.GameScreen.Server.SendAchievementToClient(detonator.PlayerIndex, EAchievements.ACH_LU_5SEC_TAG);
                        }
                        
                        // We have a winner - this round is over
                        hitMax = true;
                        break;
                    }
                }
            }

            detonator.Die();
        }

        /// <summary>
        /// Set when the tag is taken at the maximum score. ServerUpdate ends the round on its next
        /// InProgress step and clears the flag.
        /// </summary>
        bool hitMax = false;


        public Boolean PlayerTriggerHit(int triggerNo)
        {
            return false;
        }

        public Boolean IsGameLeader(Byte playerID, Byte teamID)
        {
            return false;
        }

        /// <summary>
        /// True when the given team holds the current tag. The player id is not used.
        /// </summary>
        public Boolean IsRoundLeader(Byte playerID, Byte teamID)
        {
            if (tagObjectIndex < 0)
                return false;

            if (tagObjects[tagObjectIndex] != null)
            {
                if (tagObjects[tagObjectIndex].GetTeam() == teamID)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Returns 0 before any round; otherwise the current tag's score, which DrawUI shows as the
        /// target.
        /// </summary>
        internal float GetCurrentHighestTag()
        {
            if (tagObjectIndex < 0)
                return 0.0f;
            else
                return tagObjects[tagObjectIndex].GetScore();
        }

        public void PickUpPowerup(Byte playerID, Byte powerUpID)
        {
            CurrentGame.GameScreen.Server.PickupPowerup(playerID, powerUpID);
        }

        public void DrawUI()
        {
            // Draw the text information window
            GameplayScreen.Instance.UI.DrawStatusBox();

            // Draw
            string tempString = "Target: " + GetCurrentHighestTag();
            // Drawn at the position LoadContent placed inside the status box.
            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, tempString, m_scoreTextPosition, Color.White);
        }

        public Boolean AllowPerks
        {
            get
            {
                return true;
            }
        }

        public void DrawScores()
        {
            m_scoreBoard.Draw();
        }

        public void DrawObjects(ref Effect effect)
        {
        }

        public void SpecialCollision(PSCharacter player)
        {
        }

        public bool AreCharacterPerksDisabled(Byte playerID)
        {
            return false;
        }

        /// <summary>
        /// Fires once when the countdown reaches its second, then stays silent until Clear rearms
        /// it.
        /// </summary>
        private class BlingTimerCounter
        {
            public int m_second;
            private bool m_blinged;
            public string m_message;

            public BlingTimerCounter(int second, string message)
            {
                m_second = second;
                m_blinged = false;
                m_message = message;
            }

            public void Clear()
            {
                m_blinged = false;
            }

            public bool TestTimer(int second)
            {
                if (second == m_second && !m_blinged)
                {
                    m_blinged = true;
                    return true;
                }
                 return false;
            }
        }

        /// <summary>
        /// Countdown messages for the final minute: at 59, 30 and 10 seconds, then every second
        /// down to 0.
        /// </summary>
        private class BlingTimerManager
        {
            private List<BlingTimerCounter> m_counters;

            public BlingTimerManager()
            {
                m_counters = new List<BlingTimerCounter>();

                m_counters.Add(new BlingTimerCounter(59, "LUOneMinuteleft"));
                m_counters.Add(new BlingTimerCounter(30, "LUSecondsLeft"));
                m_counters.Add(new BlingTimerCounter(10, "LUSecondsLeft"));
                m_counters.Add(new BlingTimerCounter(9,  "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(8, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(7, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(6, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(5, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(4, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(3, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(2, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(1, "LUTimeLeft"));
                m_counters.Add(new BlingTimerCounter(0, "LUTimeUp"));
            }

            public void Clear()
            {
                for (int i = 0; i < m_counters.Count; ++i)
                {
                    m_counters[i].Clear();
                }
            }

            /// <summary>
            /// Each counter holds a different second, so at most one message fires per call. A null
            /// message is sent as an empty string, together with the counter's second.
            /// </summary>
            public void Update(int seconds)
            {
                for (int i = 0; i < m_counters.Count; ++i)
                {
                    if (m_counters[i].TestTimer(seconds))
                    {
                        string t_message = m_counters[i].m_message ?? "";
                        int t_second = m_counters[i].m_second;

                        if (!CurrentGame.GameScreen.IsDedicatedServer)
                        {
                            GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, t_message, t_second);
                        }
                    }
                }
            }
        }
    }
}
