/*
 * Runs capture-the-flag rules for two teams: each team owns one flag, a player scores by carrying
 * the opposing flag back to touch their own flag while it sits in base, and touching one's own
 * dropped flag returns it. The methods that broadcast through the server (SpecialCollision, the
 * attack and explosion callbacks, PlayerQuit, ServerUpdate) change flag state directly and send a
 * rule message. Other peers queue those messages through ReadRuleUpdate and apply them in order at
 * the start of the next Update via HandleRuleUpdates. The shared state is three per-team arrays
 * indexed by team ID (holder, flag object, in-base), and because the IDs are 0 and 1, XOR with 1
 * yields the other team. Team sizes are rebalanced on request, join and quit, with each move
 * broadcast so peers mirror it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.Collision.CollisionTests;
using FenmeNia;
using AdvancedModelSystem;
using Microsoft.Xna.Framework.Content;
using Lidgren.Network;
using FenmeNia.ScreenSystem;
using Lidgren.Network.Xna;
using FenmeNia.Graphics.Particles;

namespace PlainSight
{
    public class CTFRuleset : IRuleSet
    {
        /// <summary>
        /// The numeric values are the type byte of every rule message, written by the host and read
        /// back in HandleRuleUpdates, so any renumbering has to change both sides together and
        /// breaks peers still using the old numbers.
        /// </summary>
        private enum CTFMessage : int
        {
            FlagSpawn = 0,
            FlagGrab = 1,
            FlagUpdate = 2,
            FlagDrop = 3,
            FlagCapture = 4,
            FlagReturn = 5,
            InitialState = 6,
            TeamChange = 7,
        }

        /// <summary>
        /// Indexed by team ID, which is also the flag ID; the value is the index of the player
        /// carrying that flag, with 255 meaning nobody carries it. 255 is tested directly
        /// throughout, so it must never be a valid player index.
        /// </summary>
        private byte[] m_flagHolders;
        private PhysicalObject[] m_flags;
        private ParticleEmitter[] m_flagParticles;
        /// <summary>
        /// True while the team's flag sits at its spawn point. A capture needs the scorer's own
        /// flag to be in base, and touching one's own flag counts as a return only while this is
        /// false.
        /// </summary>
        private bool[] m_areFlagsInBase;
        /// <summary>
        /// One timer serves both flags: it accumulates elapsedTime while flag 0 is inactive, and
        /// both flags spawn together when it reaches 10.
        /// </summary>
        private float m_flagSpawnTimers;
        private Texture2D[] m_flagIcons;
        /// <summary>
        /// Scratch position reused by DrawOffscreenPosition for each icon; both coordinates are
        /// rewritten on every call, so nothing carries over between flags.
        /// </summary>
        private Vector2 m_flagIconPosition;
        /// <summary>
        /// Counts ServerUpdate calls, not time, so the real powerup interval depends on how often
        /// Update runs.
        /// </summary>
        private int m_powerUpTimer;
        /// <summary>
        /// Recomputed in Update for each living team member in turn; between frames they only hold
        /// the last character's values.
        /// </summary>
        private Vector4 m_colourTarget;
        private float m_scaleTarget;
        /// <summary>
        /// Rule messages from the host wait here until HandleRuleUpdates consumes them, oldest
        /// first.
        /// </summary>
        private List<NetBuffer> m_ruleUpdateBuffer;

        private PSTeam[] m_teams;
        public PSTeam[] Teams { get { return m_teams; } }

        private ScoreBoard m_scoreBoard;
        public ScoreBoard ScoreBoard { get { return m_scoreBoard; } }

        /// <summary>
        /// Both teams start with no flag carrier (255) and a colour taken from
        /// PSConstants.ColourMap by team index. On a dedicated server the flags are built here from
        /// serialized data. Elsewhere they stay null until LoadContent creates them from the flag
        /// model, which is why Reset and the FlagSpawn handler check m_flags[0] for null.
        /// </summary>
        public CTFRuleset()
        {
            m_ruleUpdateBuffer = new List<NetBuffer>();

            m_teams = new PSTeam[2];
            m_flagHolders = new byte[2];
            m_flags = new PhysicalObject[2];
            m_areFlagsInBase = new bool[2];
            m_flagParticles = new ParticleEmitter[2];
            m_flagIcons = new Texture2D[2];

            for (byte i = 0; i < m_teams.Length; ++i)
            {
                m_teams[i] = new PSTeam(PSConstants.ColourMap[i].ToVector4());
                m_flagHolders[i] = 255;
            }

            m_scoreBoard = new CTFScoreBoard();

            m_powerUpTimer = 0;

            PSScoring.SetupScoring(1, NetManager.Instance.GameInfo.MaxScore);

            if (CurrentGame.GameScreen.IsDedicatedServer)
            {
                m_flags[0] = SerializationHelper.LoadPhysicalObject("flag");
                m_flags[1] = SerializationHelper.LoadPhysicalObject("flag");
            }
        }

        #region Asset Management

        /// <summary>
        /// Both flags share one loaded model. Each flag gets its own emitter of four trails placed
        /// at its team's spawn and its own HUD icon: index 0 uses the blue icon and index 1 the
        /// red. Flags created here replace any that the constructor built.
        /// </summary>
        public void LoadContent(ContentManager content)
        {
            Level.Instance.m_playerSpawnDistance = 0f;

            //Load flags
            AdvancedModel flagModel = content.Load<AdvancedModel>("Models/flag");

            m_flags[0] = new PhysicalObject(flagModel);
            FlagTrail[] blueFlagTrail = { new FlagTrail(content), new FlagTrail(content), new FlagTrail(content), new FlagTrail(content) };
            m_flagParticles[0] = new ParticleEmitter(blueFlagTrail, 6f, Level.Instance.FlagSpawns[0], true);
            m_flagIcons[0] = content.Load<Texture2D>("Textures/UI/InGameHUD/flag_icon_blue");

            m_flags[1] = new PhysicalObject(flagModel);
            FlagTrail[] redFlagTrail = { new FlagTrail(content), new FlagTrail(content), new FlagTrail(content), new FlagTrail(content) };
            m_flagParticles[1] = new ParticleEmitter(redFlagTrail, 6f, Level.Instance.FlagSpawns[1], true);
            m_flagIcons[1] = content.Load<Texture2D>("Textures/UI/InGameHUD/flag_icon_red");
        }

        #endregion

        /// <summary>
        /// Returns the match to its pre-spawn state: scores are zeroed, flags are inactive and
        /// unheld, and the spawn timer is cleared, so the next ServerUpdate with more than one
        /// player starts the 10-unit countdown again. Queued rule messages are discarded, so
        /// anything received but not yet applied is dropped.
        /// </summary>
        public void Reset()
        {
            m_ruleUpdateBuffer.Clear();

            for (byte i = 0; i < m_teams.Length; ++i)
            {
                m_teams[i].UnbankedScore = 0;
                m_teams[i].BankedScore = 0;
            }

            // The flags can still be null if Reset runs before LoadContent on a non-dedicated
            // peer. Both flags are created together, so checking flag 0 covers the pair.
            if (m_flags[0] != null)
            {
                m_flags[0].IsActive = false;
                m_flags[1].IsActive = false;
            }

            m_flagHolders[0] = 255;
            m_flagHolders[1] = 255;

            m_areFlagsInBase[0] = false;
            m_areFlagsInBase[1] = false;

            m_flagSpawnTimers = 0f;
            Level.Instance.m_playerSpawnDistance = 0f;
        }

        public void Unload()
        {
            //Nothing required
        }

        /// <summary>
        /// Host-only tick. With one player or none, nothing happens here: no powerups, no flag
        /// spawn and no flag broadcasts. Once the flags are active, each moving flag's position and
        /// velocity are broadcast on every call, so other peers keep correcting their copy.
        /// </summary>
        private void ServerUpdate(float elapsedTime)
        {   
            if (NetManager.Instance.GameInfo.NumberOfPlayers > 1)
            {
                //Spawn powerup with a delay divided by number of connected clients
                m_powerUpTimer++;

                // More players shorten the wait. With 4 players the interval is 7200 / 4 = 1800,
                // and because the test is strictly greater, the powerup spawns on the 1801st call
                // after the last one. NumberOfPlayers is above 1 here, so the division never
                // divides by zero.
                int interval = 7200 / NetManager.Instance.GameInfo.NumberOfPlayers;
                if (m_powerUpTimer > interval)
                {
                    CurrentGame.GameScreen.Server.SpawnPowerup();
                    m_powerUpTimer = 0;
                }

                //manage Flag spawning
                if (!m_flags[0].IsActive)
                {
                    m_flagSpawnTimers += elapsedTime;

                    // The timer is zeroed rather than reduced by 10, so any overshoot, such as
                    // 10.4, is discarded instead of carried into the next countdown.
                    if (m_flagSpawnTimers >= 10f)
                    {
                        m_flagSpawnTimers = 0f;

                        // Both flags go back to their spawn points at rest and are marked in base.
                        // A two-byte message (lead byte 13, then FlagSpawn) then tells every peer
                        // to do the same.
                        m_flags[0].Reset(Level.Instance.FlagSpawns[0], Vector3.Zero, 1f, false);
                        m_areFlagsInBase[0] = true;
                        m_flags[1].Reset(Level.Instance.FlagSpawns[1], Vector3.Zero, 1f, false);
                        m_areFlagsInBase[1] = true;

                        NetBuffer ctfMsg = NetManager.Instance.Peer.CreateBuffer(2);
                        ctfMsg.Write((byte)13);
                        ctfMsg.Write((byte)CTFMessage.FlagSpawn);
                        CurrentGame.GameScreen.Server.SendRuleUpdateToAll(ctfMsg);

                        // Only a non-dedicated host shows the spawn announcement locally,
                        // alongside the broadcast.
                        if (!CurrentGame.GameScreen.IsDedicatedServer)
                        {
                            InformationBling(CTFMessage.FlagSpawn, 255, 255);
                        }
                    }
                }
                else
                {
                    if (m_flags[0].IsMoving)
                    {
                        // Capacity 15 matches the payload: lead byte, type byte and flag ID, then
                        // position and velocity as six half-precision components of 2 bytes each
                        // (3 + 12).
                        NetBuffer ctfMsg = NetManager.Instance.Peer.CreateBuffer(15);
                        ctfMsg.Write((byte)13);
                        ctfMsg.Write((byte)CTFMessage.FlagUpdate);
                        ctfMsg.Write((byte)0);
                        ctfMsg.WriteHalfPrecision(m_flags[0].actualState.Position);
                        ctfMsg.WriteHalfPrecision(m_flags[0].actualState.Velocity);
                        CurrentGame.GameScreen.Server.SendRuleUpdateToAll(ctfMsg);
                    }

                    if (m_flags[1].IsMoving)
                    {
                        NetBuffer ctfMsg = NetManager.Instance.Peer.CreateBuffer(15);
                        ctfMsg.Write((byte)13);
                        ctfMsg.Write((byte)CTFMessage.FlagUpdate);
                        ctfMsg.Write((byte)1);
                        ctfMsg.WriteHalfPrecision(m_flags[1].actualState.Position);
                        ctfMsg.WriteHalfPrecision(m_flags[1].actualState.Velocity);
                        CurrentGame.GameScreen.Server.SendRuleUpdateToAll(ctfMsg);
                    }
                }
            }
        }

        /// <summary>
        /// Runs on every peer. The host advances its own rules first, then every peer applies its
        /// queued rule messages, so flag state is current before character colours, flag positions
        /// and mesh glow are updated below.
        /// </summary>
        public void Update(float elapsedTime)
        {
            if (NetManager.Instance.IsHosting)
            {
                ServerUpdate(elapsedTime);
            }

            HandleRuleUpdates();

            //Update player colours, sizing here
            for (byte t = 0; t < (byte)m_teams.Length; ++t)
            {
                for (byte p = 0; p < (byte)m_teams[t].TeamMembers.Count; ++p)
                {
                    // Dead characters are skipped entirely, so their colour and scale stay as they
                    // were until they are alive again.
                    if (!CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].TestActionState(ActionStates.Dead))
                    {
                        // A stealth powerup fades the character towards transparent black and half
                        // scale. Otherwise the colour heads for the team colour and the scale
                        // follows the character's unbanked score through PSScoring.GetScale.
                        if (CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].CurrentState.ActivePowerUp == PowerUpType.Stealth)
                        {
                            m_colourTarget = Vector4.Zero;
                            m_scaleTarget = 0.5f;
                        }
                        else
                        {
                            m_colourTarget = m_teams[t].TeamColour;
                            m_scaleTarget = PSScoring.GetScale(CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].CurrentState.UnbankedScore);
                        }
                        
                        // A lerp with elapsedTime as the amount closes a fraction of the remaining
                        // gap each frame. At 0.016 that is about 1.6% of the difference, so the
                        // colour eases towards the target instead of snapping; the inequality test
                        // skips the work once the two match exactly.
                        if (CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].Colour != m_colourTarget)
                        {
                            CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].Colour = Vector4.Lerp(CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].Colour, m_colourTarget, elapsedTime);
                        }

                        if (CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].Scale != m_scaleTarget)
                        {
                            CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].UpdateScale(m_scaleTarget, elapsedTime);
                        }

                        CurrentGame.GameScreen.Characters[m_teams[t].TeamMembers[p]].UpdateScaleFlash();
                    }
                }
            }

            //Update Flags here
            for (byte i = 0; i < 2; ++i)
            {
                if (m_flags[i].IsActive)
                {
                    // A carried flag follows its carrier instead of running physics. The dedicated
                    // server copies the carrier's world matrix, while other peers attach the flag
                    // to the carrier's "flagbone" transform and emit trail particles from a point
                    // 2.75 scaled units up the flag.
                    if (m_flagHolders[i] != 255)
                    {
                        if (CurrentGame.GameScreen.IsDedicatedServer)
                        {
                            m_flags[i].CurrentWorld = CurrentGame.GameScreen.Characters[m_flagHolders[i]].CurrentWorld;
                        }
                        else
                        {
                            m_flags[i].CurrentWorld = CurrentGame.GameScreen.Characters[m_flagHolders[i]].GetAbsoluteBoneTransform("flagbone");
                            m_flagParticles[i].UpdateRegularSpaced(elapsedTime, m_flags[i].actualState.Position + m_flags[i].actualState.Up * 2.75f * m_flags[i].Scale, true, m_flags[i].Scale);
                        }
                    }
                    else
                    {
                        // An uncarried flag runs its own physics update. Its trail starts at the
                        // same 2.75-scaled point, is pushed along the flag's up vector at 10
                        // units, and gets time at three times the real rate.
                        m_flags[i].Update(elapsedTime);

                        if (!CurrentGame.GameScreen.IsDedicatedServer)
                        {
                            m_flagParticles[i].UpdateRegularTimed(3f * elapsedTime, m_flags[i].actualState.Position + m_flags[i].actualState.Up * 2.75f * m_flags[i].Scale, m_flags[i].actualState.Up * 10f, true, m_flags[i].Scale);
                        }
                    }
                }
            }

            UpdateGlowingMeshes(elapsedTime);
        }

        /// <summary>
        /// Each character touching a level mesh part makes that part glow in the character's
        /// colour; then every mesh part advances its glow timer, so glow applied this frame is
        /// already aged in the same call.
        /// </summary>
        public void UpdateGlowingMeshes(float elapsedTime)
        {
            //Apply glow to any meshes which collide with a character
            for (byte i = 0; i < (byte)CurrentGame.GameScreen.Characters.Length; ++i)
            {
                // -1 marks no contact; the upper bound check keeps a stale or out-of-range index
                // from reading past the mesh part array.
                if (CurrentGame.GameScreen.Characters[i].contactMeshPart != -1 && CurrentGame.GameScreen.Characters[i].contactMeshPart < Level.Instance.MeshPartOctree.MeshParts.Length)
                {
                    Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[i].contactMeshPart].ApplyGlow(CurrentGame.GameScreen.Characters[i].Colour);
                }
            }

            //Iterate all meshes to update glow timers
            for (int i = 0; i < Level.Instance.MeshPartOctree.MeshParts.Length; ++i)
            {
                Level.Instance.MeshPartOctree.MeshParts[i].UpdateGlow(elapsedTime);
            }
        }

        #region Team Management

        /// <summary>
        /// Returns the player's existing team, or else adds the player to the smaller team and
        /// returns that team, so the call is not read-only for a new player. Ties go to team 0
        /// because the comparison is strict: with 2 and 2 members the player joins team 0, with 3
        /// and 2 they join team 1.
        /// </summary>
        public byte GetTeamID(byte playerID)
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
                int lowMembers = int.MaxValue;
                byte lowID = 255;

                for (byte i = 0; i < m_teams.Length; ++i)
                {
                    if (m_teams[i].TeamMembers.Count < lowMembers)
                    {
                        lowMembers = m_teams[i].TeamMembers.Count;
                        lowID = i;
                    }
                }

                m_teams[lowID].AddMember(playerID);
                return lowID;
            }
        }

        #endregion

        /// <summary>
        /// Host-side hit handling. A victim that survives the hit is knocked along the attacker's
        /// direction of travel, with speed equal to the attacker's scale, and put into the jump
        /// state.
        /// </summary>
        public void SuccessfulAttack(PSServerCharacter attacker, PSServerCharacter victim)
        {
            attacker.AttackSuccess(victim, 1.0f, true);

            PSCharacterState victimState = victim.StateStack.PeekState();

            if (!ActionStateHelper.Test(victimState.Actions, ActionStates.Dead))
            {
                victim.SetVelocity(Global.SafeNormalise(attacker.CurrentFrameState.Velocity) * attacker.Character.Scale);
                victim.SetActive(ActionStates.Jump);
            }

            //Removed flag
            if (m_flagHolders[attacker.TeamID] == victim.PlayerIndex)
            {
                // The victim was carrying the attacker's own flag, so the hit knocks it loose. The
                // victim's perks are re-enabled, the flag loses its holder and is set moving, so
                // it falls under physics and ServerUpdate starts broadcasting its position.
                CurrentGame.GameScreen.Characters[victim.PlayerIndex].m_perkSystem.DeactivatePerks = false;

                m_flagHolders[attacker.TeamID] = 255;
                m_flags[attacker.TeamID].IsMoving = true;

                //Tell all other clients to remove the flag
                NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
                // FlagDrop carries the carrier's index and then the flag ID, the order
                // HandleRuleUpdates reads them in.
                message.Write((byte)13);
                message.Write((byte)CTFMessage.FlagDrop);
                message.Write(victim.PlayerIndex);
                message.Write(attacker.TeamID);
                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

                if (!CurrentGame.GameScreen.IsDedicatedServer)
                {
                    InformationBling(CTFMessage.FlagDrop, victim.PlayerIndex, attacker.TeamID);
                }
            }
        }

        /// <summary>
        /// Applies one detonator's blast to one victim and returns true the first time the pair is
        /// processed. Only opposing-team victims are added to DetonationVictims, so a later call
        /// with the same opponent returns false. The size of that list feeds the score in
        /// ExplosionCompleted.
        /// </summary>
        public bool ExplosionCollision(PSServerCharacter detonator, PSServerCharacter victim)
        {
            if (!detonator.DetonationVictims.Contains(victim))
            {
                if (victim.TeamID != detonator.TeamID)
                {
                    detonator.DetonationVictims.Add(victim);
                }

                // The blast chains when the detonator has the ChainDetonate powerup or is itself
                // part of a chain (its bank target is another player). In that case the victim
                // inherits the same bank target and starts its own explosion, so the chained score
                // is banked to that target too. Otherwise the victim simply dies.
                if (detonator.CurrentFrameState.ActivePowerUp == PowerUpType.ChainDetonate || detonator.bankTargetIndex != detonator.PlayerIndex)
                {
                    victim.bankTargetIndex = detonator.bankTargetIndex;
                    victim.BeginExplosion();
                }
                else
                {
                    victim.Die();
                }

                // Awarded only on the detonating local player's own peer, and only when flag
                // captures and flag returns are both already tracked, so this explosion hit
                // completes the set.
                if (!CurrentGame.GameScreen.IsDedicatedServer &&
                    detonator.PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex &&
                    PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.FlagCapture) > 0 &&
                    PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.FlagReturn) > 0)
                {
                    PSAchievement.SetAchievement(EAchievements.ACH_CTF_ALLSTAR);
                }

                //Remove flag
                if (m_flagHolders[detonator.TeamID] == victim.PlayerIndex || m_flagHolders[detonator.TeamID ^ 1] == victim.PlayerIndex)
                {
                    CurrentGame.GameScreen.Characters[victim.PlayerIndex].m_perkSystem.DeactivatePerks = false;

                    byte droppedFlagID = m_flagHolders[detonator.TeamID] == victim.PlayerIndex ? detonator.TeamID : (byte)(detonator.TeamID ^ 1);
                    m_flagHolders[droppedFlagID] = 255;
                    m_flags[droppedFlagID].IsMoving = true;

                    //Tell all other clients to remove the flag
                    NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
                    message.Write((byte)13);
                    message.Write((byte)CTFMessage.FlagDrop);
                    message.Write(victim.PlayerIndex);
                    message.Write(droppedFlagID);
                    CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

                    if (!CurrentGame.GameScreen.IsDedicatedServer)
                    {
                        InformationBling(CTFMessage.FlagDrop, victim.PlayerIndex, droppedFlagID);
                    }
                }
                
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Banks the detonator's explosion score into the bank target's state, clears the
        /// per-explosion bookkeeping and then kills the detonator. bankTargetIndex must be a valid
        /// index into Server.Players.
        /// </summary>
        public void ExplosionCompleted(PSServerCharacter detonator)
        {
            PSServerCharacter bankTarget = CurrentGame.GameScreen.Server.Players[detonator.bankTargetIndex];
            PSCharacterState bankState = bankTarget.StateStack.PeekState();
            float bankScore = bankTarget.CurrentFrameState.BankedScore;

            // Score = (unbanked - 1) × (victims + 1) × chain multiplier. For example, an unbanked
            // score of 3 with two victims and multiplier 1 gives 2 × 3 × 1 = 6. With an unbanked
            // score of exactly 1 the term is zero whatever the victim count.
            bankState.BankedScore += (detonator.CurrentFrameState.UnbankedScore - 1.0f) * (detonator.DetonationVictims.Count + 1) * detonator.ChainKillMultiplier;
            
            // The victim list is cleared before Die, so this player's next explosion starts
            // counting victims from zero.
            detonator.DetonationVictims.Clear();
            detonator.DetonationScore = 0;

            detonator.Die();

            //Remove flag
            if (m_flagHolders[detonator.TeamID ^ 1] == detonator.PlayerIndex)
            {
                // Players only pick up the opposing team's flag (the collect branch in
                // SpecialCollision is for flags other than their own), so only slot TeamID ^ 1
                // needs checking.
                CurrentGame.GameScreen.Characters[detonator.PlayerIndex].m_perkSystem.DeactivatePerks = false;

                m_flagHolders[detonator.TeamID ^ 1] = 255;
                m_flags[detonator.TeamID ^ 1].IsMoving = true;

                //Tell all other clients to remove the flag
                NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
                message.Write((byte)13);
                message.Write((byte)CTFMessage.FlagDrop);
                message.Write(detonator.PlayerIndex);
                message.Write((byte)(detonator.TeamID ^ 1));
                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

                if (!CurrentGame.GameScreen.IsDedicatedServer)
                {
                    InformationBling(CTFMessage.FlagDrop, detonator.PlayerIndex, (byte)(detonator.TeamID ^ 1));
                }
            }
        }

        /// <summary>
        /// Host-side check of one player against both flags, considering only a flag that is active
        /// and not carried. Touching one's own flag away from base returns it, and touching it in
        /// base while carrying the enemy flag captures. Touching the enemy flag picks it up. Each
        /// outcome changes state here, broadcasts one message and, on a non-dedicated host, shows
        /// the announcement.
        /// </summary>
        public void SpecialCollision(PSCharacter player)
        {
            for (byte i = 0; i < 2; ++i)
            {
                if (m_flags[i].IsActive && m_flagHolders[i] == 255)
                {
                    if (player.TeamID == i)//char's own flag
                    {
                        if (!m_areFlagsInBase[i])
                        {
                            if (SphereSphereCollisionTester.Singleton.ShapeCollisionTest(player.OuterCollisionSphere, m_flags[i].OuterCollisionSphere) == IntersectType.Intersect)
                            {
                                // Return: the flag is marked in base and placed back at its spawn
                                // point at rest.
                                m_areFlagsInBase[i] = true;
                                m_flags[i].Reset(Level.Instance.FlagSpawns[i], Vector3.Zero, 1f, false);
                                
                                NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
                                message.Write((byte)13);
                                message.Write((byte)CTFMessage.FlagReturn);
                                message.Write(player.PlayerIndex);
                                message.Write(i);
                                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

                                if (!CurrentGame.GameScreen.IsDedicatedServer)
                                {
                                    InformationBling(CTFMessage.FlagReturn, player.PlayerIndex, i);

                                    // Statistics and achievements count only on the returning
                                    // player's own peer.
                                    if (CurrentGame.GameScreen.LocalPlayerIndex == player.PlayerIndex)
                                    {
                                        PSStatistics.Instance.IncrementCount(PSStatistics.Counts.FlagReturn);
                                        if (PSStatistics.Instance.GetCount(PSStatistics.Counts.FlagReturn) >= 50)
                                        {
                                            PSAchievement.SetAchievement(EAchievements.ACH_CTF_RETURN_X);
                                        }

                                        if (PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.FlagCapture) > 0 &&
                                            PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.ExplodeKill) > 0)
                                        {
                                            PSAchievement.SetAchievement(EAchievements.ACH_CTF_ALLSTAR);
                                        }
                                    }
                                }
                            }
                        }
                        else if (m_flagHolders[i ^ 1] == player.PlayerIndex)
                        {
                            // Capture needs the player, whose team is i, to hold flag i ^ 1 and
                            // touch flag i in base. Both flags become inactive and unheld, which
                            // lets ServerUpdate start the spawn countdown again, and the team
                            // banks one point. For example, a team-0 player carrying flag 1 who
                            // touches flag 0 adds 1 to Teams[0], and the message carries flag ID
                            // 1.
                            if (SphereSphereCollisionTester.Singleton.ShapeCollisionTest(player.OuterCollisionSphere, m_flags[i].OuterCollisionSphere) == IntersectType.Intersect)
                            {
                                m_flagHolders[0] = 255;
                                m_flags[0].IsActive = false;
                                m_flagHolders[1] = 255;
                                m_flags[1].IsActive = false;
                                CurrentGame.GameScreen.Characters[player.PlayerIndex].m_perkSystem.DeactivatePerks = false;
                                CurrentGame.GameScreen.Characters[player.PlayerIndex].m_perkSystem.AddPoints(5);
                                Teams[player.TeamID].BankedScore += 1f;

                                NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
                                message.Write((byte)13);
                                message.Write((byte)CTFMessage.FlagCapture);
                                message.Write(player.PlayerIndex);
                                // The message names the captured flag, not the scoring team;
                                // receivers credit flagID ^ 1, which is the capturer's team.
                                byte teamID = (byte)(i ^ 1);
                                message.Write(teamID);
                                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

                                if (!CurrentGame.GameScreen.IsDedicatedServer)
                                {
                                    InformationBling(CTFMessage.FlagCapture, player.PlayerIndex, teamID);

                                    if (CurrentGame.GameScreen.LocalPlayerIndex == player.PlayerIndex)
                                    {
                                        PSStatistics.Instance.IncrementCount(PSStatistics.Counts.FlagCapture);
                                        if (PSStatistics.Instance.GetCount(PSStatistics.Counts.FlagCapture) >= 50)
                                        {
                                            PSAchievement.SetAchievement(EAchievements.ACH_CTF_CAPTURE_X);
                                        }

                                        if (PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.FlagReturn) > 0 &&
                                            PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.ExplodeKill) > 0)
                                        {
                                            PSAchievement.SetAchievement(EAchievements.ACH_CTF_ALLSTAR);
                                        }
                                    }
                                }
                            }
                        }
                    }
                    else//collect flag
                    {
                        // Pickup of the enemy flag: it leaves base and stops moving, which ends
                        // its physics and position broadcasts, and the carrier's perks are
                        // switched off while holding it.
                        if (SphereSphereCollisionTester.Singleton.ShapeCollisionTest(player.OuterCollisionSphere, m_flags[i].OuterCollisionSphere) == IntersectType.Intersect)
                        {
                            m_areFlagsInBase[i] = false;
                            m_flags[i].IsMoving = false;
                            m_flagHolders[i] = player.PlayerIndex;
                            CurrentGame.GameScreen.Characters[player.PlayerIndex].m_perkSystem.DeactivatePerks = true;

                            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
                            message.Write((byte)13);
                            message.Write((byte)CTFMessage.FlagGrab);
                            message.Write(player.PlayerIndex);
                            message.Write(i);
                            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

                            if (!CurrentGame.GameScreen.IsDedicatedServer)
                            {
                                InformationBling(CTFMessage.FlagGrab, player.PlayerIndex, i);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// No trigger means anything in this ruleset, so every trigger number gets false.
        /// </summary>
        public bool PlayerTriggerHit(int triggerNo)
        {
            return false;
        }

        /// <summary>
        /// Drains the queue oldest first. For each message it reads the type byte, then that type's
        /// fields, and applies them to this peer's copy of the flag and team state. A case with an
        /// out-of-range ID stops early, but the message is still removed, so one bad message never
        /// blocks the messages behind it.
        /// </summary>
        private void HandleRuleUpdates()
        {
            while (m_ruleUpdateBuffer.Count > 0)
            {
                NetBuffer message = m_ruleUpdateBuffer[0];
                CTFMessage msgType = (CTFMessage)message.ReadByte();

                switch (msgType)
                {
                    case CTFMessage.FlagSpawn:
                        m_areFlagsInBase[0] = true;
                        m_areFlagsInBase[1] = true;

                        if(m_flags[0] != null)
                        {
                            m_flags[0].Reset(Level.Instance.FlagSpawns[0], Vector3.Zero, 1f, false);
                            m_flags[1].Reset(Level.Instance.FlagSpawns[1], Vector3.Zero, 1f, false);
                        }

                        InformationBling(CTFMessage.FlagSpawn, 255, 255);
                        break;

                    case CTFMessage.FlagGrab:
                        byte playerID = message.ReadByte();
                        byte flagID = message.ReadByte();

                        // Both IDs come off the wire, so they are range-checked before indexing
                        // the flag arrays and the character array.
                        if (!IsValidFlagID(flagID) || !IsValidPlayerID(playerID))
                        {
                            break;
                        }

                        m_areFlagsInBase[flagID] = false;
                        m_flags[flagID].IsMoving = false;
                        m_flagHolders[flagID] = playerID;

                        // Only the carrier's own peer sets the perk flag; m_flagHolders, set just
                        // above, is what AreCharacterPerksDisabled reports for every player.
                        if (CurrentGame.GameScreen.LocalPlayerIndex == playerID)
                        {
                            GameplayScreen.Instance.Characters[playerID].m_perkSystem.DeactivatePerks = true;
                        }

                        InformationBling(msgType, playerID, flagID);
                        break;

                    case CTFMessage.FlagUpdate:
                        // All fields are read before the ID check, following the layout written by
                        // ServerUpdate: flag ID, then position, then velocity.
                        flagID = message.ReadByte();
                        Vector3 position = message.ReadHalfPrecisionVector3();
                        Vector3 velocity = message.ReadHalfPrecisionVector3();

                        if (!IsValidFlagID(flagID))
                        {
                            break;
                        }

                        // The host's values overwrite this peer's flag state, so local simulation
                        // drift is corrected with every update the host sends.
                        m_flags[flagID].Reset(position, velocity, 1f, false);
                        break;

                    case CTFMessage.FlagDrop:
                        playerID = message.ReadByte();
                        flagID = message.ReadByte();

                        if (!IsValidFlagID(flagID) || !IsValidPlayerID(playerID))
                        {
                            break;
                        }

                        m_flags[flagID].IsMoving = true;
                        m_flagHolders[flagID] = 255;

                        if (CurrentGame.GameScreen.LocalPlayerIndex == playerID)
                        {
                            GameplayScreen.Instance.Characters[playerID].m_perkSystem.DeactivatePerks = false;
                        }

                        InformationBling(msgType, playerID, flagID);
                        break;

                    case CTFMessage.FlagCapture:
                        playerID = message.ReadByte();
                        flagID = message.ReadByte();

                        if (!IsValidFlagID(flagID) || !IsValidPlayerID(playerID))
                        {
                            break;
                        }

                        // Mirrors the host's capture: both flags become inactive and unheld.
                        // flagID is the captured flag, so flagID ^ 1 is the capturing team and
                        // gets the point; for example, flagID 1 credits Teams[0].
                        m_flagHolders[0] = 255;
                        m_flags[0].IsActive = false;
                        m_flagHolders[1] = 255;
                        m_flags[1].IsActive = false;

                        Teams[flagID^1].BankedScore += 1f;

                        if (CurrentGame.GameScreen.LocalPlayerIndex == playerID)
                        {
                            GameplayScreen.Instance.Characters[playerID].m_perkSystem.DeactivatePerks = false;
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.FlagCapture);
                            if (PSStatistics.Instance.GetCount(PSStatistics.Counts.FlagCapture) >= 50)
                            {
                                PSAchievement.SetAchievement(EAchievements.ACH_CTF_CAPTURE_X);
                            }

                            if (PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.FlagReturn) > 0 &&
                                PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.ExplodeKill) > 0)
                            {
                                PSAchievement.SetAchievement(EAchievements.ACH_CTF_ALLSTAR);
                            }
                        }

                        // Every peer whose local player is on the capturing team adds 5 perk
                        // points to that player, not only the capturer's peer.
                        if (GameplayScreen.Instance.LocalPlayer.TeamID == (flagID ^ 1))
                        {
                            GameplayScreen.Instance.LocalPlayer.m_perkSystem.AddPoints(5);
                        }

                        InformationBling(msgType, playerID, flagID);
                        break;

                    case CTFMessage.FlagReturn:
                        playerID = message.ReadByte();
                        flagID = message.ReadByte();

                        if (!IsValidFlagID(flagID) || !IsValidPlayerID(playerID))
                        {
                            break;
                        }

                        // The returned flag is placed at its spawn point at rest, unheld and in
                        // base.
                        m_flags[flagID].Reset(Level.Instance.FlagSpawns[flagID], Vector3.Zero, 1f, false);
                        m_flagHolders[flagID] = 255;
                        m_areFlagsInBase[flagID] = true;

                        if (CurrentGame.GameScreen.LocalPlayerIndex == playerID)
                        {
                            PSStatistics.Instance.IncrementCount(PSStatistics.Counts.FlagReturn);
                            if (PSStatistics.Instance.GetCount(PSStatistics.Counts.FlagReturn) >= 50)
                            {
                                PSAchievement.SetAchievement(EAchievements.ACH_CTF_RETURN_X);
                            }

                            if (PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.FlagCapture) > 0 &&
                                PSStatistics.Instance.GetTrackingCount(PSStatistics.Counts.ExplodeKill) > 0)
                            {
                                PSAchievement.SetAchievement(EAchievements.ACH_CTF_ALLSTAR);
                            }
                        }

                        InformationBling(msgType, playerID, flagID);
                        break;

                    // Mirrors PlayerJoined's layout. The boolean per flag is the flag's moving
                    // state: true is followed by position and velocity, false by a holder byte. A
                    // holder of 255 or an out-of-range index puts the flag back at its spawn,
                    // while a valid index attaches the flag to that carrier. Flag 1's fields
                    // follow flag 0's, so they must be read in this order.
                    case CTFMessage.InitialState:
                        bool isFlagActive = message.ReadBoolean();
                        if (isFlagActive)
                        {
                            position = message.ReadHalfPrecisionVector3();
                            velocity = message.ReadHalfPrecisionVector3();

                            m_flags[0].Reset(position, velocity, 1f, false);                            
                        }
                        else
                        {
                            playerID = message.ReadByte();
                            if (playerID != 255 && IsValidPlayerID(playerID))
                            {
                                m_flagHolders[0] = playerID;
                                m_flags[0].IsActive = true;
                                m_flags[0].IsMoving = false;
                            }
                            else
                            {
                                m_flags[0].Reset(Level.Instance.FlagSpawns[0], Vector3.Zero, 1f, false);
                            }
                        }

                        isFlagActive = message.ReadBoolean();
                        if (isFlagActive)
                        {
                            position = message.ReadHalfPrecisionVector3();
                            velocity = message.ReadHalfPrecisionVector3();

                            m_flags[1].Reset(position, velocity, 1f, false);                            
                        }
                        else
                        {
                            playerID = message.ReadByte();
                            if (playerID != 255 && IsValidPlayerID(playerID))
                            {
                                m_flagHolders[1] = playerID;
                                m_flags[1].IsActive = true;
                                m_flags[1].IsMoving = false;
                            }
                            else
                            {
                                m_flags[1].Reset(Level.Instance.FlagSpawns[1], Vector3.Zero, 1f, false);
                            }
                        }
                        break;
                    // A team move already carried out on the host is repeated here, after checking
                    // that the player index exists.
                    case CTFMessage.TeamChange:
                        playerID = message.ReadByte();
                        if (IsValidPlayerID(playerID))
                        {
                            ClientChangeTeam(playerID);
                        }
                        break;
                }

                // Removal comes after the switch, so it also runs for cases that stopped early on
                // invalid IDs.
                m_ruleUpdateBuffer.RemoveAt(0);
            }
        }

        /// <summary>
        /// Accepts only 0 and 1, the two slots of m_flags.
        /// </summary>
        private bool IsValidFlagID(byte flagID)
        {
            return flagID < m_flags.Length;
        }

        private bool IsValidPlayerID(byte playerID)
        {
            return playerID < CurrentGame.GameScreen.Characters.Length;
        }

        //Handles updates from server dealing with flags (including spawning on start and after the spawn timer resets)
        public void ReadRuleUpdate(NetBuffer message)
        {
            // Messages are not applied on arrival; they are queued and handled at the next Update
            // in the order received.
            m_ruleUpdateBuffer.Add(NetBuffer.Clone(message));
        }

        /// <summary>
        /// Shows a HUD message for a flag event. For every event except spawn, the message chosen
        /// depends on whether the flag belongs to the local player's team, and the named player is
        /// the one in the event, so playerID must index an existing character. Spawn passes 255 for
        /// both IDs and uses neither.
        /// </summary>
        private void InformationBling(CTFMessage messageType, byte playerID, byte flagID)
        {
            switch (messageType)
            {
                case CTFMessage.FlagSpawn:
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "FLAG");
                    break;
                case CTFMessage.FlagGrab:
                    if (flagID != GameplayScreen.Instance.LocalPlayer.TeamID)
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OFST", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    else
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "UFST", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    break;
                case CTFMessage.FlagDrop:
                    if (flagID != GameplayScreen.Instance.LocalPlayer.TeamID)
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OFDR", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    else
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "UFDR", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    break;
                case CTFMessage.FlagCapture:
                    if (flagID != GameplayScreen.Instance.LocalPlayer.TeamID)
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OFCP", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    else
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "UFCP", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    break;
                case CTFMessage.FlagReturn:
                    if (flagID != GameplayScreen.Instance.LocalPlayer.TeamID)
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "OFRT", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    else
                    {
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "UFRT", GameplayScreen.Instance.Characters[playerID].Name);
                    }
                    break;
            }
        }

        /// <summary>
        /// True for a team with a positive banked score that is ranked first. playerID is not
        /// consulted, so every member of that team qualifies, and a 0-0 game has no leader.
        /// </summary>
        public bool IsGameLeader(byte playerID, byte teamID)
        {
            if (Teams[teamID].BankedScore > 0 && GameplayScreen.Instance.Ranking.FindTeamRank(teamID) == 0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// A player leads the round while carrying the opposing team's flag.
        /// </summary>
        public bool IsRoundLeader(byte playerID, byte teamID)
        {
            if (m_flagHolders[teamID ^ 1] == playerID)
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
        /// Edge icons are drawn only for active flags, after the status box.
        /// </summary>
        public void DrawUI()
        {
            GameplayScreen.Instance.UI.DrawStatusBox();

            if (m_flags[0].IsActive)
            {
                DrawOffscreenPosition(0);
            }

            if (m_flags[1].IsActive)
            {
                DrawOffscreenPosition(1);
            }
        }

        /// <summary>
        /// Places a flag's icon on the screen edge in the direction of an off-screen flag and
        /// rotates it to point outwards. A flag whose position is inside the camera frustum or on
        /// its boundary gets no icon.
        /// </summary>
        private void DrawOffscreenPosition(byte flagID)
        {
            if (GameplayScreen.Instance.Camera.CollisionFrustum.Contains(m_flags[flagID].actualState.Position) != ContainmentType.Disjoint)
            {
                return;
            }

            // alongUp is measured against the camera's down vector and alongRight against its
            // right vector; both lie between -1 and 1 because cameraDir is unit length. Values
            // beyond ±0.5 pin the icon to an edge. Between them the value maps linearly across the
            // screen: alongRight 0.2 gives X = 1.2 × 0.5 = 60% of the width.
            Vector3 cameraDir = Global.SafeNormalise(m_flags[flagID].actualState.Position - GameplayScreen.Instance.Camera.actualState.Position);
            float alongUp = Vector3.Dot(cameraDir, -GameplayScreen.Instance.Camera.actualState.Up);
            float alongRight = Vector3.Dot(cameraDir, GameplayScreen.Instance.Camera.actualState.Right);

            float angle = 0;//info for sprite

            //huge mess to find where sprite should be placed and which orientation to give it, cos I'm lazy
            if (alongUp < -0.5f)
            {
                //bottom
                m_flagIconPosition.Y = 0;
            }
            else if (alongUp > 0.5f)
            {
                //top
                m_flagIconPosition.Y = ScreenManager.ScreenHeight;
                angle = MathHelper.Pi;
            }
            else
            {
                // Screen Y grows downwards, so a flag further below the camera (larger alongUp)
                // lands lower on screen; alongUp 0 gives half the height.
                m_flagIconPosition.Y = (alongUp + 1) * 0.5f * ScreenManager.ScreenHeight;
            }

            // The horizontal test runs after the vertical one and overwrites the angle, so a flag
            // pinned at both the top and the right is drawn in that corner with the right-edge
            // rotation.
            if (alongRight > 0.5f)
            {
                //right
                m_flagIconPosition.X = ScreenManager.ScreenWidth;
                angle = MathHelper.PiOver2;
            }
            else if (alongRight < -0.5f)
            {
                //left
                m_flagIconPosition.X = 0;
                angle = 3f * MathHelper.PiOver2;
            }
            else
            {
                m_flagIconPosition.X = (alongRight + 1) * 0.5f * ScreenManager.ScreenWidth;
            }

            // For a flag behind the camera, the mapping above can leave the icon mid-screen, so
            // the icon is pushed to whichever edge its offset from the centre leans towards most.
            // On a 1280 × 720 screen, an icon at (960, 400) has offsets 0.5 and about 0.11, so it
            // moves to X = 1280 with the right-edge angle.
            if (!GameplayScreen.Instance.Camera.CollisionFrustum.IsPointInFront(m_flags[flagID].actualState.Position))
            {
                float xDelta = ScreenManager.ScreenWidth / 2f;
                float yDelta = ScreenManager.ScreenHeight / 2f;
                float xOffset = (m_flagIconPosition.X - xDelta) / xDelta;
                float yOffset = (m_flagIconPosition.Y - yDelta) / yDelta;

                if (Math.Abs(xOffset) > Math.Abs(yOffset))
                {
                    if (m_flagIconPosition.X > xDelta)
                    {
                        m_flagIconPosition.X = ScreenManager.ScreenWidth;
                        angle = MathHelper.PiOver2;
                    }
                    else
                    {
                        m_flagIconPosition.X = 0;
                        angle = 3f * MathHelper.PiOver2;
                    }
                }
                else
                {
                    if (m_flagIconPosition.Y > yDelta)
                    {
                        m_flagIconPosition.Y = ScreenManager.ScreenHeight;
                        angle = MathHelper.Pi;
                    }
                    else
                    {
                        m_flagIconPosition.Y = 0;
                    }
                }
            }

            // The origin is the texture's top-left and the scale is 0.3, so the icon rotates about
            // that corner, which sits on the chosen edge point.
            ScreenManager.SpriteBatch.Draw(m_flagIcons[flagID], m_flagIconPosition, null, Color.White, angle, Vector2.Zero, 0.3f, SpriteEffects.None, 0f);
        }

        public void DrawScores()
        {
            m_scoreBoard.Draw();
        }

        /// <summary>
        /// Draws both flags, tinted with their team colours, when flag 0 is active. The same effect
        /// is re-coloured between the two draws, so the colour parameter has to be set before each
        /// Draw.
        /// </summary>
        public void DrawObjects(ref Effect effect)
        {
            if (m_flags[0].IsActive)
            {
                EffectParameterManager.SetParameter(ref effect, EffectParameterName.Colour, Teams[0].TeamColour);
                m_flags[0].Draw(ref effect);

                EffectParameterManager.SetParameter(ref effect, EffectParameterName.Colour, Teams[1].TeamColour);
                m_flags[1].Draw(ref effect);
            }
        }

        public bool AllowPerks
        {
            get { return true; }
        }

        /// <summary>
        /// Host-side. While the flags are in play, only the new player is sent the full flag state
        /// in the InitialState layout; with the flags inactive nothing is sent, and the joiner
        /// learns of the next spawn from FlagSpawn. If the join made the joiner's team the larger
        /// one, the oldest pending request to leave that team is then granted.
        /// </summary>
        public void PlayerJoined(byte playerIndex)
        {
            //Give client the current flag state
            NetBuffer message;
            if (m_flags[0].IsActive)
            {
                if (m_flags[0].IsMoving)
                {
                    if (m_flags[1].IsMoving)
                    {
                        // Capacity depends on how many flags are moving. A moving flag writes 12
                        // bytes of half-precision position and velocity where a resting or carried
                        // flag writes a single holder byte, so each moving flag adds 11: 6, 17 or
                        // 28.
                        message = NetManager.Instance.Peer.CreateBuffer(28);
                    }
                    else
                    {
                        message = NetManager.Instance.Peer.CreateBuffer(17);
                    }
                }
                else if (m_flags[1].IsMoving)
                {
                    message = NetManager.Instance.Peer.CreateBuffer(17);
                }
                else
                {
                    message = NetManager.Instance.Peer.CreateBuffer(6);
                }

                message.Write((byte)13);
                message.Write((byte)CTFMessage.InitialState);

                message.Write(m_flags[0].IsMoving);
                if (m_flags[0].IsMoving)
                {
                    message.WriteHalfPrecision(m_flags[0].actualState.Position);
                    message.WriteHalfPrecision(m_flags[0].actualState.Velocity);
                }
                else
                {
                    message.Write(m_flagHolders[0]);
                }

                message.Write(m_flags[1].IsMoving);
                if (m_flags[1].IsMoving)
                {
                    message.WriteHalfPrecision(m_flags[1].actualState.Position);
                    message.WriteHalfPrecision(m_flags[1].actualState.Velocity);
                }
                else
                {
                    message.Write(m_flagHolders[1]);
                }

                CurrentGame.GameScreen.Server.SendRuleUpdate(message, playerIndex);
            }

            //Check for teams bigger than 1 which were denied
            int joinedTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            if (m_teams[joinedTeam].TeamMembers.Count > m_teams[joinedTeam ^ 1].TeamMembers.Count)
            {
                if(m_teams[joinedTeam].TeamChangeRequests.Count > 0)
                {
                    byte requestID = m_teams[joinedTeam].TeamChangeRequests.Dequeue();

                    TeamChange(requestID);
                }
            }
        }

        /// <summary>
        /// Host-side cleanup for a leaving player. It drops any flag they carried, grants a pending
        /// switch if the quit left the other team larger, and forces switches while one team leads
        /// by two or more. It resets the match when at most one active character remains.
        /// </summary>
        public void PlayerQuit(byte playerIndex)
        {
            NetBuffer message;
            //If this client was carrying a flag then send message to remove the flag
            if (m_flagHolders[0] == playerIndex || m_flagHolders[1] == playerIndex)
            {
                // The quitting player could only be carrying the opposing flag, so the slot is
                // found from their team rather than from which of the two tests matched.
                m_flagHolders[CurrentGame.GameScreen.Characters[playerIndex].TeamID ^ 1] = 255;
                m_flags[CurrentGame.GameScreen.Characters[playerIndex].TeamID ^ 1].IsMoving = true;

                //Tell all other clients to remove the flag
                message = NetManager.Instance.Peer.CreateBuffer(4);
                message.Write((byte)13);
                message.Write((byte)CTFMessage.FlagDrop);
                message.Write(playerIndex);
                message.Write((byte)(CurrentGame.GameScreen.Characters[playerIndex].TeamID ^ 1));
                CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);
            }

            //Check for teams bigger than 1 which were denied
            int changingTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            // The leaver's team is now the smaller one, so the oldest player queued to leave the
            // other team can be moved across.
            if (m_teams[changingTeam].TeamMembers.Count < m_teams[changingTeam ^ 1].TeamMembers.Count)
            {
                if (m_teams[changingTeam ^ 1].TeamChangeRequests.Count > 0)
                {
                    byte requestID = m_teams[changingTeam ^ 1].TeamChangeRequests.Dequeue();

                    TeamChange(requestID);
                }
            }

            //Check for players that may need to switch (in case of traitour)
            int teamSwitch = m_teams[0].TeamMembers.Count - m_teams[1].TeamMembers.Count;

            // For example, counts of 3 and 1 give teamSwitch 2: one member of team 0 is moved,
            // leaving 2 and 2, and the loop ends when teamSwitch drops to 1.
            if (teamSwitch >= 2)//Team 0 (blue) is spare
            {
                for (; teamSwitch >= 2; --teamSwitch)
                {
                    TeamChange(m_teams[0].TeamMembers[0]);
                }
            }
            else if (teamSwitch <= -2)//Team 1 (red) is spare
            {
                for (; teamSwitch <= -2; ++teamSwitch)
                {
                    TeamChange(m_teams[1].TeamMembers[1]);
                }
            }

            // With one active character or none, the match cannot continue: the rules are reset,
            // every powerup is deactivated and the round goes back to waiting for players.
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
        /// Handles a player's request to switch teams. Leaving the larger team happens at once.
        /// Otherwise the switch happens only as a swap with the oldest player waiting to leave the
        /// other team. With nobody waiting, the request is queued once on the player's current team
        /// until a join, a quit or an opposing request can pair it.
        /// </summary>
        public void ServerChangeTeam(byte playerIndex)
        {
            int currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;

            if (this.m_teams[currentTeam].TeamMembers.Count > this.m_teams[currentTeam ^ 1].TeamMembers.Count)
            {
                TeamChange(playerIndex);
            }
            else
            {
                if (this.m_teams[currentTeam ^ 1].TeamChangeRequests.Count > 0)
                {
                    TeamChange(playerIndex);

                    byte requestID = this.m_teams[currentTeam ^ 1].TeamChangeRequests.Dequeue();

                    TeamChange(requestID);
                }
                else
                {
                    if (!this.m_teams[currentTeam].TeamChangeRequests.Contains(playerIndex))
                    {
                        this.m_teams[currentTeam].TeamChangeRequests.Enqueue(playerIndex);
                    }
                }
            }
        }

        /// <summary>
        /// Host-side move of one player to the other team. The player is killed first, then
        /// membership and TeamID are flipped, the local ranking is updated when the host has a
        /// screen, and every peer is told so ClientChangeTeam can repeat the move there. It does
        /// not check balance; callers decide whether the move is allowed.
        /// </summary>
        private void TeamChange(byte playerIndex)
        {
            CurrentGame.GameScreen.Server.Players[playerIndex].Die();

            byte currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            this.m_teams[currentTeam ^ 1].AddMember(playerIndex);
            this.m_teams[currentTeam].RemoveMember(playerIndex); 
            CurrentGame.GameScreen.Characters[playerIndex].TeamID = (byte)(currentTeam ^ 1);

            if (!CurrentGame.GameScreen.IsDedicatedServer)
            {
                GameplayScreen.Instance.Ranking.ChangeTeam(playerIndex, currentTeam, CurrentGame.GameScreen.Characters[playerIndex].TeamID);
            }

            // Created without a size hint, unlike the other rule messages; the payload is the lead
            // byte, the type byte and the player index.
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer();
            message.Write((byte)13);
            message.Write((byte)CTFMessage.TeamChange);
            message.Write(playerIndex);
            CurrentGame.GameScreen.Server.SendRuleUpdateToAll(message);

            if (CurrentGame.GameScreen.Chat != null)
            {
                CurrentGame.GameScreen.Chat.ReceiveChatMessage(255, CurrentGame.GameScreen.Characters[playerIndex].Name + " has switched teams");
            }
        }

        /// <summary>
        /// Peer-side mirror of TeamChange without the kill, which the host performs. Ranking and
        /// Chat are used without null checks, so this expects a full game screen with chat.
        /// </summary>
        public void ClientChangeTeam(byte playerIndex)
        {
            byte currentTeam = CurrentGame.GameScreen.Characters[playerIndex].TeamID;
            this.m_teams[currentTeam ^ 1].AddMember(playerIndex);
            this.m_teams[currentTeam].RemoveMember(playerIndex);
            CurrentGame.GameScreen.Characters[playerIndex].TeamID = (byte)(currentTeam ^ 1);

            GameplayScreen.Instance.Ranking.ChangeTeam(playerIndex, currentTeam, CurrentGame.GameScreen.Characters[playerIndex].TeamID);
            CurrentGame.GameScreen.Chat.ReceiveChatMessage(255, CurrentGame.GameScreen.Characters[playerIndex].Name + " has switched teams");
        }

        /// <summary>
        /// True for whichever player carries either flag, matching where DeactivatePerks is
        /// switched on and off in the flag events.
        /// </summary>
        public bool AreCharacterPerksDisabled(byte playerID)
        {
            if (m_flagHolders != null && (m_flagHolders[0] == playerID || m_flagHolders[1] == playerID))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
