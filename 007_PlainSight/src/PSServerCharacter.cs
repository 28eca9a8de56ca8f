using System.Collections.Generic;
using Lidgren.Network;
using Lidgren.Dynamics;

using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Physics;
using FenmeNia.ScreenSystem;
using FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    /// <summary>
    /// Encapsulates a player on the server, which includes keeping track of AFK status
    /// player entity state, the player's node in the Lidgren.Dynamics system and various
    /// other meta-data
    /// </summary>
    public class PSServerCharacter : IPSNetworkedCharacter
    {
        private PSCharacter m_character;
        private PSCharacterState m_currentFrameState;
        private PSLocal m_local;
        public bool IsAdmin;
        
        /// <summary>
        /// The index of the player to credit their score to on the host
        /// </summary>
        public byte bankTargetIndex;

        public short PowerUpCounter;
        /// <summary>
        /// Starts at 1 and returns to 1 in PrepareToSpawn.
        /// </summary>
        private int m_killMultiplier=1;
        /// <summary>
        /// Chain-kill counts that raise the multiplier, indexed by the current multiplier. Starting
        /// at 1, kills 2, 4, 8, 16 and 20 raise it to 2–6; index 0 is never read.
        /// </summary>
        private static int[] m_comboStacks=new int[]{0,2,4,8,16,20};

        /// <summary>
        /// Gets the index of the player to have their score marked
        /// </summary>
        public byte PlayerIndex
        {
            get { return m_character.PlayerIndex; }
        }

        /// <summary>
        /// Gets the team of the player
        /// </summary>
        public byte TeamID
        {
            get { return m_character.TeamID; }
        }

        public NetConnection Connection;

        public int ChainKillMultiplier
        {
            get { return m_killMultiplier; }
        }

        /// <summary>
        /// Gets the character representing the player on this peer
        /// </summary>
        public PSCharacter Character 
        {
            get { return m_character; }
        }

        /// <summary>
        /// Gets or sets the time difference between the player and the host
        /// </summary>
        public double TimeOffset;

        public List<PSServerCharacter> DetonationVictims { get; set; }
        public uint DetonationScore { get; set; }

        /// <summary>
        /// Stores the absolute deadline for the player to be spawned again
        /// </summary>
        public double NextSpawn;

        private bool m_hasRespawnData;

        /// <summary>
        /// gets whether the player has enough information to respawn
        /// </summary>
        public bool HasRespawnData
        {
            get { return m_hasRespawnData; }
        }

        private int m_chainKills=0;
        
        public AuthoritativeStack<PSCharacterState> StateStack;

        public PSCharacterState CurrentFrameState
        {
            get { return m_currentFrameState; }
            set { m_currentFrameState = value; }
        }

        public PSLocal Local
        {
            get { return m_local; }
        }

        /// <summary>
        /// Stores the time step of the last collision this character raised
        /// </summary>
        public uint LastCollisionTick { get; set; }

        /// <summary>
        /// Gets or sets the chosen spawn point by the host
        /// </summary>
        public int SpawnIndex { get; set; }

        /// <summary>
        /// Gets or sets whether a player can be spawned (either from being a normal
        /// player or havingthe respawn key pressed). If it is false, the host will not spawn this player
        /// </summary>
        public bool Spawnable { get; set; }

        /// <summary>
        /// Initialises a client, its connection and its initial state
        /// </summary>
        /// <param name="character">The character that describes the player</param>
        /// <param name="conn">The connection this character is on, or null if on host</param>
        public PSServerCharacter(PSCharacter character, NetConnection conn, bool isHostingCharacter)
        {
            m_character = character;
            
            // Local player, no connection... local player is admin
            Connection = conn;
            

            CurrentFrameState = new PSCharacterState(character);
            

            // Set the start state
            CurrentFrameState.UnbankedScore = 1.0f;
            // Starts dead, with the same unbanked score of 1 that Die restores.
            CurrentFrameState.Actions = ActionStates.Dead;
            DetonationVictims = new List<PSServerCharacter>();
            // The stack is seeded with the start state, so PeekState has a state before any change
            // arrives.
            StateStack = new AuthoritativeStack<PSCharacterState>(CurrentFrameState, 32, PSConstants.TickSpan);

            // Set recommended spawn - forces host to decide over all peers when characters respawn
            SpawnIndex = -1;
            Spawnable = false;

            // Score is credited to this player until the bank target is changed; Die points it
            // back here.
            bankTargetIndex = m_character.PlayerIndex;
            m_local = new PSLocal(bankTargetIndex);

            // Only the hosting character is made admin here.
            if (isHostingCharacter)
                IsAdmin = true;
        }

        /// <summary>
        /// Shared scratch reference; every method reloads it from PeekState first, so nothing
        /// carries over between calls.
        /// </summary>
        private PSCharacterState tempState;

        /// <summary>
        /// Receives a change from the client (which must be checked for server-side integrity), 
        /// and pushes it into the dynamics state
        /// </summary>
        /// <param name="change"></param>
        public void ReceiveChange(PSCharacterStateChange change)
        {
            // After Unload the stack is null and changes are ignored. Otherwise changes are
            // dropped while the top state is Repelled or Dead.
            if (StateStack != null)
            {
                tempState = StateStack.PeekState();

                // Don't accept action changes while grounded or repelling
                if ((tempState.Actions & (ActionStates.Repelled | ActionStates.Dead)) == 0)
                    StateStack.Add(change);
            }
        }

        public override string ToString()
        {
            if (m_character == null)
                return "[PSServerCharacter #???]";

            return "[PSServerCharacter #" + m_character.PlayerIndex + "]";
        }

        /// <summary>
        /// Replaces all actions with Detonate, stops the character and restarts the action timer.
        /// </summary>
        public void BeginExplosion()
        {
            tempState = StateStack.PeekState();
            tempState.Actions = ActionStates.Detonate;
            tempState.Velocity = Vector3.Zero;
            tempState.ActionDurationTicks = 0;
        }

        public void Die()
        {
            tempState = StateStack.PeekState();
            // Player-controlled characters outside Survival, and always the local player, must be
            // made spawnable again before the host respawns them; other characters keep their
            // flag.
            if ((Character.IsPlayerControlled && NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.Survival) || PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                Spawnable = false;
            tempState.MovementInput = Vector2.Zero;
            tempState.Actions = ActionStates.Dead;
            tempState.Velocity = Vector3.Zero;
            tempState.UnbankedScore = 1.0f;
            tempState.ActivePowerUp = PowerUpType.None;
            tempState.ContactMeshPart = -1;
            bankTargetIndex = m_character.PlayerIndex;
            // Respawn timing and the chain reset happen before the character's own Die runs.
            PrepareToSpawn();
            Character.Die();
        }

        public void PrepareToSpawn()
        {
            // Respawn is due 4 units of ScreenManager.TotalTime after death; the old spawn data is
            // invalidated and the chain combo is cleared.
            NextSpawn = ScreenManager.TotalTime + 4;
            m_hasRespawnData = false;
            m_chainKills = 0;
            m_killMultiplier = 1;
        }

        /// <summary>
        /// Initialises respawn data from spawn points. This causes HasRespawnData to become true
        /// </summary>
        public void InitRespawnData()
        {
            tempState = StateStack.PeekState();

            // -1 means the host has not picked a point, so one is chosen from the team's share.
            int staticSpawn = SpawnIndex;
            // get spawn position
            if (Level.Instance.m_playerSpawnDistance == 0 && Level.Instance.SpawnPoints.Length > 0)
            {
                // static spawn
                if (staticSpawn == -1)
                {
                    // Team 0 draws from the first half of the points and team 1 from the second;
                    // with 10 points that is 0–4 and 5–9.
                    int lower = (int)(m_character.TeamID * 0.5f * Level.Instance.SpawnPoints.Length);
                    int upper = (int)((m_character.TeamID * 0.5f + 0.5f) * Level.Instance.SpawnPoints.Length);
                    staticSpawn = NetRandom.Instance.Next(lower, upper);
                    // Keeps the index inside the array when a team's range reaches or passes its
                    // end, as for team IDs above 1.
                    if (staticSpawn >= Level.Instance.SpawnPoints.Length)
                        staticSpawn = Level.Instance.SpawnPoints.Length - 1;
                }

                // mark point so no other players spawn there for a while
                Level.Instance.SpawnPoints[staticSpawn].LastUsed = ScreenManager.TotalTime;

                Matrix spawnWorld = Level.Instance.SpawnPoints[staticSpawn].World;

                // Set the position and orientation from the spawn point
                tempState.Position = spawnWorld.Translation;
                Vector3 spawnScale, spawnTranslation;
                Quaternion spawnRotation;
                // Only the rotation is taken from the decomposition; position was read from the
                // translation above.
                spawnWorld.Decompose(out spawnScale, out spawnRotation, out spawnTranslation);
                tempState.Rotation = spawnRotation;
            }
            else
            {
                // dynamic spawn
                Quaternion alignment = Quaternion.Identity;
                // Dynamic spawn places the character along a random direction at the level's spawn
                // distance, with "up" aligned to that direction.
                Vector3 displacementUp = FastRandom.Instance.NextUniformVector3();
                PhysicsController.GetAlignment(displacementUp, "up", ref alignment, 1f, 1f);
                tempState.Position = displacementUp * Level.Instance.m_playerSpawnDistance;
                tempState.Rotation = alignment;
            }
            // Set last, so HasRespawnData is true only once position and rotation are written.
            m_hasRespawnData = true;
        }

        /// <summary>
        /// Adds the given action to currentFrameState and tempState
        /// </summary>
        /// <param name="action"></param>
        public void SetActive(ActionStates action)
        {
            tempState = StateStack.PeekState();

            // These setters change both CurrentFrameState and the top stacked state so the two
            // agree.
            CurrentFrameState.Actions |= action;
            tempState.Actions |= action;
        }

        /// <summary>
        /// Removes the given action to currentFrameState and tempState
        /// </summary>
        /// <param name="action"></param>
        public void SetInactive(ActionStates action)
        {
            tempState = StateStack.PeekState();

            CurrentFrameState.Actions &= ~action;
            tempState.Actions &= ~action;
        }
        public void SetActions(ActionStates action)
        {
            tempState = StateStack.PeekState();

            CurrentFrameState.Actions = action;
            tempState.Actions = action;
        }
        /// <summary>
        /// Sets the velocity in "currentFrameState" and tempState
        /// </summary>
        /// <param name="velocity"></param>
        public void SetVelocity(Vector3 velocity)
        {
            tempState = StateStack.PeekState();

            CurrentFrameState.Velocity = velocity;
            tempState.Velocity = velocity;
        }

        /// <summary>
        /// Sets the PowerUp in tempState and CurrentFrameState
        /// </summary>
        /// <param name="powerUp"></param>
        public void SetPowerUp(PowerUpType powerUp, bool addEnergy)
        {
            tempState = StateStack.PeekState();

            // Only this path clamps the added energy; IncrementUnbankedScore and SetUnbankedScore
            // never clamp.
            if (addEnergy)
            {
                tempState.UnbankedScore += 1.0f;
                tempState.UnbankedScore = PSScoring.ClampScore(tempState.UnbankedScore);
            }
            // Passing None keeps the current power-up; use UnsetPowerUp to clear it.
            if (powerUp != PowerUpType.None)
            {
                tempState.ActivePowerUp = powerUp;
                m_currentFrameState.ActivePowerUp = powerUp;
            }
        }

        /// <summary>
        /// Unset PowerDown, used for CompleteOrbit and CompleteDetonation
        /// </summary>
        public void UnsetPowerUp()
        {
            tempState = StateStack.PeekState();
            tempState.ActivePowerUp = PowerUpType.None;
            m_currentFrameState.ActivePowerUp = PowerUpType.None;
        }

        /// <summary>
        /// Sets the unbanked score in tempState: UnbankedScore+=increment
        /// </summary>
        /// <param name="increment"></param>
        public void IncrementUnbankedScore(float increment)
        {
            tempState = StateStack.PeekState();

            tempState.UnbankedScore += increment;
        }

        /// <summary>
        /// Sets UnbankedScore
        /// </summary>
        /// <param name="set"></param>
        public void SetUnbankedScore(float set)
        {
            tempState = StateStack.PeekState();

            tempState.UnbankedScore = set;
        }

        /// <summary>
        /// Sets the banked score for the character
        /// </summary>
        /// <param name="score"></param>
        public void SetBankedScore(float score)
        {
            tempState = StateStack.PeekState();

            tempState.BankedScore = score;
        }

        /// <summary>
        /// Increases the kill chain combo count and potentially it's multiplier
        /// </summary>
        public void IncrementKillChainCombo()
        {
            // Kamikaze never counts chain kills.
            if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.Kamikaze)
                return;
            m_chainKills += 1;
            // Stops once the multiplier equals the table length, which also keeps the index below
            // in range.
            if (m_comboStacks.Length == m_killMultiplier)
                return;
            if (m_chainKills == m_comboStacks[m_killMultiplier])
                m_killMultiplier += 1;
        }

        /// <summary>
        /// Executes attack logic, updates score balances according to the victim absorption,
        /// tells victim to die if they have 0 absorption, or prepares two character states
        /// for a recovery interval
        /// </summary>
        public void AttackSuccess(PSServerCharacter victim, float scoreMultiplier, bool includeScoring)
        {
            tempState = StateStack.PeekState();
            PSCharacterState victimState = victim.StateStack.PeekState();

            if (includeScoring)
            {
                // A victim dies only when the absorbed score is at least its unbanked score. A
                // victim with 3 losing 2 survives with 1.
                float absorptionScore = PSScoring.GetAbsorbedScore(victim);
                tempState.UnbankedScore += absorptionScore * scoreMultiplier;

                // Kamikaze lets the attacker's score pass the clamp.
                if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.Kamikaze)
                    tempState.UnbankedScore = PSScoring.ClampScore(tempState.UnbankedScore);

                if (absorptionScore >= victimState.UnbankedScore)
                {
                    // Only the first matching state earns an achievement; the jammed one can be
                    // added on top.
                    if (victimState.IsActive(ActionStates.Repelled))
                        CurrentGame.GameScreen.Server.SendAchievementToClient(this.PlayerIndex, EAchievements.ACH_KILL_REPELLED);
                    else if (victimState.IsActive(ActionStates.DetonateCharge))
                        CurrentGame.GameScreen.Server.SendAchievementToClient(this.PlayerIndex, EAchievements.ACH_KILL_DETONATOR);
                    else if (victimState.IsActive(ActionStates.Attack))
                        CurrentGame.GameScreen.Server.SendAchievementToClient(this.PlayerIndex, EAchievements.ACH_KILL_ATTACKER);
                    if (victim.Character.IsBeingJammed())
                        CurrentGame.GameScreen.Server.SendAchievementToClient(this.PlayerIndex, EAchievements.ACH_KILL_JAMMED);
                    victim.Die();
                }
                else
                {
                    // A surviving victim makes includeScoring false, so the message reports no
                    // death.
                    victimState.UnbankedScore-=absorptionScore;
                    includeScoring = false;
                }
                if (Character.IsLocal)
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kFrag, (uint)absorptionScore);
            }
            else
            {
                // Without scoring, all of the victim's actions become Repelled and it takes on the
                // attacker's velocity.
                victimState.Actions = ActionStates.Repelled;
                victimState.Velocity = tempState.Velocity;
            }
            m_character.PlayGrowth();
            IncrementKillChainCombo();
            // Kill stars, combo window and camera shake apply only on the gameplay screen, and the
            // last three only for the local attacker.
            if (CurrentGame.GameScreen is GameplayScreen)
            {
                Character.SpawnKillStars(victim.PlayerIndex);
                if (Character.IsLocal)
                {
                    // The local combo stays open for 0.5 time units after this hit.
                    CurrentGame.GameScreen.Local.NextComboLimit = ScreenManager.TotalTime + 0.5f;
                    CurrentGame.GameScreen.Local.IncrementKillChainCombo();
                    GameplayScreen.Instance.Camera.ShakeCamera(5f);
                }
                
            }

            CurrentFrameState.LockTarget = 255;
            CurrentFrameState.PotentialTarget = 255;
            tempState.Actions &= ~ActionStates.Attack;
            tempState.LockTarget = 255;
            tempState.PotentialTarget = 255;

            victim.CurrentFrameState.LockTarget = 255;
            victimState.Actions &= ~ActionStates.Attack;
            victimState.LockTarget = 255;
            victimState.PotentialTarget = 255;

            // The attacker restarts its action timer in the flourish and is launched along the
            // victim's up vector at 75 units.
            tempState.Actions |= ActionStates.AttackFlourish;
            tempState.ActionDurationTicks = 0; 
            tempState.Velocity = victimState.Up * 75f;

            // The flag is true only when scoring was on and the victim died.
            SendAttackInfo(victim.PlayerIndex, includeScoring);
        }

        private void SendAttackInfo(byte victimIndex, bool victimDied)
        {
            // Sized for the operation byte, two player indices and the died flag.
            NetBuffer outBuffer = NetManager.Instance.Peer.CreateBuffer(sizeof(byte) * 3 + sizeof(bool));
            outBuffer.Write((byte)NetworkOperations.AttackSuccessful);
            outBuffer.Write(this.PlayerIndex);
            outBuffer.Write(victimIndex);
            outBuffer.Write(victimDied);
            ((NetServer)NetManager.Instance.Peer).SendToAll(outBuffer, NetChannel.UnreliableInOrder1);

            // A kill message needs both a chat and a dead victim.
            if (CurrentGame.GameScreen.Chat != null)
            {
                if (victimDied)
                    CurrentGame.GameScreen.Chat.KillMessage(PlayerIndex, victimIndex);
            }
        }

        /// <summary>
        /// After this, only ReceiveChange and ToString can still run; the other methods read the
        /// nulled stack or character.
        /// </summary>
        public void Unload()
        {
            m_character = null;
            m_currentFrameState = null;
            if (StateStack != null)
            {
                StateStack = null;
            }
            if (Connection != null)
            {
                Connection = null;
            }
            if (m_local != null)
            {
                m_local.Unload();
                m_local = null;
            }
        }
    }
}
