/*
 * Runs team scoring for two opposing teams. Each team keeps an unbanked total, rebuilt from its
 * members on every Update, and a banked total that the host raises only when a member's explosion
 * completes. The host calls the attack, explosion, team-change and quit methods, which change team
 * state and write RuleUpdate messages. Clients copy incoming messages in ReadRuleUpdate and apply
 * them in order inside Update. Update also steers each character's colour and scale, fades the
 * event message and drives mesh glow, and DrawUI prints four score lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Lidgren.Network;
using FenmeNia;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;


namespace PlainSight
{
    public class WeakestLinkRuleset : IRuleSet
    {
        #region Variables
        /// <summary>
        /// Subtype byte written after NetworkOperations.RuleUpdate; the numeric order is part of the
        /// wire format, so new values go at the end.
        /// </summary>
        private enum WLMessage : int
        {
            /// <summary>
            /// Sent by SuccessfulAttack to the victim's team only, carrying just the victim index;
            /// clients act on it only through ParseMessage.
            /// </summary>
            LostPot_Died,
            BankedPot_Exploded,
            TeamChange
        }

        /// <summary>
        /// One entry per configured team, indexed by team ID. Switching pairs each team with its ID
        /// ^ 1, so teams 0 and 1 act as each other's opposite.
        /// </summary>
        private PSTeam[] m_teams;
        public PSTeam[] Teams { get { return m_teams; } }

        /// <summary>
        /// Counts ServerUpdate calls rather than time; Reset clears it, and so does each power-up
        /// spawn.
        /// </summary>
        private int m_powerUpTimer;
        /// <summary>
        /// Top-left of the status box text. DrawUI moves it down while drawing and must leave it
        /// where it started.
        /// </summary>
        private Vector2 m_scoreTextPosition = Vector2.Zero;

        private bool m_messageVisible;
        private float m_messageAlpha;
        private string m_messageStr = "";
        /// <summary>
        /// Alpha falls by this much per unit of elapsed time, so a message shown at alpha 1 hides
        /// once elapsed time totals 2.
        /// </summary>
        private const float m_fadeRate = 0.5f;

        private Vector4 colourTarget;
        private float scaleTarget;
        private Vector2 markerPosition = Vector2.Zero;

        private List<NetBuffer> m_ruleUpdateBuffer;
        private ScoreBoard m_scoreBoard;
        public ScoreBoard ScoreBoard { get { return m_scoreBoard; } set { m_scoreBoard = value; } }
        #endregion

        #region Constructor
        /// <summary>
        /// Builds one team per NumberOfTeams, coloured from the matching ColourMap entry, so that
        /// map needs at least as many colours as there are teams. The status box width comes from
        /// measuring "Team Banked: 000". The text origin sits 2 pixels right of, and half a text
        /// line below, the position the box returns.
        /// </summary>
        public WeakestLinkRuleset()
        {
            m_ruleUpdateBuffer = new List<NetBuffer>();
            // Teams
            m_teams = new PSTeam[NetManager.Instance.GameInfo.NumberOfTeams];
            for (byte i = 0; i < m_teams.Length; ++i)
            {
                m_teams[i] = new PSTeam(PSConstants.ColourMap[i].ToVector4());
            }

            // Scoreboard
            m_scoreBoard = new ScoreBoard();

            // Status box text area
            Vector2 padding = ScreenManager.TextFont.MeasureString("Team Banked: 000");
            m_scoreTextPosition = GameplayScreen.Instance.UI.SetStatusBoxSize(4, (int)padding.X);
            m_scoreTextPosition.X += 2f;
            m_scoreTextPosition.Y += ScreenManager.TextFont.LineSpacing * 0.5f;

            // Scoring
            PSScoring.SetupScoring(1, NetManager.Instance.GameInfo.MaxScore);
        }
        #endregion

        public void Reset()
        {
            for (byte i = 0; i < m_teams.Length; ++i)
            {
                m_teams[i].UnbankedScore = 0f;
                m_teams[i].BankedScore = 0f;
            }

            m_messageVisible = false;
            m_messageAlpha = 0f;
            m_messageStr = "";

            m_powerUpTimer = 0;
        }

        #region Public methods
        public void LoadContent(ContentManager content)
        {

        }

        /// <summary>
        /// After this m_teams is null, and Update, DrawUI and the team methods all index it, so
        /// none of them may run again on this instance.
        /// </summary>
        public void Unload()
        {
            m_scoreBoard = null;

            // Teams
            if (m_teams != null)
            {
                for (byte i = 0; i < m_teams.Length; ++i)
                {
                    m_teams[i].TeamMembers.Clear();
                    m_teams[i] = null;
                }
                m_teams = null;
            }
        }

        public void PlayerJoined(byte playerIndex)
        {

        }

        /// <summary>
        /// Rebalances the teams around playerIndex using TeamID and the member lists as they stand.
        /// It then resets scores and power-ups when at most one character is still active.
        /// </summary>
        public void PlayerQuit(byte playerIndex)
        {
            byte team = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            byte balancePlayerID;

            // A queued request from the other team is granted only when this player's team is now
            // the smaller one, so that move narrows the gap.
            if (m_teams[team].TeamMembers.Count < m_teams[team ^ 1].TeamMembers.Count && m_teams[team ^ 1].TeamChangeRequests.Count > 0)
            {
                balancePlayerID = m_teams[team ^ 1].TeamChangeRequests.Dequeue();
                TeamChange(balancePlayerID);
            }

            // Any gap of two or more is then closed by force: team 0 gives up its first listed
            // member on each pass, and team 1 its second. The pass count comes from the starting
            // difference, so 3 against 1 gives one pass and leaves 2 against 2.
            int teamDifference = m_teams[0].TeamMembers.Count - m_teams[1].TeamMembers.Count;
            if (teamDifference >= 2)
            {
                for (; teamDifference >= 2; --teamDifference)
                    TeamChange(m_teams[0].TeamMembers[0]);
            }
            else if (teamDifference <= -2)
            {
                for (; teamDifference <= -2; ++teamDifference)
                    TeamChange(m_teams[1].TeamMembers[1]);
            }

            // With one active character or none, scores reset, every level power-up is switched
            // off and the round goes back to waiting for players.
            if (NetManager.Instance.ActiveCharacters <= 1)
            {
                Reset();

                for (int i = Level.Instance.PowerUps.Length - 1; i >= 0; --i)
                {
                    Level.Instance.PowerUps[i].IsActive = false;
                }

                CurrentGame.GameScreen.Server.SetRound(GameRoundStatus.WaitingForPlayers, 0, 0);
            }
        }

        /// <summary>
        /// A request is granted at once when the player's team is larger. Otherwise it is paired
        /// with the oldest queued request from the other team, so both players swap and the counts
        /// stay equal. Failing that, it waits in the player's own team queue, which holds each
        /// player only once. For example, at 3 against 3 a team 0 player is queued, and when a team
        /// 1 player then asks, both switch.
        /// </summary>
        public void ServerChangeTeam(byte playerIndex)
        {
            int team = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            if (m_teams[team].TeamMembers.Count > m_teams[team ^ 1].TeamMembers.Count)
            {
                TeamChange(playerIndex);
            }
            else if(m_teams[team ^ 1].TeamChangeRequests.Count > 0)
            {
                TeamChange(playerIndex);
                byte balancePlayerID = m_teams[team ^ 1].TeamChangeRequests.Dequeue();
                TeamChange(balancePlayerID);
            }
            else
            {
                if (!m_teams[team].TeamChangeRequests.Contains(playerIndex))
                {
                    m_teams[team].TeamChangeRequests.Enqueue(playerIndex);
                }
            }
        }
        
        /// <summary>
        /// Flips TeamID with XOR 1, moves the index between member lists and tells every client.
        /// The message carries no team number because ClientChangeTeam flips from the receiver's
        /// current TeamID, so host and client must already agree on it.
        /// </summary>
        private void TeamChange(byte playerIndex)
        {
            byte currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            currentTeam ^= 1;
            CurrentGame.GameScreen.Characters[playerIndex].TeamID = currentTeam;
            m_teams[currentTeam].AddMember(playerIndex);
            m_teams[currentTeam ^ 1].RemoveMember(playerIndex);

            NetBuffer answerMessage = NetManager.Instance.Peer.CreateBuffer();
            answerMessage.Write((byte)NetworkOperations.RuleUpdate);
            answerMessage.Write((byte)WLMessage.TeamChange);
            answerMessage.Write(playerIndex);
            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(answerMessage);
            if(CurrentGame.GameScreen.Chat != null)
            CurrentGame.GameScreen.Chat.ReceiveChatMessage(255, CurrentGame.GameScreen.Characters[playerIndex].Name + " has switched teams");
        }
        
        /// <summary>
        /// Applies a host TeamChange with the same flip, but sends nothing and always posts the
        /// chat line.
        /// </summary>
        public void ClientChangeTeam(byte playerIndex)
        {
            byte currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            currentTeam ^= 1;
            CurrentGame.GameScreen.Characters[playerIndex].TeamID = currentTeam;
            m_teams[currentTeam].AddMember(playerIndex);
            m_teams[currentTeam ^ 1].RemoveMember(playerIndex);
			CurrentGame.GameScreen.Chat.ReceiveChatMessage(255, CurrentGame.GameScreen.Characters[playerIndex].Name + " has switched teams");
        }

        #region Updates
        /// <summary>
        /// The spawn interval is 7200 calls divided by the player count, rounded down. With 4
        /// players it is 1800, so a spawn happens on the 1801st call after the last one. Nothing
        /// runs with one player or fewer, which also keeps the divisor nonzero.
        /// </summary>
        public void ServerUpdate(float elapsedTime)
        {
            if(NetManager.Instance.GameInfo.NumberOfPlayers > 1)
            {
                ++m_powerUpTimer;
                int compareTime = 7200 / NetManager.Instance.GameInfo.NumberOfPlayers;
                // random power up spawning
                if (m_powerUpTimer > compareTime)
                {
                    // spawn random power up
                    CurrentGame.GameScreen.Server.SpawnPowerup();
                    m_powerUpTimer = 0;
                }
            }
        }

        public void Update(float elapsedTime)
        {
            if (NetManager.Instance.IsHosting)
            {
                ServerUpdate(elapsedTime);
            }
            else
            {
                HandleRuleUpdates();
            }
            {
                for (byte i = 0; i < m_teams.Length; ++i)
                {
                    // Team unbanked totals are rebuilt from the members here, so a direct change
                    // to a team's UnbankedScore lasts only until the next Update.
                    float sum = 0f;
                    for (byte j = 0; j < m_teams[i].TeamMembers.Count; ++j)
                    {
                        // Stealthed members head toward zero colour and half scale. The rest head
                        // toward the team colour and a scale PSScoring derives from their own
                        // unbanked score.
                        if (CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].CurrentState.ActivePowerUp == PowerUpType.Stealth)
                        {
                            colourTarget = Vector4.Zero;
                            scaleTarget = 0.5f;
                        }
                        else
                        {
                            colourTarget = m_teams[i].TeamColour;
                            scaleTarget = PSScoring.GetScale(CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].CurrentState.UnbankedScore);
                        }

                        if (CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Colour != colourTarget)
                        {
                            // Using elapsedTime as the lerp amount closes that fraction of the
                            // remaining gap per call. At 0.02 the value moves 2% of the way, so it
                            // eases toward the target.
                            CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Colour = Vector4.Lerp(CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Colour, colourTarget, elapsedTime);
                        }
                        if (CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Scale != scaleTarget)
                        {
                            CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Scale = MathHelper.Lerp(CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].Scale, scaleTarget, elapsedTime);
                        }

                        sum += CurrentGame.GameScreen.Characters[m_teams[i].TeamMembers[j]].CurrentState.UnbankedScore;
                    }

                    m_teams[i].UnbankedScore = sum;
                }
            }
            UpdateMessage(elapsedTime);
            UpdateGlowingMeshes(elapsedTime);
        }

        /// <summary>
        /// While visible, alpha drops each call. The first call that finds it at or below zero
        /// hides the message and clears its text.
        /// </summary>
        private void UpdateMessage(float elapsedTime)
        {
            if (m_messageVisible)
            {
                if (m_messageAlpha > 0f)
                {
                    m_messageAlpha -= (elapsedTime * m_fadeRate);
                }
                else
                {
                    m_messageAlpha = 0f;
                    m_messageVisible = false;
                    m_messageStr = "";
                }
            }
        }
        #endregion
        #endregion

        /// <summary>
        /// Picks the team with the fewest members, with ties going to the lowest index because the
        /// comparison is strict. It records the membership before returning, so counts 2, 1, 1 give
        /// team 1.
        /// </summary>
        public byte GetTeamID(byte playerID)
        {
            int minMembers = int.MaxValue;
            byte minTeam = 255;

            for (byte i = 0; i < m_teams.Length; ++i)
            {
                if (m_teams[i].TeamMembers.Count < minMembers)
                {
                    minMembers = m_teams[i].TeamMembers.Count;
                    minTeam = i;
                }
            }

            m_teams[(int)minTeam].AddMember(playerID);
            return minTeam;
        }

        /// <summary>
        /// A character whose contactMeshPart is not -1 and is below the part count lights that part
        /// in its colour. Every part then advances its glow, so glow applied here is updated in the
        /// same call.
        /// </summary>
        public void UpdateGlowingMeshes(float elapsedTime)
        {
            // Update glowing meshparts
            for (byte i = 0; i < CurrentGame.GameScreen.Characters.Length; ++i)
            {
                if (CurrentGame.GameScreen.Characters[i].contactMeshPart != -1 && CurrentGame.GameScreen.Characters[i].contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
                    Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[i].contactMeshPart].ApplyGlow(CurrentGame.GameScreen.Characters[i].Colour);
            }
            for (int i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; ++i)
            {
                Level.Instance.MeshPartOctree.MeshParts[i].UpdateGlow(elapsedTime);
            }
        }

        /// <summary>
        /// Moves the victim's unbanked score to the attacker's team: all of it with one-hit kills,
        /// otherwise half, so a victim holding 6 shifts 3. Only the victim's team gets the
        /// three-byte message, and the host shows the event locally through ParseMessage.
        /// </summary>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            float points = victim.CurrentFrameState.UnbankedScore * (NetManager.Instance.GameInfo.OneHitKills ? 1f : 0.5f);
            m_teams[attacker.TeamID].UnbankedScore += points;
            m_teams[victim.TeamID].UnbankedScore -= points;

            attacker.AttackSuccess(victim, 1f, true);

            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(3);
            message.Write((byte)NetworkOperations.RuleUpdate);
            message.Write((byte)WLMessage.LostPot_Died);
            message.Write(victim.PlayerIndex);

            ParseMessage(victim.TeamID, victim.PlayerIndex, WLMessage.LostPot_Died);
            
            CurrentGame.GameScreen.Server.SendRuleUpdateToTeam(message, victim.TeamID);

            // A victim still alive is knocked along the attacker's normalised velocity, scaled by
            // the attacker's size, and put into a jump.
            if (!victim.CurrentFrameState.Actions.Test(ActionStates.Dead))
            {
                victim.SetVelocity(Global.SafeNormalise(attacker.CurrentFrameState.Velocity) * attacker.Character.Scale);
                victim.SetActive(ActionStates.Jump);
            }
        }

        /// <summary>
        /// Each victim counts once per detonator: the first hit records and kills it and returns
        /// true, and a repeat returns false. The recorded count sets the banking multiplier.
        /// </summary>
        public bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            if (!detonator.DetonationVictims.Contains(victim))
            {
                detonator.DetonationVictims.Add(victim);
                // Kill whoever you hit
                victim.Die();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Banks the team's unbanked total times 2 to the power of the victim count, so 5 points
        /// and 3 victims add 40. The message is the operation, subtype and detonator index plus the
        /// new total as a four-byte float, seven bytes in all. The detonator's own banked score
        /// gains the team's whole increase. The team's unbanked total then restarts at one point
        /// per member, matching each member being set to 1.
        /// </summary>
        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            float diff = m_teams[detonator.TeamID].BankedScore;

            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(7);
            m_teams[detonator.TeamID].BankedScore += m_teams[detonator.TeamID].UnbankedScore * (float)Math.Pow(2, detonator.DetonationVictims.Count);

            message.Write((byte)NetworkOperations.RuleUpdate);
            message.Write((byte)WLMessage.BankedPot_Exploded);
            message.Write(detonator.PlayerIndex);
            message.Write(m_teams[detonator.TeamID].BankedScore);

            ParseMessage(detonator.TeamID, detonator.PlayerIndex, WLMessage.BankedPot_Exploded);
            
            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

            PSCharacterState current = detonator.StateStack.PeekState();
            current.BankedScore = current.BankedScore + (m_teams[detonator.TeamID].BankedScore - diff);
            m_teams[detonator.TeamID].UnbankedScore = m_teams[detonator.TeamID].TeamMembers.Count;

            for (int i = 0; i < m_teams[detonator.TeamID].TeamMembers.Count; ++i)
            {
                PSCharacterState state = CurrentGame.GameScreen.Server.Players[m_teams[(int)detonator.TeamID].TeamMembers[i]].StateStack.PeekState();
                state.UnbankedScore = 1f; // 1f is teh minimum awards an unbanked pot can have
                CurrentGame.GameScreen.Server.Players[m_teams[detonator.TeamID].TeamMembers[i]].CurrentFrameState.UnbankedScore = 1f;
            }

            detonator.Die();
        }

        public bool PlayerTriggerHit(int triggerNo)
        {
            return false;
        }
        #region Client
        /// <summary>
        /// Applies queued updates oldest first. Reading starts at the subtype byte, so a buffer
        /// passed to ReadRuleUpdate must already be past the RuleUpdate operation byte.
        /// </summary>
        private void HandleRuleUpdates()
        {
            while (m_ruleUpdateBuffer.Count > 0)
            {
                NetBuffer message = m_ruleUpdateBuffer[0];
                WLMessage msgType = (WLMessage)message.ReadByte();
                byte playerID = message.ReadByte();

                switch (msgType)
                {
                    case WLMessage.BankedPot_Exploded:
                        {
                            // The sent banked total replaces the team's value rather than being
                            // added to it.
                            m_teams[CurrentGame.GameScreen.Characters[playerID].TeamID].BankedScore = message.ReadFloat();
                            for (int i = 0; i < m_teams[CurrentGame.GameScreen.Characters[playerID].TeamID].TeamMembers.Count; ++i)
                            {
                                CurrentGame.GameScreen.Characters[m_teams[CurrentGame.GameScreen.Characters[playerID].TeamID].TeamMembers[i]].CurrentState.UnbankedScore = 1; // 1 means that a team always awards points for their kills
                            }
                        }
                        break;
                    case WLMessage.TeamChange:
                        {
                            // TeamChange is written as subtype then player index with no filler,
                            // so the player index read above is all it carries.
                            ClientChangeTeam(playerID);
                        }
                        break;
                }

                // This runs after the switch, so for a team change it sees the player's new
                // TeamID.
                ParseMessage(CurrentGame.GameScreen.Characters[playerID].TeamID, playerID, msgType);

                m_ruleUpdateBuffer.RemoveAt(0);
            }
        }

        public void ReadRuleUpdate(NetBuffer message)
        {
            m_ruleUpdateBuffer.Add(NetBuffer.Clone(message));
        }

        /// <summary>
        /// True only in team play, for a team with banked points whose FindTeamRank result is 0.
        /// </summary>
        public bool IsGameLeader(byte playerID, byte teamID)
        {
            if (NetManager.Instance.GameInfo.TeamPlay && Teams[teamID].BankedScore > 0f)
            {
                if (GameplayScreen.Instance.Ranking.FindTeamRank(teamID) == 0)
                    return true;
            }
            return false;
        }

        public bool IsRoundLeader(byte playerID, byte teamID)
        {
            return false;
        }

        /// <summary>
        /// Shows an event only to players on the affected team, naming the local player as YOU.
        /// Visibility and full alpha are set for any event type, including ones with no case here.
        /// </summary>
        private void ParseMessage(byte teamID, byte playerID, WLMessage messageEvent)
        {
            if (teamID != CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].TeamID)
                return;

            string name = "";
            if (playerID == CurrentGame.GameScreen.LocalPlayerIndex)
                name = "YOU";
            else
                name = CurrentGame.GameScreen.Characters[playerID].Name;

            switch (messageEvent)
            {
                case WLMessage.BankedPot_Exploded:
                    m_messageStr = name + " SUCCESSFULLY BANKED FOR THE TEAM";
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, m_messageStr);
                    break;
                case WLMessage.LostPot_Died:
                    m_messageStr = name + " DIED BEFORE HIS POINTS COULD BE BANKED";
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, m_messageStr);
                    break;
            }
            m_messageVisible = true;
            m_messageAlpha = 1;
        }
        #endregion
        #region Server

        public void PickUpPowerup(byte playerID, byte powerUpID)
        {
            CurrentGame.GameScreen.Server.PickupPowerup(playerID, powerUpID);
        }

        #endregion

        #region Drawing
        /// <summary>
        /// Draws the local player's unbanked score rounded to two decimals and their banked score.
        /// After a two-line gap it draws the team's unbanked and banked totals.
        /// </summary>
        public void DrawUI()
        {
            GameplayScreen.Instance.UI.DrawStatusBox();

            string unbankedScore = "Points: " + Math.Round(GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].LastUnbankedScore, 2);
            string unbankedTeamScore = "Team Points: " + Teams[GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].TeamID].UnbankedScore;

            string bankedScore = "Banked: " + GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].BankedScore;
            string bankedTeamScore = "Team Banked: " + Teams[GameplayScreen.Instance.Characters[GameplayScreen.Instance.LocalPlayerIndex].TeamID].BankedScore;

            ScreenManager.SpriteBatch.DrawString(ScreenManager.ButtonFont, unbankedScore, m_scoreTextPosition, Color.White);
            m_scoreTextPosition.Y += ScreenManager.ButtonFont.LineSpacing;

            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, bankedScore, m_scoreTextPosition, Color.White);
            m_scoreTextPosition.Y += ScreenManager.TextFont.LineSpacing * 2;

            ScreenManager.SpriteBatch.DrawString(ScreenManager.ButtonFont, unbankedTeamScore, m_scoreTextPosition, Color.White);
            m_scoreTextPosition.Y += ScreenManager.ButtonFont.LineSpacing;

            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, bankedTeamScore, m_scoreTextPosition, Color.White);

            // Undoes the three moves above, which add up to twice the button plus text spacing.
            // With spacings of 20 and 16 that is 20 + 32 + 20 = 72, so the origin returns to where
            // it started.
            m_scoreTextPosition.Y -= (ScreenManager.ButtonFont.LineSpacing + ScreenManager.TextFont.LineSpacing) * 2;
        }
        #endregion

        /// <summary>
        /// Perks are always allowed in this ruleset and never disabled per player.
        /// </summary>
        public bool AllowPerks
        {
            get { return true; }
        }


        public void SpecialCollision(PSCharacter player)
        {
        }


        public void DrawObjects(ref Effect effect)
        {
        }


        public bool AreCharacterPerksDisabled(byte playerID)
        {
            return false;
        }
    }
}
