/*
 * Runs a two-team mode where one player at a time is red and every other player is blue, with the
 * host deciding who is red and clients mirroring that choice. The host picks the next red at
 * random from blue members who have not yet had a turn, and gives that player red perks and the
 * PowerAttack power-up. Blue players get blue perks and Stealth. Each blue hit lowers a shared
 * hits-left counter that starts at twice the active character count; when it runs out, or the red
 * player is caught in an explosion, the red player is relegated and a new one promoted. The host
 * announces these changes as rule-update messages, which clients queue in ReadRuleUpdate and apply
 * at the start of Update. LoadContent must run before Update or DrawObjects, because the hat and
 * headband attachments they position and draw are created there.
 */
using System.Collections.Generic;
using FenmeNia.Entities.GameEntities;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    public class RedVsBluesRuleset : IRuleSet
    {
        /// <summary>
        /// Sub-type byte written right after the RuleUpdate opcode. Payloads: HitsLeftChange
        /// carries the hits left, NewRed carries the new red player index, and JoinedGame carries
        /// the red player index followed by the hits left.
        /// </summary>
        enum MessageTypes : int
        {
            HitsLeftChange = 0,
            JoinedGame,
            NewRed
        };

        /// <summary>
        /// Used both as indexes into m_teams and as the values stored in each character's TeamID.
        /// </summary>
        const int blueID = 0;
        const int redID = 1;

        /// <summary>
        /// One hat, placed each frame on the head bone of whichever player is red.
        /// </summary>
        FenmeNia.Entities.GameEntities.Attachable m_botzillaHat;
        /// <summary>
        /// One headband per player slot, indexed by player index, so every blue member can wear its
        /// own.
        /// </summary>
        FenmeNia.Entities.GameEntities.Attachable[] m_ninjaHeadBands;

        PSTeam[] m_teams;
        /// <summary>
        /// Blue hits still needed to relegate the red player. It is refilled to ActiveCharacters *
        /// 2 on each promotion, so with 4 active players it starts at 8.
        /// </summary>
        byte m_redHitsLeft;
        /// <summary>
        /// Grows during the promotion stage and drives the red player's scale until it reaches the
        /// target size.
        /// </summary>
        float m_growthTimer;
        bool m_promotionStage;

        Vector2 m_scoreTextPosition;

        /// <summary>
        /// Indexed by player index and sized to MaxPlayers. It marks who has already had a turn as
        /// red, so the rotation reaches every blue member before anyone repeats.
        /// </summary>
        bool[] m_hasBeenRed;
        /// <summary>
        /// Set when the newly promoted red player was already detonating, so that this detonation
        /// finishing does not relegate them right away.
        /// </summary>
        bool m_newRedDetonating = false;

        /// <summary>
        /// Cloned rule-update messages waiting to be applied in arrival order by HandleRuleUpdates.
        /// </summary>
        List<NetBuffer> m_ruleUpdateBuffer = new List<NetBuffer>();

        ScoreBoard m_scoreBoard;

        public PSTeam[] Teams { get { return m_teams; } }
        public ScoreBoard ScoreBoard { get { return m_scoreBoard; } set { m_scoreBoard = value; } }

        /// <summary>
        /// Blue's colour is Vector4.Zero and red's comes from the colour map. The red-history array
        /// is sized from MaxPlayers here, so it stays at the size in effect when the ruleset was
        /// built.
        /// </summary>
        public RedVsBluesRuleset()
        {
            m_teams = new PSTeam[2];

            m_teams[0] = new PSTeam(Vector4.Zero);
            m_teams[1] = new PSTeam(PSConstants.ColourMap[redID].ToVector4());

            m_hasBeenRed = new bool[NetManager.Instance.GameInfo.MaxPlayers];
            ClearHasBeenRed();

            m_promotionStage = true;

            m_scoreBoard = new RedvsBluesScoreBoard();

            PSScoring.SetupScoring(1, 50);
        }

        // clears peopling we've already had red, starts all over again
        private void ClearHasBeenRed()
        {
            for (int x = 0; x < m_hasBeenRed.Length; x++)
            {
                m_hasBeenRed[x] = false;
            }
        }

        /// <summary>
        /// Reserves a three-line status box whose width is measured from a sample label, then moves
        /// the text 2 pixels right and half a line down inside it. All headbands share the one
        /// loaded headband model.
        /// </summary>
        public void LoadContent(Microsoft.Xna.Framework.Content.ContentManager content)
        {
            m_redHitsLeft = (byte)(NetManager.Instance.ActiveCharacters * 2);
            Vector2 textSize = ScreenManager.TextFont.MeasureString("Red Lives:   ");
            m_scoreTextPosition = GameplayScreen.Instance.UI.SetStatusBoxSize(3, (int)textSize.X);

            m_scoreTextPosition.X += 2;
            m_scoreTextPosition.Y += ScreenManager.TextFont.LineSpacing * 0.5f;
            AdvancedModelSystem.AdvancedModel am = content.Load<AdvancedModelSystem.AdvancedModel>("Models/Costumes/Hat/botzilla");
            m_botzillaHat = new FenmeNia.Entities.GameEntities.Attachable(am, "Bip01_Head");

            m_ninjaHeadBands = new FenmeNia.Entities.GameEntities.Attachable[NetManager.Instance.GameInfo.MaxPlayers];
            AdvancedModelSystem.AdvancedModel hb = content.Load<AdvancedModelSystem.AdvancedModel>("Models/Costumes/Hat/ninja_headband");
            for (int x = NetManager.Instance.GameInfo.MaxPlayers - 1; x >= 0; x--)
            {
                m_ninjaHeadBands[x] = new FenmeNia.Entities.GameEntities.Attachable(hb, "Bip01_Head");
            }
        }

        /// <summary>
        /// On the host, rebuilds the teams with every active character on blue, then promotes one
        /// of them if there is more than one player, and announces the result. A client only
        /// refills its counter and applies perks that match its own current TeamID, and waits for
        /// the host's NewRed message for the rest.
        /// </summary>
        public void Reset()
        {
            ClearHasBeenRed();
            m_promotionStage = true;
            m_growthTimer = 0;

            m_ruleUpdateBuffer.Clear();
            for (byte x = 0; x < m_teams.Length; x++)
            {
                m_teams[x].UnbankedScore = 0.0f;
                m_teams[x].BankedScore = 0.0f;
            }

            if (NetManager.Instance.IsHosting)
            {
                m_teams[redID].TeamMembers.Clear();
                m_teams[blueID].TeamMembers.Clear();

                for (int x = 0; x < CurrentGame.GameScreen.Characters.Length; x++)
                {
                    if (CurrentGame.GameScreen.Characters[x] != null && CurrentGame.GameScreen.Characters[x].IsActive)
                    {
                        m_teams[blueID].AddMember((byte)x);
                        CurrentGame.GameScreen.Characters[x].TeamID = blueID;
                    }
                }

                // With a single player no one is made red. Reading TeamMembers[0] below depends on
                // the promotion having just added a red member.
                if (NetManager.Instance.ActiveCharacters > 1)
                {
                    ServerFindNextPromotedPlayer();
   
                    // Three bytes: the opcode, the message sub-type and the new red player index.
                    NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(3);
                    msg.Write((byte)NetworkOperations.RuleUpdate);
                    msg.Write((byte)MessageTypes.NewRed);
                    msg.Write(m_teams[redID].TeamMembers[0]);

                    CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);
                }
            }
            else
            {
                m_redHitsLeft = (byte)(NetManager.Instance.ActiveCharacters * 2);

                if (GameplayScreen.Instance.LocalPlayer.TeamID == redID)
                {
                    GiveRedPerks(GameplayScreen.Instance.LocalPlayer.m_perkSystem);
                }
                if (GameplayScreen.Instance.LocalPlayer.TeamID == blueID)
                {
                    GiveBluePerks(GameplayScreen.Instance.LocalPlayer.m_perkSystem);
                }
            }
        }

        /// <summary>
        /// Drops the teams, the attachments and the scoreboard. Other members index m_teams
        /// directly, so nothing else should run after this until the ruleset is rebuilt.
        /// </summary>
        public void Unload()
        {
            m_scoreBoard = null;

            if (m_teams != null)
            {
                if (m_teams[redID] != null)
                {
                    m_teams[redID].TeamMembers.Clear();
                    m_teams[redID] = null;
                }
                if (m_teams[blueID] != null)
                {
                    m_teams[blueID].TeamMembers.Clear();
                    m_teams[blueID] = null;
                }
                m_teams = null;
            }

            if (m_botzillaHat != null)
            {
                m_botzillaHat.Unload();
                m_botzillaHat = null;
            }

            if (m_ninjaHeadBands != null)
            {
                for (int x = NetManager.Instance.GameInfo.MaxPlayers - 1; x >= 0; x--)
                {
                    if (m_ninjaHeadBands[x] != null)
                    {
                        m_ninjaHeadBands[x].Unload();
                        m_ninjaHeadBands[x] = null;
                    }
                }
                m_ninjaHeadBands = null;
            }
        }

        /// <summary>
        /// Host-side handling of a new player. Their slot is made eligible for red, a red is
        /// promoted if there is none and at least two players are present, and every blue member
        /// gets their Stealth and blue perks set up again.
        /// </summary>
        public void PlayerJoined(byte playerIndex)
        {
            m_hasBeenRed[playerIndex] = false;

            if (Teams[redID].TeamMembers.Count == 0 && NetManager.Instance.ActiveCharacters > 1)
            {
                ServerFindNextPromotedPlayer();
            }

            foreach (byte p in Teams[blueID].TeamMembers)
            {
                CurrentGame.GameScreen.Server.Players[p].SetPowerUp(PowerUpType.Stealth, false);
                CurrentGame.GameScreen.Server.Players[p].PowerUpCounter = 32767;
                GiveBluePerks(CurrentGame.GameScreen.Characters[p].m_perkSystem);
            }

            // Announces the current red player together with a counter raised by 2 and capped at
            // the new maximum. For example, with 3 active players and 4 hits left, 4 + 2 = 6, and
            // the cap of 3 * 2 = 6 leaves it at 6.
            if (NetManager.Instance.ActiveCharacters > 1)
            {
                NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(4);
                msg.Write((byte)NetworkOperations.RuleUpdate);
                msg.Write((byte)MessageTypes.JoinedGame);
                msg.Write(Teams[redID].TeamMembers[0]);
                m_redHitsLeft += 2;
                m_redHitsLeft = System.Math.Min(m_redHitsLeft, (byte)(NetManager.Instance.ActiveCharacters*2));
                msg.Write(m_redHitsLeft);

                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);
            }
        }

        /// <summary>
        /// Marks the leaving slot as already red so the rotation does not pick it, and lowers the
        /// counter to the new maximum if it is now too high. If one or fewer players remain, the
        /// round returns to waiting for players. Otherwise a new red is promoted only if the red
        /// team is empty.
        /// </summary>
        public void PlayerQuit(byte playerIndex)
        {
            m_hasBeenRed[playerIndex] = true;

            m_redHitsLeft = System.Math.Min(m_redHitsLeft, (byte)(NetManager.Instance.ActiveCharacters * 2));

            if (NetManager.Instance.ActiveCharacters <= 1)
            {
                Reset();
                CurrentGame.GameScreen.Server.SetRound(GameRoundStatus.WaitingForPlayers, 0, 0);
            }
            else if (Teams[redID].TeamMembers.Count == 0)
            {
                ServerFindNextPromotedPlayer();
            }
        }

        /// <summary>
        /// Does nothing; in this mode team membership changes only through promotion and
        /// relegation.
        /// </summary>
        public void ServerChangeTeam(byte playerIndex)
        {
        }

        public void ClientChangeTeam(byte playerIndex)
        {
        }

        /// <summary>
        /// Runs on both host and client. Queued rule updates are applied first so that the team
        /// lists used below match the host's latest decision. During the promotion stage the timer
        /// grows by elapsedTime times the target value T, so it reaches T after about one second
        /// whatever T is. After that, the scale follows the hits left directly: with 4 of 8 hits
        /// left the argument to GetScale is 4 / 8 * 50 = 25.
        /// </summary>
        public void Update(float elapsedTime)
        {
            HandleRuleUpdates();

            if (Teams[redID].TeamMembers.Count > 0)
            {
                if (m_promotionStage)
                {
                    m_growthTimer += elapsedTime * PSScoring.GetScale((float)m_redHitsLeft / (NetManager.Instance.ActiveCharacters*2) * 50);
                    CurrentGame.GameScreen.Characters[Teams[redID].TeamMembers[0]].Scale = PSScoring.GetScale(1.0f + m_growthTimer);

                    if (m_growthTimer >= PSScoring.GetScale((float)m_redHitsLeft / (NetManager.Instance.ActiveCharacters*2) * 50))
                    {
                        m_promotionStage = false;
                    }
                }
                else
                {
                    CurrentGame.GameScreen.Characters[Teams[redID].TeamMembers[0]].Scale = PSScoring.GetScale((float)m_redHitsLeft / (NetManager.Instance.ActiveCharacters*2) * 50);
                }

                // Any living blue member who lost Stealth gets it back on every frame, and the
                // host also updates the matching server player. Headbands are moved to each head
                // bone only where drawing happens, that is, not on a dedicated server.
                for (int x = 0; x < Teams[blueID].TeamMembers.Count; x++)
                {
                    if (!CurrentGame.GameScreen.Characters[Teams[blueID].TeamMembers[x]].IsDead && CurrentGame.GameScreen.Characters[Teams[blueID].TeamMembers[x]].CurrentState.ActivePowerUp != PowerUpType.Stealth)
                    {
                        if (NetManager.Instance.IsHosting) CurrentGame.GameScreen.Server.Players[Teams[blueID].TeamMembers[x]].SetPowerUp(PowerUpType.Stealth, false);
                        CurrentGame.GameScreen.Characters[Teams[blueID].TeamMembers[x]].CurrentState.ActivePowerUp = PowerUpType.Stealth;
                    }

                    if (!CurrentGame.GameScreen.IsDedicatedServer)
                    {
                        m_ninjaHeadBands[Teams[blueID].TeamMembers[x]].CurrentWorld = CurrentGame.GameScreen.Characters[Teams[blueID].TeamMembers[x]].GetAbsoluteBoneTransform(m_ninjaHeadBands[Teams[blueID].TeamMembers[x]].ParentBone);
                    }
                }

                // The red player's PowerAttack is put back the same way, and the hat follows their
                // head bone.
                if (!CurrentGame.GameScreen.Characters[Teams[redID].TeamMembers[0]].IsDead && CurrentGame.GameScreen.Characters[Teams[redID].TeamMembers[0]].CurrentState.ActivePowerUp != PowerUpType.PowerAttack)
                {
                    if (NetManager.Instance.IsHosting) CurrentGame.GameScreen.Server.Players[Teams[redID].TeamMembers[0]].SetPowerUp(PowerUpType.PowerAttack, false);
                    CurrentGame.GameScreen.Characters[Teams[redID].TeamMembers[0]].CurrentState.ActivePowerUp = PowerUpType.PowerAttack;
                }

                if (!CurrentGame.GameScreen.IsDedicatedServer)
                {
                    m_botzillaHat.CurrentWorld = CurrentGame.GameScreen.Characters[Teams[redID].TeamMembers[0]].GetAbsoluteBoneTransform(m_botzillaHat.ParentBone);
                }
            }

            UpdateGlowingMeshes(elapsedTime);
        }

        /// <summary>
        /// Each character standing on a valid mesh part (index not -1 and within the array) lights
        /// that part in its own colour. Then every mesh part's glow is advanced by the elapsed
        /// time.
        /// </summary>
        public void UpdateGlowingMeshes(float elapsedTime)
        {
            for (byte i = 0; i < CurrentGame.GameScreen.Characters.Length; i++)
            {
                if (CurrentGame.GameScreen.Characters[i].contactMeshPart != -1 && CurrentGame.GameScreen.Characters[i].contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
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
        /// Always returns blue, but with side effects. A player found on red is relegated (which
        /// promotes someone else) and made eligible to be red again. A player on neither team is
        /// added to blue.
        /// </summary>
        public byte GetTeamID(byte playerID)
        {
            if (Teams[blueID].TeamMembers.Contains(playerID))
            {
                return blueID;
            }
            if (Teams[redID].TeamMembers.Contains(playerID))
            {
                ServerRelegatePlayer(playerID);
                m_hasBeenRed[playerID] = false;
                return blueID;
            }

            m_teams[blueID].AddMember(playerID);
            return blueID;
        }

        /// <summary>
        /// A red attacker's hit resolves at once. A hit from any other attacker uses up one of the
        /// red player's remaining hits; with 1 left the counter drops to 0, and the else branch
        /// relegates the victim and hands the red role on.
        /// </summary>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            if (attacker.TeamID == redID) // Red players can kill in one hit
            {
                attacker.AttackSuccess(victim, 1, true);
            }
            else  // Blue players
            {
                m_redHitsLeft--;

                if (m_redHitsLeft > 0)
                {
                    attacker.AttackSuccess(victim, 0, false);

                    NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(3);
                    msg.Write((byte)NetworkOperations.RuleUpdate);
                    msg.Write((byte)MessageTypes.HitsLeftChange);
                    msg.Write(m_redHitsLeft);

                    CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);
                }
                else
                {
                    // The achievement goes to the attacker who landed the last hit. The NewRed
                    // message below reads the red member that ServerRelegatePlayer has just
                    // promoted.
                    CurrentGame.GameScreen.Server.SendAchievementToClient(attacker.PlayerIndex, EAchievements.ACH_NNB_BOTKILLA);

                    attacker.AttackSuccess(victim, 0, true);
                    ServerRelegatePlayer(victim.PlayerIndex);

                    NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(3);
                    msg.Write((byte)NetworkOperations.RuleUpdate);
                    msg.Write((byte)MessageTypes.NewRed);
                    msg.Write(m_teams[redID].TeamMembers[0]);

                    CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);
                }
            }
        }

        /// <summary>
        /// Host-side demotion to blue. It resets the player's team, colour, scale and unbanked
        /// score, and gives them Stealth with a full power-up counter. With two or more players it
        /// then promotes a replacement. The demoted player is already flagged as having been red,
        /// so they are picked again only if every blue member has had a turn and the flags are
        /// cleared.
        /// </summary>
        private void ServerRelegatePlayer(byte p)
        {
            m_teams[redID].RemoveMember(p);
            m_teams[blueID].AddMember(p);
            GiveBluePerks(CurrentGame.GameScreen.Server.Players[p].Character.m_perkSystem);

            CurrentGame.GameScreen.Characters[p].TeamID = blueID;
            CurrentGame.GameScreen.Characters[p].Colour = m_teams[blueID].TeamColour;
            CurrentGame.GameScreen.Characters[p].Scale = 1.0f;
            CurrentGame.GameScreen.Server.Players[p].CurrentFrameState.UnbankedScore = 1.0f;
            CurrentGame.GameScreen.Server.Players[p].SetPowerUp(PowerUpType.Stealth, false);
            CurrentGame.GameScreen.Server.Players[p].PowerUpCounter = 32767;

            if (NetManager.Instance.ActiveCharacters > 1)
            {
                ServerFindNextPromotedPlayer();
            }
        }

        /// <summary>
        /// Resets the perk system first, so red gets only this set: three shield tiers, one shield
        /// recharge, and the jump and recovery tiers.
        /// </summary>
        void GiveRedPerks(PSCharacterPerkSystem perkSystem)
        {
            perkSystem.Reset();

            perkSystem.GivePerk("Shield1");
            perkSystem.GivePerk("Shield2");
            perkSystem.GivePerk("Shield3");

            perkSystem.GivePerk("ShieldRecharge1");

            perkSystem.GivePerk("Jump1");
            perkSystem.GivePerk("Jump2");
            perkSystem.GivePerk("Jump3");
            perkSystem.GivePerk("Recovery1");
            perkSystem.GivePerk("Recovery2");
            perkSystem.GivePerk("Recovery3");
        }

        /// <summary>
        /// Also resets first. Blue gets shields, the defensive mega perk, and run, jump, dash,
        /// dash-charge and warning tiers.
        /// </summary>
        void GiveBluePerks(PSCharacterPerkSystem perkSystem)
        {
            perkSystem.Reset();

            perkSystem.GivePerk("Shield1");
            perkSystem.GivePerk("Shield2");
            perkSystem.GivePerk("Shield3");
            perkSystem.GivePerk("MegaPerkDefensive");

            perkSystem.GivePerk("Run1");
            perkSystem.GivePerk("Run2");
            perkSystem.GivePerk("Run3");
            perkSystem.GivePerk("Jump1");
            perkSystem.GivePerk("Jump2");
            perkSystem.GivePerk("Dash1");
            perkSystem.GivePerk("Dash2");
            perkSystem.GivePerk("Dash3");
            perkSystem.GivePerk("DashCharge1");
            perkSystem.GivePerk("DashCharge2");
            perkSystem.GivePerk("DashCharge3");
            perkSystem.GivePerk("Warning1");
            perkSystem.GivePerk("Warning2");
            perkSystem.GivePerk("Warning3");
        }

        /// <summary>
        /// Client mirror of ServerRelegatePlayer. It changes only local character state and
        /// promotes no one, since the host's NewRed message decides who becomes red next.
        /// </summary>
        private void ClientRelegatePlayer(byte p)
        {
            m_teams[redID].RemoveMember(p);
            m_teams[blueID].AddMember(p);
            GiveBluePerks(CurrentGame.GameScreen.Characters[p].m_perkSystem);

            CurrentGame.GameScreen.Characters[p].TeamID = blueID;
            CurrentGame.GameScreen.Characters[p].Colour = m_teams[blueID].TeamColour;
            CurrentGame.GameScreen.Characters[p].Scale = 1.0f;
        }

        /// <summary>
        /// Checks only current blue members, so the red player and empty slots are ignored. An
        /// empty blue team counts as all having been red.
        /// </summary>
        private bool HaveAllBeenRed()
        {
            for (byte x = 0; x < m_teams[blueID].TeamMembers.Count; x++)
            {
                byte p = m_teams[blueID].TeamMembers[x];
                if (!m_hasBeenRed[p])
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// If every blue member has already been red, it returns 0 unchanged.
        /// ServerFindNextPromotedPlayer clears the flags before calling, so that case then arises
        /// only when the blue team is empty.
        /// </summary>
        private byte FindNextNeverBeenRed()
        {
            byte p = 0;

            if (!HaveAllBeenRed())
            {
                // Picks random blue members until one who has not been red is found. The loop only
                // runs when such a member exists, so it ends; p starts at 0, and index 0 is chosen
                // without a random pick only if it is a blue member who has not been red.
                while (m_hasBeenRed[p] || !m_teams[blueID].TeamMembers.Contains(p))
                {
                    p = m_teams[blueID].TeamMembers[FastRandom.Instance.Next(m_teams[blueID].TeamMembers.Count)];
                }
            }

            return p;
        }

        /// <summary>
        /// Host-side promotion. It starts a new rotation once every blue member has had a turn,
        /// then marks the chosen player, refills the counter, and switches their team, perks,
        /// colour, score and power-up. It sends no message; each caller announces the new red
        /// itself.
        /// </summary>
        private void ServerFindNextPromotedPlayer()
        {
            byte p = 0;

            if (HaveAllBeenRed())
            {
                ClearHasBeenRed();
            }

            p = FindNextNeverBeenRed();

            m_hasBeenRed[p] = true;

            m_redHitsLeft = (byte)(NetManager.Instance.ActiveCharacters * 2);

            m_teams[blueID].RemoveMember(p);
            m_teams[redID].AddMember(p);

            GiveRedPerks(CurrentGame.GameScreen.Characters[p].m_perkSystem);

            // The player may already be charging or setting off a detonation when chosen. The flag
            // keeps ExplosionCompleted from relegating them as soon as it finishes.
            if ((CurrentGame.GameScreen.Characters[p].CurrentState.Actions & (ActionStates.DetonateCharge | ActionStates.Detonate)) != 0)
            {
                m_newRedDetonating = true;
            }

            CurrentGame.GameScreen.Characters[p].TeamID = redID;

            CurrentGame.GameScreen.Characters[p].Colour = m_teams[redID].TeamColour;
            CurrentGame.GameScreen.Server.Players[p].CurrentFrameState.UnbankedScore = 1.0f;
            CurrentGame.GameScreen.Server.Players[p].SetPowerUp(PowerUpType.PowerAttack, false);
            CurrentGame.GameScreen.Server.Players[p].PowerUpCounter = 32767;

            m_promotionStage = true;
            m_growthTimer = 0;
        }

        /// <summary>
        /// Does nothing if the player is already red. Otherwise it relegates the current red
        /// locally first, so the client never holds two red members, then promotes the new one and
        /// restarts the growth stage.
        /// </summary>
        private void ClientPromotePlayer(byte playerID)
        {
            if (m_teams[redID].TeamMembers.Count > 0)
            {
                if (m_teams[redID].TeamMembers[0] == playerID)
                {
                    return;
                }

                ClientRelegatePlayer(m_teams[redID].TeamMembers[0]);
            }

            m_teams[blueID].RemoveMember(playerID);
            m_teams[redID].AddMember(playerID);
            GiveRedPerks(CurrentGame.GameScreen.Characters[playerID].m_perkSystem);

            PSCharacter pc = CurrentGame.GameScreen.Characters[playerID];

            pc.TeamID = redID;
            pc.Colour = m_teams[redID].TeamColour;

            m_redHitsLeft = (byte)(NetManager.Instance.ActiveCharacters * 2);

            m_promotionStage = true;
            m_growthTimer = 0;
        }

        /// <summary>
        /// Only hits on the other team count, and each victim counts once per detonation. An
        /// explosion that reaches the red player relegates them instead of killing them, and they
        /// are not added to the victim list. Returns true whenever the hit counted.
        /// </summary>
        public bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            if (victim.TeamID != detonator.TeamID && !detonator.DetonationVictims.Contains(victim))
            {
                // CHECK IF THIS IS THE RED PLAYER! 
                if (victim.PlayerIndex == Teams[redID].TeamMembers[0])
                {
                    ServerRelegatePlayer(victim.PlayerIndex);

                    NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(3);
                    msg.Write((byte)NetworkOperations.RuleUpdate);
                    msg.Write((byte)MessageTypes.NewRed);
                    msg.Write(m_teams[redID].TeamMembers[0]);

                    CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);
                }
                else
                {
                    detonator.DetonationVictims.Add(victim);
                    victim.Die();
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Banks the score as (unbanked - 1) × (victims + 1) × chain multiplier. For example,
        /// unbanked 3 with 2 victims and multiplier 1 gives 2 × 3 × 1 = 6. The detonator's unbanked
        /// score then returns to 1 and the detonator dies.
        /// </summary>
        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            PSCharacterState state = detonator.StateStack.PeekState();
            state.BankedScore += (detonator.CurrentFrameState.UnbankedScore - 1.0f) * (detonator.DetonationVictims.Count + 1) * detonator.ChainKillMultiplier;

            state.UnbankedScore = 1.0f;

            detonator.DetonationVictims.Clear();
            detonator.DetonationScore = 0;

            detonator.Die();

            // A detonation started before its owner became red only clears the flag. Any other red
            // detonator loses the red role when their explosion ends.
            if (m_newRedDetonating)
            {
                m_newRedDetonating = false;
            }
            else
            {
                // CHECK IF THIS IS THE RED PLAYER! 
                if (Teams[redID].TeamMembers.Count > 0 && detonator.PlayerIndex == Teams[redID].TeamMembers[0])
                {
                    ServerRelegatePlayer(detonator.PlayerIndex);

                    NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(3);
                    msg.Write((byte)NetworkOperations.RuleUpdate);
                    msg.Write((byte)MessageTypes.NewRed);
                    msg.Write(m_teams[redID].TeamMembers[0]);

                    CurrentGame.GameScreen.Server.SendRuleUpdateToAll(msg);
                }
            }
        }

        public bool PlayerTriggerHit(int triggerNo)
        {
            return false;
        }

        /// <summary>
        /// Applies queued messages in arrival order, removing each once it is handled, including
        /// any with an unknown sub-type. The first byte read is taken as the sub-type, so each
        /// queued buffer must sit just past the RuleUpdate opcode that the host writes first.
        /// </summary>
        private void HandleRuleUpdates()
        {
            while (m_ruleUpdateBuffer.Count > 0)
            {
                NetBuffer msg = m_ruleUpdateBuffer[0];

                MessageTypes messageType = (MessageTypes)msg.ReadByte();

                switch (messageType)
                {
                    case MessageTypes.HitsLeftChange:
                        m_redHitsLeft = msg.ReadByte();
                        break;

                    case MessageTypes.NewRed: // Set the given player as Red
                        {
                            // After the promotion, a local player who is not the new red is given
                            // blue perks, since they may have just been relegated.
                            byte newRed = msg.ReadByte();
                            ClientPromotePlayer(newRed);
                            if (newRed != CurrentGame.GameScreen.LocalPlayerIndex)
                            {
                                GiveBluePerks(CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].m_perkSystem);
                            }
                        }
                        break;

                    case MessageTypes.JoinedGame:
                        {
                            // Fields are read in the order PlayerJoined writes them: the red
                            // player index, then the hits left.
                            byte newRed = msg.ReadByte();
                            ClientPromotePlayer(newRed);
                            m_redHitsLeft = msg.ReadByte();
                            if (newRed != CurrentGame.GameScreen.LocalPlayerIndex)
                            {
                                GiveBluePerks(CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].m_perkSystem);
                            }
                        }
                        break;
                }

                m_ruleUpdateBuffer.RemoveAt(0);
            }
        }

        /// <summary>
        /// Stores a copy so the message can be applied on the next Update instead of right away.
        /// </summary>
        public void ReadRuleUpdate(NetBuffer message)
        {
            m_ruleUpdateBuffer.Add(NetBuffer.Clone(message));
        }

        public bool IsGameLeader(byte playerID, byte teamID)
        {
            return false;
        }

        /// <summary>
        /// True only for a player with a positive banked score who also holds rank 0. IsGameLeader
        /// above always returns false in this mode.
        /// </summary>
        public bool IsRoundLeader(byte playerID, byte teamID)
        {
            if (CurrentGame.GameScreen.Characters[playerID].BankedScore > 0 && GameplayScreen.Instance.Ranking.FindPlayerRank(playerID) == 0)
            {
                return true;
            }
            return false;
        }

        public void PickUpPowerup(byte playerID, byte powerUpID)
        {
            CurrentGame.GameScreen.Server.PickupPowerup(playerID, powerUpID);
        }


        /// <summary>
        /// The red player does not see their own counter; everyone else sees how many hits the red
        /// player has left.
        /// </summary>
        public void DrawUI()
        {
            GameplayScreen.Instance.UI.DrawStatusBox();

            if (m_teams[redID].TeamMembers.Count > 0 && m_teams[redID].TeamMembers[0] == CurrentGame.GameScreen.LocalPlayerIndex)
            {
                return;
            }

            string text = "Botzilla Lives: " + m_redHitsLeft;
            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, text, m_scoreTextPosition, Color.White);
        }

        /// <summary>
        /// Perks in this mode come only from GiveRedPerks and GiveBluePerks, so player perks report
        /// as off for everyone.
        /// </summary>
        public bool AllowPerks { get { return false; } }

        public bool AreCharacterPerksDisabled(byte playerID)
        {
            return true;
        }

        public void SpecialCollision(PSCharacter player)
        {
        }

        /// <summary>
        /// Draws headbands for living blue members, and the hat only while the red player is
        /// neither Dead nor in Detonate. Both use the CurrentWorld transforms that Update sets.
        /// </summary>
        public void DrawObjects(ref Effect effect)
        {
            for (int x = 0; x < m_teams[blueID].TeamMembers.Count; x++)
            {
                if (!CurrentGame.GameScreen.Characters[m_teams[blueID].TeamMembers[x]].IsDead)
                {
                    m_ninjaHeadBands[m_teams[blueID].TeamMembers[x]].DrawBatched(ref effect, Vector4.One, false);
                }
            }

            if (m_teams[redID].TeamMembers.Count > 0)
            {
                if ((CurrentGame.GameScreen.Characters[m_teams[redID].TeamMembers[0]].CurrentState.Actions & (ActionStates.Dead | ActionStates.Detonate)) == 0)
                {
                    m_botzillaHat.DrawBatched(ref effect, Vector4.One, false);
                }
            }
        }

    }
}
