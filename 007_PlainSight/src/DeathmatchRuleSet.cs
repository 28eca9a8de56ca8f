/*
 * Runs the deathmatch rules, shared by host and clients: it owns the team array, moves players
 * between paired teams, scores detonations, and tints, scales and glows characters each frame. In
 * team play the host keeps paired teams balanced through TeamChange and tells clients with
 * rule-update messages. Clients queue those messages through ReadRuleUpdate, and Update applies
 * them through HandleRuleUpdates before shading anyone. Scores come in from the server characters:
 * ExplosionCollision gathers victims, and ExplosionCompleted banks the score and sends team
 * totals. Most methods read the global NetManager, CurrentGame and GameplayScreen singletons, so
 * the game info must exist before this class is built.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using FenmeNia.Entities;
using FenmeNia;
using Lidgren.Network;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
#endregion

namespace PlainSight
{
    public class DeathmatchRuleSet : IRuleSet
    {

        /// <summary>
        /// The values are cast to byte and written as the second byte of a rule update
        /// (TeamScoreUpdate is 0, TeamChange is 1), so reordering them changes what the other peers
        /// read.
        /// </summary>
        private enum DMMessage
        {
            TeamScoreUpdate,
            TeamChange
        }

        /// <summary>
        /// In team play these are the configured teams; otherwise there is one entry per player
        /// slot, and GetTeamID gives each player the team whose index equals its player index.
        /// </summary>
        private PSTeam[] m_teams;
        private int m_powerUpTimer;
        /// <summary>
        /// Scratch values that Update overwrites for each character in turn; nothing reads them
        /// outside that loop.
        /// </summary>
        private Vector4 colourTarget;
        private float scaleTarget;
        /// <summary>
        /// Cloned rule-update messages waiting to be applied; ReadRuleUpdate appends to it and
        /// HandleRuleUpdates drains it from the front, in arrival order.
        /// </summary>
        private List<NetBuffer> m_ruleUpdateBuffer;
        private ScoreBoard m_scoreBoard;
        public PSTeam[] Teams
        {
            get { return m_teams; }
        }

        public ScoreBoard ScoreBoard
        {
            get { return m_scoreBoard; }
            set { m_scoreBoard = value; }
        }

        public DeathmatchRuleSet()
        {
            // Team count and colours come from the current game info. Team play uses the
            // configured team count and ColourMap colours by index; free-for-all uses MaxPlayers
            // teams, all starting at Vector4.One.
            m_ruleUpdateBuffer = new List<NetBuffer>();
            // Initialise the teams for deathmatch
            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                // Two or four teams
                m_teams = new PSTeam[NetManager.Instance.GameInfo.NumberOfTeams];
            }
            else
            {
                // Up to eight teams
                m_teams = new PSTeam[NetManager.Instance.GameInfo.MaxPlayers];
            }

            for (byte i = 0; i < m_teams.Length; i++)
            {
                m_teams[i] = new PSTeam(NetManager.Instance.GameInfo.TeamPlay ? PSConstants.ColourMap[i].ToVector4() : Vector4.One);
            }

            m_scoreBoard = new ScoreBoard();

            m_powerUpTimer = 0;

            // Passes the game's MaxScore to PSScoring, whose GetColor and GetScale later drive the
            // per-character shading in Update.
            PSScoring.SetupScoring(1, NetManager.Instance.GameInfo.MaxScore);
        }

        public void LoadContent(ContentManager content)
        {
        }

        public void Reset()
        {
            // Drops queued rule updates and zeroes team scores but keeps team memberships, so
            // players stay on their teams across a reset.
            m_ruleUpdateBuffer.Clear();
            m_powerUpTimer = 0;

            for (byte i = 0; i < m_teams.Length; i++)
            {
                m_teams[i].UnbankedScore = 0;
                m_teams[i].BankedScore = 0;
            }

        }

        public void Unload()
        {
            // Clears each team's member list before dropping the array; the null check lets Unload
            // run twice.
            m_scoreBoard = null;

            if (m_teams != null)
            {
                for (byte i = 0; i < m_teams.Length; i++)
                {
                    m_teams[i].TeamMembers.Clear();
                    m_teams[i] = null;
                }
                m_teams = null;
            }
        }

        public void PlayerJoined(byte playerIndex)
        {
            // Teams are paired by XOR with 1 (0 with 1, 2 with 3). If the joiner makes its team
            // larger than its partner, the oldest queued change request on that team is carried
            // out.
            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                int teamID = CurrentGame.GameScreen.Characters[playerIndex].TeamID;

                if (m_teams[teamID].TeamMembers.Count > m_teams[teamID ^ 1].TeamMembers.Count)
                {
                    // Someone wants to change - they should change now
                    if (m_teams[teamID].TeamChangeRequests.Count > 0)
                    {
                        byte id = m_teams[teamID].TeamChangeRequests.Dequeue();
                        TeamChange(id);
                    }
                }
            }
        }

        public void PlayerQuit(byte playerIndex)
        {
            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                // Reads the leaving player's team, which is still set. If that team is now smaller
                // than its partner, the oldest pending request from the partner team is carried
                // out to fill the gap.
                byte teamID = CurrentGame.GameScreen.Characters[playerIndex].TeamID;

                if (m_teams[(teamID)].TeamMembers.Count < m_teams[teamID ^ 1].TeamMembers.Count)
                {
                    // Someone wants to change - they should change now
                    if (m_teams[(teamID) ^ 1].TeamChangeRequests.Count > 0)
                    {
                        byte id = m_teams[(teamID) ^ 1].TeamChangeRequests.Dequeue();
                        TeamChange(id);
                    }
                }

                // Balances teams 0 and 1 when their sizes differ by two or more, calling
                // TeamChange once per step of diff on the larger team.
                int diff = m_teams[0].TeamMembers.Count - m_teams[1].TeamMembers.Count;
                if (diff >= 2)
                {
                    for (; diff >= 2; diff--)
                    {
                        TeamChange(m_teams[0].TeamMembers[0]);
                    }
                }
                else if (diff <= -2)
                {
                    for (; diff <= -2; diff++)
                    {
                        TeamChange(m_teams[1].TeamMembers[1]);
                    }
                }
            }

            // If no players are left, reset rule set
            if (NetManager.Instance.ActiveCharacters <= 1)
            {
                Reset();

                // Once at most one active character is left, every power-up is switched off and
                // the server goes back to waiting for players.
                for (int i = Level.Instance.PowerUps.Length - 1; i >= 0; i--)
                    Level.Instance.PowerUps[i].IsActive = false;

                CurrentGame.GameScreen.Server.SetRound(GameRoundStatus.WaitingForPlayers, 0, 0);
            }
        }

        public void ServerChangeTeam(byte playerIndex)
        {
            // The request is granted at once if the requester's team is larger than its partner.
            // It is swapped with the oldest requester on the partner team if one is waiting.
            // Otherwise it is queued, at most once per player.
            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                int teamID = CurrentGame.GameScreen.Characters[playerIndex].TeamID;

                if (m_teams[teamID].TeamMembers.Count > m_teams[teamID ^ 1].TeamMembers.Count)
                {
                    TeamChange(playerIndex);
                }
                else if (m_teams[teamID ^ 1].TeamChangeRequests.Count > 0)
                {
                    // The requester moves first and the queued partner second, so team sizes end
                    // up as they were.
                    TeamChange(playerIndex);
                    byte id = m_teams[teamID ^ 1].TeamChangeRequests.Dequeue();
                    TeamChange(id);
                }
                else
                {
                    if (!m_teams[teamID].TeamChangeRequests.Contains(playerIndex))
                    {
                        m_teams[teamID].TeamChangeRequests.Enqueue(playerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Host side of a team move: kills the player, moves them to the XOR partner team, updates
        /// their TeamID and then tells the clients. The target is found from the current TeamID, so
        /// a second call moves the player back.
        /// </summary>
        private void TeamChange(byte playerIndex)
        {
            CurrentGame.GameScreen.Server.Players[playerIndex].Die();
            byte currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            m_teams[currentTeam ^ 1].AddMember(playerIndex);
            m_teams[currentTeam].RemoveMember(playerIndex);
            CurrentGame.GameScreen.Characters[playerIndex].TeamID = (byte)(currentTeam ^ 1);

            // A dedicated server skips the local ranking display, which exists only where there is
            // a GameplayScreen.
            if (!CurrentGame.GameScreen.IsDedicatedServer)
                GameplayScreen.Instance.Ranking.ChangeTeam(playerIndex, currentTeam, CurrentGame.GameScreen.Characters[playerIndex].TeamID);

            // Inform the clients
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer();
            // Wire layout: operation byte, DMMessage byte, player index. HandleRuleUpdates reads
            // the last two in that order.
            message.Write((byte)NetworkOperations.RuleUpdate);
            message.Write((byte)DMMessage.TeamChange);
            message.Write(playerIndex);
            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);
            
            if(CurrentGame.GameScreen.Chat != null)
                CurrentGame.GameScreen.Chat.ReceiveChatMessage(255, CurrentGame.GameScreen.Characters[playerIndex].Name + " has switched teams");
        }

        /// <summary>
        /// Client copy of TeamChange without the kill or the broadcast. It too flips relative to
        /// the current TeamID, so each received TeamChange message must be applied exactly once.
        /// Unlike the host path it calls Ranking and Chat without a null or dedicated check.
        /// </summary>
        public void ClientChangeTeam(byte playerIndex)
        {
            byte currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;

            // Adopt the changes
            m_teams[currentTeam ^ 1].AddMember(playerIndex);
            m_teams[currentTeam].RemoveMember(playerIndex);
            CurrentGame.GameScreen.Characters[playerIndex].TeamID = (byte)(currentTeam ^ 1);

            GameplayScreen.Instance.Ranking.ChangeTeam(playerIndex, currentTeam, CurrentGame.GameScreen.Characters[playerIndex].TeamID);
            CurrentGame.GameScreen.Chat.ReceiveChatMessage(255, CurrentGame.GameScreen.Characters[playerIndex].Name + " has switched teams");
        }

        /// <summary>
        /// Counts Update calls, not seconds, so power-up timing follows frame rate. For example,
        /// with 4 players the interval is 7200 / 4 = 1800 calls, and the spawn happens on call
        /// 1801. With one player or none, nothing spawns.
        /// </summary>
        public void ServerUpdate(float elapsedTime)
        {
            if (NetManager.Instance.GameInfo.NumberOfPlayers > 1)
            {
                m_powerUpTimer++;
                int powerUpTime = 7200 / NetManager.Instance.GameInfo.NumberOfPlayers;

                // Drop power ups in, more power ups for more players
                if (m_powerUpTimer > powerUpTime)
                {
                    CurrentGame.GameScreen.Server.SpawnPowerup();
                    m_powerUpTimer = 0;
                }
            }
        }

        /// <summary>
        /// Hosting peers run the server logic first. Every peer then applies queued rule updates,
        /// shades team members and updates level glow.
        /// </summary>
        public void Update(float elapsedTime)
        {

            if (NetManager.Instance.IsHosting)
            {
                ServerUpdate(elapsedTime);


            }

            // Pending team changes are applied before shading, so this frame's loop already sees
            // the new memberships and team colours.
            HandleRuleUpdates();

            // Shade all the characters
            for (byte i = 0; i < m_teams.Length; i++)
            {
                // Walks team members rather than all characters. A player who is in no team's
                // member list is not shaded.
                for (byte j = 0; j < m_teams[i].TeamMembers.Count; j++)
                {
                    // Check if they are exploding first
                    if (!CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].TestActionState(ActionStates.Detonate))
                    {

                        // Stealth gives a zero colour target and half scale. Otherwise scale
                        // follows unbanked score, and colour follows unbanked score in
                        // free-for-all or the team colour in team play.
                        if (CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].CurrentState.ActivePowerUp == PowerUpType.Stealth)
                        {
                            colourTarget = Vector4.Zero;
                            scaleTarget = 0.5f;
                        }
                        else
                        {
                            if (!NetManager.Instance.GameInfo.TeamPlay)
                            {
                                colourTarget = PSScoring.GetColor(CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                            }
                            else
                            {
                                colourTarget = m_teams[i].TeamColour;
                            }

                            scaleTarget = PSScoring.GetScale(CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                        }

                        if (CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Colour != colourTarget)
                        {
                            // Lerp by elapsedTime closes that fraction of the remaining gap each
                            // frame. For example, 0.016 seconds moves the colour 1.6% of the way,
                            // so it eases toward the target instead of snapping.
                            CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Colour = Vector4.Lerp(CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Colour, colourTarget, elapsedTime);
                        }
                        if (CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Scale != scaleTarget)
                        {
                            CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].UpdateScale(scaleTarget, elapsedTime);
                        }
                        // Runs for every member that is not detonating, even when colour and scale
                        // already match their targets.
                        CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].UpdateScaleFlash();

                    }
                }
            }

            UpdateGlowingMeshes(elapsedTime);

        }

        /// <summary>
        /// Applies the glow effects to the mesh parts
        /// </summary>
        /// <param name="elapsedTime"></param>
        public void UpdateGlowingMeshes(float elapsedTime)
        {

            // Each character touching a valid mesh part (not -1 and inside the octree's part
            // array) pushes its current colour onto that part. The second loop then advances the
            // glow of every part, touched or not.
            for (byte i = 0; i < CurrentGame.GameScreen.Characters.Length; i++)
            {
                // Make The level glow
                if (CurrentGame.GameScreen.Characters[i].contactMeshPart != -1 &&
                    CurrentGame.GameScreen.Characters[i].contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
                {
                    Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[i].contactMeshPart].ApplyGlow(CurrentGame.GameScreen.Characters[i].Colour);
                }
            }
            for (int i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; i++)
            {
                Level.Instance.MeshPartOctree.MeshParts[i].UpdateGlow(elapsedTime);
            }

        }

        /// <summary>
        /// Free-for-all always maps a player to the team at its own index and adds it there on
        /// every call. Team play returns any existing membership, checking teams 0 and 1 first.
        /// Only a player on no team is added, and it goes to the team with the fewest members.
        /// </summary>
        public byte GetTeamID(byte playerID)
        {
            if (NetManager.Instance.GameInfo.TeamPlay == false)
            {
                m_teams[playerID].AddMember(playerID);
                return playerID;
            }
            else
            {
                if (Teams[0].TeamMembers.Contains(playerID))
                {
                    return 0;
                }
                else if (Teams[1].TeamMembers.Contains(playerID))
                {
                    return 1;
                }
                else
                {
                    for (byte i = 2; i < m_teams.Length; i++)
                    {
                        if (m_teams[i].TeamMembers.Contains(playerID))
                            return i;
                    }

                    // The strict less-than sends ties to the lowest index. For example, member
                    // counts [3, 2, 2, 3] give team 1.
                    int minValue = int.MaxValue;
                    byte index = 255;
                    for (byte i = 0; i < m_teams.Length; i++)
                    {
                        if (m_teams[i].TeamMembers.Count < minValue)
                        {
                            minValue = m_teams[i].TeamMembers.Count;
                            index = i;
                        }
                    }

                    m_teams[index].AddMember(playerID);

                    return index;
                }
            }
        }

        /// <summary>
        /// Unless the victim's top state is blocking, the victim is knocked in the direction of the
        /// attacker's velocity, scaled by the attacker's size, and put into a jump.
        /// </summary>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            attacker.AttackSuccess(victim, 1.0f, true);

            PSCharacterState state = victim.StateStack.PeekState();

            if (!ActionStateHelper.Test(state.Actions, ActionStates.Block))
            {
                victim.SetVelocity(Global.SafeNormalise(attacker.CurrentFrameState.Velocity) * attacker.Character.Scale);
                victim.SetActive(ActionStates.Jump);
            }
        }

        /// <summary>
        /// Each victim is handled only once per detonation and gives true the first time. Only
        /// victims on another team are added to DetonationVictims, which later multiplies the
        /// banked score.
        /// </summary>
        public bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            if (detonator.DetonationVictims.Contains(victim) == false)
            {
                if (victim.TeamID != detonator.TeamID)
                {
                    // Explosion will hit everyone with one explosion
                    detonator.DetonationVictims.Add(victim);
                }

                // A victim explodes in turn if the detonator has ChainDetonate or is itself
                // already banking for someone else. Otherwise it just dies. Chained victims
                // inherit bankTargetIndex, so the whole chain's score goes to the same banker.
                if (detonator.CurrentFrameState.ActivePowerUp == PowerUpType.ChainDetonate || detonator.bankTargetIndex != detonator.PlayerIndex)
                {
                    // Chain detonate doesn't change the banking player
                    victim.bankTargetIndex = detonator.bankTargetIndex;
                    victim.BeginExplosion();
                }
                else
                {
                    victim.Die();
                }
                return true;
            }

            return false;
        }

        /// <summary>
        /// Banks the detonator's score into the banker's top state, clears the detonation data and
        /// kills the detonator. In team play it also adds the gain to the banker's team and sends
        /// the new team total.
        /// </summary>
        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            PSServerCharacter banker = CurrentGame.GameScreen.Server.Players[detonator.bankTargetIndex];
            PSCharacterState state = banker.StateStack.PeekState();
            float prevBankedScore = banker.CurrentFrameState.BankedScore;
            // Gain is (unbanked - 1) × (victims + 1) × ChainKillMultiplier. For example, unbanked
            // 5, two victims and a multiplier of 1 give 4 × 3 × 1 = 12.
            state.BankedScore += (detonator.CurrentFrameState.UnbankedScore - 1) * (detonator.DetonationVictims.Count + 1) * detonator.ChainKillMultiplier;
            detonator.DetonationVictims.Clear();
            detonator.DetonationScore = 0;
            
            detonator.Die();

            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                // prevBankedScore is reused to hold the gain: the peeked state's new BankedScore
                // minus the banker's current-frame BankedScore read before the addition.
                prevBankedScore = (state.BankedScore - prevBankedScore);
                m_teams[banker.TeamID].BankedScore += prevBankedScore;
                // Sized for three bytes and a float (7 bytes): operation, DMMessage kind, team id,
                // then the team's full banked total rather than the gain.
                NetBuffer message = NetManager.Instance.Peer.CreateBuffer(sizeof(byte) + sizeof(byte) + sizeof(byte) + sizeof(float));
                message.Write((byte)NetworkOperations.RuleUpdate);
                message.Write((byte)DMMessage.TeamScoreUpdate);
                message.Write(banker.TeamID);
                message.Write(m_teams[banker.TeamID].BankedScore);

                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);
            }

        }

        public void PickUpPowerup(byte playerID, byte powerUpID)
        {
            CurrentGame.GameScreen.Server.PickupPowerup(playerID, powerUpID);
        }

        /// <summary>
        /// Deathmatch has no triggers, so every trigger hit reports false.
        /// </summary>
        public bool PlayerTriggerHit(int triggerNo)
        {
            return false;
        }

        /// <summary>
        /// Decodes queued messages in the order ExplosionCompleted and TeamChange write them after
        /// the operation byte. Each handled entry is removed only after it is processed.
        /// </summary>
        private void HandleRuleUpdates()
        {
            while (m_ruleUpdateBuffer.Count > 0)
            {
                NetBuffer message = m_ruleUpdateBuffer[0];
                DMMessage DMRule = (DMMessage)message.ReadByte();

                switch (DMRule)
                {
                    case DMMessage.TeamScoreUpdate:
                        {
                            int id = message.ReadByte();
                            float newScore = message.ReadFloat();
                            // A team id outside the array is read and discarded without changing
                            // any score.
                            if (id < Teams.Length)
                                Teams[id].BankedScore = newScore;
                            
                            m_ruleUpdateBuffer.RemoveAt(0);
                        }
                        break;
                    case DMMessage.TeamChange:
                        {
                            byte playerIndex = message.ReadByte();
                            ClientChangeTeam(playerIndex);

                            m_ruleUpdateBuffer.RemoveAt(0);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// The message is cloned, so the queued copy can still be read after the caller's buffer
        /// moves on.
        /// </summary>
        public void ReadRuleUpdate(NetBuffer message)
        {
            m_ruleUpdateBuffer.Add(NetBuffer.Clone(message));
        }

        /// <summary>
        /// Only in team play: a team with a positive banked score that the ranking places first.
        /// </summary>
        public bool IsGameLeader(byte playerID, byte teamID)
        {
            // Game leader:
            // Team with highest banked score
            // (useful for drawing effects)
            if (NetManager.Instance.GameInfo.TeamPlay && Teams[teamID].BankedScore > 0 && GameplayScreen.Instance.Ranking.FindTeamRank(teamID) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Only in free-for-all: a player with a positive banked score whose ranking is first.
        /// </summary>
        public bool IsRoundLeader(byte playerID, byte teamID)
        {
            // Round leader:
            // Best banked score
            if (!NetManager.Instance.GameInfo.TeamPlay && CurrentGame.GameScreen.Characters[playerID].BankedScore > 0 && GameplayScreen.Instance.Ranking.FindPlayerRank(playerID) == 0)
                return true;

            return false;
        }

        /// <summary>
        /// Draws up to three ranked rows at the top left, one line apart. A local player ranked
        /// below third gets a fixed fifth row, with "...." on the fourth row when rank 4 lies
        /// between them.
        /// </summary>
        public void DrawUI()
        {
            // Show the top 3 scorers
            Color scoreColour = Color.Khaki;

            for (int i = 1; i < 4 && i <= GameplayScreen.Instance.Ranking.RankedPlayers.Count; i++)
            {
                ScreenManager.DrawShadowedString(ScreenManager.ButtonFont, i + ": " + GameplayScreen.Instance.Characters[GameplayScreen.Instance.Ranking.RankedPlayers[i - 1]].Name + "  " + GameplayScreen.Instance.Characters[GameplayScreen.Instance.Ranking.RankedPlayers[i - 1]].BankedScore, new Vector2(2, 2 + ScreenManager.ButtonFont.LineSpacing * (i - 1)), scoreColour, Color.Black);
            }

            if (GameplayScreen.Instance.Ranking.LocalRank > 3)
            {
                if (GameplayScreen.Instance.Ranking.LocalRank > 4)
                    ScreenManager.DrawShadowedString(ScreenManager.ButtonFont, "....", new Vector2(2, 2 + ScreenManager.ButtonFont.LineSpacing * 3), scoreColour, Color.Black);
                ScreenManager.DrawShadowedString(ScreenManager.ButtonFont, GameplayScreen.Instance.Ranking.LocalRank + ": " + GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].Name + "  " + GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].BankedScore, new Vector2(2, 2 + ScreenManager.ButtonFont.LineSpacing * 4), scoreColour, Color.Black);
            }

            GameplayScreen.Instance.UI.DrawStatusBox();
        }

        /// <summary>
        /// Deathmatch has no special collisions.
        /// </summary>
        public void SpecialCollision(PSCharacter player)
        {
            return;
        }

        public void DrawObjects(ref Effect effect)
        {
            return;
        }

        /// <summary>
        /// Perks are allowed under this rule set, and no player has them disabled.
        /// </summary>
        public bool AllowPerks { get { return true; } }
        public bool AreCharacterPerksDisabled(byte playerID) { return false; }
    }
}
