/*
 * Runs the hosting side of a match. It keeps one server character per player slot, advances their
 * states in fixed ticks, and resolves detonations, respawns and target locks. It sends
 * corrections, proxy states and powerup positions over Lidgren. Update is called each frame: it
 * first handles each player's current action state, then catches up on every fixed tick that has
 * come due, and finally checks the round clock. Connection status changes go through AddPlayer,
 * MakePlayerBot or RemovePlayer, which keep the Players slots, each connection's Tag and the
 * NetManager counters in step. The round moves from WaitingForPlayers to InProgress when a second
 * connected player joins, and to GameOver when its time runs out; after that wait, MapChange
 * starts a new round.
 */
using System;
using System.Text;
using Microsoft.Xna.Framework;
using Lidgren.Network;
using Lidgren.Network.Xna;
using FenmeNia.Physics;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
using FenmeNia;
using MasterServerCommon;

namespace PlainSight
{
    public sealed class PSServer
    {
        /// <summary>
        /// Owning game screen. It receives mirrored round state, builds players through
        /// SetupPlayer, changes maps, and takes corrections for the local host player; Unload sets
        /// it to null.
        /// </summary>
        IPSGameScreen m_owner;

        /// <summary>
        /// Scratch field that Update reuses, first for each player's top stack state and later for
        /// each recipient's correction state; its value means nothing between calls.
        /// </summary>
        PSCharacterState state;

        /// <summary>
        /// Cleared by SpawnPowerup when it finds no inactive level powerup slot; set again by any
        /// pickup and by MapChange.
        /// </summary>
        bool m_powerUpSpawnable;
        double m_nextSendCorrections;
        double m_nextSendProxyUpdates;
        /// <summary>
        /// Number of the next fixed tick to simulate. Update keeps running ticks until this passes
        /// the tick of the current time, so a long frame runs several ticks to catch up.
        /// </summary>
        uint m_nextTick;

        /// <summary>
        /// Position in GameInfo.MapList of the last map chosen by rotation; MapChange steps it
        /// forward with wrap-around.
        /// </summary>
        int m_lastMapIndex;
        /// <summary>
        /// Map forced for the next MapChange; null or empty makes MapChange fall back to the
        /// rotation, and MapChange sets it to "" after use.
        /// </summary>
        string m_nextMap = null;
        /// <summary>
        /// PSTime.Now at the moment SetRound entered GameOver; Update calls MapChange once more
        /// than 15 has elapsed since then.
        /// </summary>
        double newMapTimer;

        /// <summary>
        /// Counts Update calls over a one-unit window so that Fps reports the server update rate.
        /// </summary>
        FenmeNia.FrequencyCounter m_counter;
        public float Fps { get { return m_counter.AverageFrequency; } }

        public bool IsPowerUpSpawnable
        {
            get { return m_powerUpSpawnable; }
        }

        /// <summary>
        /// Change this through SetRound so the owner and all clients learn of it; assigning it
        /// directly only changes this field.
        /// </summary>
        public GameRoundStatus RoundStatus
        {
            get;
            set;
        }

        /// <summary>
        /// Start of the round on the PSTime.Now clock; Update compares it plus RoundLength against
        /// PSTime.Now.
        /// </summary>
        public double RoundStarted
        {
            get;
            set;
        }

        /// <summary>
        /// Round duration on the same clock; AddPlayer and MapChange set it to StartingRoundTime *
        /// 60, e.g. 5 gives 300.
        /// </summary>
        public double RoundLength
        {
            get;
            set;
        }

        /// <summary>
        /// Setting this picks the map for the next MapChange in place of the rotation; MapChange
        /// clears it after use.
        /// </summary>
        public string NextMap
        {
            get { return m_nextMap; }
            set { m_nextMap = value; }
        }

        /// <summary>
        /// One entry per player slot, sized to MaxPlayers and indexed by the byte player index;
        /// null marks an empty slot. Entries hold both humans (with a Connection) and bots (with a
        /// null Connection).
        /// </summary>
        public PSServerCharacter[] Players;

        /// <summary>
        /// Starts tick numbering from the current screen time, so the first Update simulates only
        /// the ticks that fall after construction rather than every tick since time zero.
        /// </summary>
        public PSServer(IPSGameScreen owner)
        {
            m_owner = owner;
            m_counter = new FrequencyCounter(1f);

            // Slot numbers are bytes, and 255 serves as "no slot" or "no target" throughout, so a
            // MaxPlayers of 255 or more would collide with that marker.
            Players = new PSServerCharacter[NetManager.Instance.GameInfo.MaxPlayers];

            double now = ScreenManager.TotalTime;
            m_nextSendCorrections = now + 4f;
            m_nextSendProxyUpdates = now + 6f;
            m_nextTick = PSTime.TimeToTicks(now);

            m_powerUpSpawnable = true;
            m_lastMapIndex = 0;
        }
        /// <summary>
        /// Adds a bot in a given slot. It creates the server character with no connection, then
        /// goes through the same AddPlayer path as humans with a generated name and weapon and hat
        /// 0. Because the connection is null, NumberOfPlayers does not grow and no initialise
        /// message is sent.
        /// </summary>
        public void AddBot(byte playerIndex, int spawnIndex)
        {
            Players[playerIndex] = new PSServerCharacter(CurrentGame.GameScreen.Characters[playerIndex], null, false);
            AddPlayer(null, playerIndex, BotNamer.GetName(), 0, 0);
            // Must come after AddPlayer, which sets IsPlayerControlled to true; marking the slot
            // as a bot also lets FindEmptySlot hand it to a joining human.
            CurrentGame.GameScreen.Characters[playerIndex].IsPlayerControlled = false;
            // MakePlayerBot passes -1 here; Spawnable is set so the respawn check in Update can
            // bring the bot back.
            Players[playerIndex].SpawnIndex = spawnIndex;
            Players[playerIndex].Spawnable = true;
        }
        /// <summary>
        /// Per-frame server step. It runs in three passes: action-state handling for each occupied
        /// slot with a current frame state, the fixed-tick catch-up loop with its network sends
        /// every fourth tick, and then the round-status transitions.
        /// </summary>
        public void Update(double now)
        {
            // Registers this call for the Fps average.
            m_counter.Count(now);

            foreach (PSServerCharacter player in Players)
            {
                if (player != null && player.CurrentFrameState != null)
                {
                    // The top state of the stack is edited in place, so the Actions and LockTarget
                    // changes below go into the player's live state.
                    state = player.StateStack.PeekState();
                    //detonation
                    if (state.IsActive(ActionStates.DetonateCharge))
                    {
                        // A charging detonation turns into an explosion once it has lasted
                        // DetonateChargeTicks, except for players with the DetonateSpeed3 perk,
                        // who are not started from this check.
                        if ((!player.Character.m_perkSystem.HasPerk("DetonateSpeed3")) && (state.ActionDurationTicks >= player.Character.DetonateChargeTicks))
                        {
                            player.BeginExplosion();
                        }
                    }
                    //detonation damage
                    if (state.IsActive(ActionStates.Detonate))
                    {
                        //apply blastwave scale
                        float blastWaveSize = player.CurrentFrameState.ExplosionSize();
                        // Chain detonations use a flat 6x multiplier; every other blast is scaled
                        // by the detonator's unbanked score. For example, an ExplosionSize of 10
                        // gives a radius of 60 under ChainDetonate, whatever the score.
                        if (player.CurrentFrameState.ActivePowerUp == PowerUpType.ChainDetonate)
                        {
                            blastWaveSize *= 6f;
                        }
                        else
                        {
                            blastWaveSize *= PSScoring.GetScale(player.CurrentFrameState.UnbankedScore);
                        }
                        // Squared radius, so the range test below needs no square root; a radius
                        // of 60 compares against 3600.
                        float blastSquared = blastWaveSize * blastWaveSize;
                        foreach (PSServerCharacter victim in Players)
                        {
                            // The detonator itself, empty slots and victims under ConstantShield
                            // are never hit.
                            if (victim != null && victim != player && victim.CurrentFrameState.ActivePowerUp != PowerUpType.ConstantShield)
                            {
                                // Victims who are already dead or detonating themselves are
                                // ignored.
                                bool validAction = (victim.CurrentFrameState.Actions & ActionStates.Dead) == 0 && (victim.CurrentFrameState.Actions & ActionStates.Detonate) == 0;
                                // Range is measured between the centres of the two outer collision
                                // spheres. A victim in range who is blocking with
                                // MegaPerkDefensive is not killed: they are pushed directly away
                                // from the detonator at 100 times the detonator's score scale.
                                // Otherwise the rule set decides whether the blast kills.
                                if (validAction && Vector3.DistanceSquared(player.Character.OuterCollisionSphere.actualState.Position, victim.Character.OuterCollisionSphere.actualState.Position) < blastSquared)
                                {
                                    //do other checks to test if it hit them
                                    if (victim.Character.m_perkSystem.HasPerk("MegaPerkDefensive") &&
                                        (victim.CurrentFrameState.Actions & ActionStates.Block) != 0)
                                    {
                                        //knock them away in proportion to my power
                                        victim.SetVelocity(Global.SafeNormalise(victim.CurrentFrameState.Position - player.CurrentFrameState.Position) * PSScoring.GetScale(player.CurrentFrameState.UnbankedScore) * (100f));
                                        //achievement
                                        if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.RedVersusBlues)
                                        {
                                            // The block-meltdown achievement is not awarded in the
                                            // RedVersusBlues rule set.
                                            SendAchievementToClient(victim.PlayerIndex, EAchievements.ACH_BLOCK_MELTDOWN);
                                        }
                                    }
                                    //if not,
                                    else if (CurrentGame.GameScreen.RuleSet.ExplosionCollision(player, victim))
                                    {
                                        //send victim kill message
                                        DetonationKillMessage(player.PlayerIndex, player.bankTargetIndex, victim.PlayerIndex);
                                        //chat version since it's easier to understand
                                        if (CurrentGame.GameScreen.Chat != null)
                                        {
                                            // Runs only when RuleSet.ExplosionCollision has
                                            // accepted the hit. The kill is broadcast first, and
                                            // the chat line is added locally when a chat exists.
                                            CurrentGame.GameScreen.Chat.ExplosionKillMessage(player.PlayerIndex, player.bankTargetIndex, victim.PlayerIndex);
                                        }
                                    }
                                }
                            }
                        }
                        //end?
                        if (state.ActionDurationTicks >= 90.0)
                        {
                            // Once the Detonate action has lasted 90 ticks, the rule set completes
                            // the explosion and the detonator's client is told the detonation is
                            // over.
                            CurrentGame.GameScreen.RuleSet.ExplosionCompleted(player);
                            DetonationEndMessage(player.PlayerIndex);
                        }
                    }
                    //respawn
                    if (state.IsActive(ActionStates.Dead))
                    {
                        // A dead player respawns only when their spawn time has passed, they are
                        // spawnable, and respawn data was prepared beforehand.
                        if (now > player.NextSpawn && player.Spawnable && player.HasRespawnData)
                        {
                            player.Character.Reset();

                            // Clearing Actions on the stack state also lifts Dead, and the copy
                            // below makes the frame state match it at once.
                            state.Actions = ActionStates.None;

                            if (player.CurrentFrameState == null)
                            {
                                player.CurrentFrameState = state.Clone();
                            }
                            else
                            {
                                player.CurrentFrameState.CloneFrom(state);
                            }
                            // Skips lock handling for a player who has just respawned; their state
                            // is fresh this frame.
                            continue;
                        }
                        else if (!player.HasRespawnData && player.NextSpawn - now <= 2)
                        {
                            // Respawn data is prepared once the spawn is within 2 time units, so
                            // that a later frame can pass the HasRespawnData check above.
                            player.InitRespawnData();
                        }
                    }
                    //lock
                    if (state.LockTarget != 255)
                    {
                        //unlock if victim is dead, not locking, or too far away
                        if (Players[state.LockTarget] == null ||
                            Players[state.LockTarget].CurrentFrameState.IsActive(ActionStates.Dead) ||
                            (!state.IsActive(ActionStates.Charging) && !state.IsActive(ActionStates.Attack)))
                        {
                            // 255 means no lock. A lock is dropped when the target slot is empty,
                            // the target is dead, or the locker is neither charging nor attacking.
                            state.LockTarget = 255;
                        }
                        else
                        {
                            float scale = Players[state.LockTarget].Character.Scale;

                            float distanceSqrd =
                            Vector3.DistanceSquared(state.Position, Players[state.LockTarget].CurrentFrameState.Position);
                            // The allowed squared distance grows with the square of the target's
                            // scale, so a target at scale 2 can stay locked from twice as far
                            // away.
                            if (distanceSqrd > 45796.004f * scale * scale)
                            {
                                state.LockTarget = 255;
                            }
                            //unlock if the target has the unlock powerup
                            if (state.LockTarget != 255 && Players[state.LockTarget].CurrentFrameState.ActivePowerUp == PowerUpType.Unlock)
                            {
                                // A target holding the Unlock powerup breaks any lock on itself.
                                state.LockTarget = 255;
                            }
                        }
                    }
                }
            }

            //advance time on players, then do anything needed to tick
            uint ticks = PSTime.TimeToTicks(now);
            // Simulates every due tick in order. For example, with m_nextTick at 100 and the
            // current time at tick 102, ticks 100, 101 and 102 run, and m_nextTick ends at 103.
            while (ticks >= m_nextTick)
            {
                foreach (PSServerCharacter player in Players)
                {
                    if (player != null)
                    {
                        //advance state frames with stored input
                        player.StateStack.Advance(1);

                        //powerup timers
                        if (player.CurrentFrameState.ActivePowerUp != PowerUpType.None &&
                            player.PowerUpCounter <= 0)
                        {
                            // Expiry is checked before the decrement below. An Unlock counter of
                            // 60 reaches 0 after 60 ticks and is removed on the 61st. An expiring
                            // Big powerup forces an explosion first.
                            if (player.CurrentFrameState.ActivePowerUp == PowerUpType.Big)
                            {
                                player.BeginExplosion();
                            }
                            player.UnsetPowerUp();
                        }
                        if (player.CurrentFrameState.ActivePowerUp != PowerUpType.ChainDetonate &&
                            player.CurrentFrameState.ActivePowerUp != PowerUpType.None &&
                            NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.RedVersusBlues)
                        {
                            // ChainDetonate counters, and all counters in RedVersusBlues, are not
                            // counted down here, so those powerups stay until their counter is
                            // already at or below zero or they are replaced.
                            player.PowerUpCounter--;
                        }
                    }
                }
                //test for weapon collision
                CombatSystem.TestCombatCollisions(Players);

                // After this increment, m_nextTick - 1 is the tick just simulated, so the sends
                // below happen on ticks 0, 4, 8 and so on.
                m_nextTick++;

                //every 4 frames, send object state updates to players
                if ((m_nextTick - 1) % 4 == 0)
                {
                    // Each connected player is sent their own authoritative state. The host's
                    // local player has it fed straight into the local client instead of over the
                    // network.
                    foreach (PSServerCharacter receipient in Players)
                    {
                        if (receipient != null && receipient.Connection != null
                            && receipient.Connection.Status == NetConnectionStatus.Connected)
                        {
                            // GetState, not PeekState as above, supplies the state that is sent.
                            state = receipient.StateStack.GetState();
                            if (receipient.PlayerIndex == m_owner.LocalPlayerIndex)
                            {
                                m_owner.Client.Self.AddServerCorrection(state);
                            }
                            else
                            {
                                // Adjust timestamp to target time at their end
                                state.TimeTick = (uint)((now + receipient.TimeOffset) / PSConstants.TickSpan);
                                // The tick was restamped to the time this recipient is estimated
                                // to be at, using the TimeOffset that ReceiveChange maintains.
                                NetBuffer message = NetManager.Instance.Peer.CreateBuffer();
                                message.Write((byte)NetworkOperations.ServerCorrectionState);
                                // The false flag selects the full correction encoding, unlike the
                                // proxy form used for other players' views.
                                state.Encode(message, false);
                                ((NetServer)NetManager.Instance.Peer).SendMessage(message, receipient.Connection, NetChannel.UnreliableInOrder1);
                            }
                        }
                    }
                }

                //and another one with how everyone sees everyone else...
                if ((m_nextTick - 1) % 4 == 0)
                {
                    // Each connected receiver gets one message holding every other occupied slot,
                    // bots included, as a player index followed by that player's state in proxy
                    // encoding.
                    foreach (PSServerCharacter b in Players)
                    {
                        if (b != null && b.Connection != null
            && b.Connection.Status == NetConnectionStatus.Connected)
                        {
                            // Player proxy updates to send to receiver
                            NetBuffer playerUpdates = NetManager.Instance.Peer.CreateBuffer();
                            playerUpdates.Write((byte)NetworkOperations.ProxyUpdate);
                            foreach (PSServerCharacter p in Players)
                            {
                                if (b != p && p != null)
                                {
                                    playerUpdates.Write(p.PlayerIndex);
                                    p.CurrentFrameState.Encode(playerUpdates, true);
                                }
                            }
                            ((NetServer)NetManager.Instance.Peer).SendMessage(playerUpdates, b.Connection, NetChannel.UnreliableInOrder1);
                        }
                    }
                    // Positions of moving powerups go out at the same four-tick cadence, broadcast
                    // once rather than per receiver.
                    UpdatePowerups();
                }
            }
            // Round transitions are checked once per Update, after all ticks have run.
            switch (RoundStatus)
            {
                case GameRoundStatus.InProgress:
                    {
                        if (PSTime.Now > RoundStarted + RoundLength)
                        {
                            // SetRound broadcasts the change and records the GameOver time that
                            // starts the map countdown.
                            SetRound(GameRoundStatus.GameOver, RoundStarted, RoundLength);
                        }
                    }
                    break;
                case GameRoundStatus.GameOver:
                    {
                        // MapChange finishes by calling SetRound with InProgress, which stops this
                        // case from firing again.
                        if (PSTime.Now - newMapTimer > 15)
                            MapChange();
                    }
                    break;
            }
        }

        #region Powerup Stuff
        /// <summary>
        /// Activates the first inactive level powerup slot. If every slot is active, or there are
        /// no slots, m_powerUpSpawnable is cleared instead.
        /// </summary>
        public void SpawnPowerup()
        {
            byte index = 0;
            for (; index < Level.Instance.PowerUps.Length; index++)
            {
                if (!Level.Instance.PowerUps[index].IsActive)
                {
                    //set to random point on sphere of radius 400
                    Vector3 spawnPos = FastRandom.Instance.NextUniformVector3() * 400;
                    // Gravity at the spawn point decides the launch direction: the starting
                    // velocity of 200 is perpendicular to gravity, so the powerup sets off
                    // sideways across the surface.
                    Vector3 gravityDir = PhysicsController.GetGravityDirection(spawnPos, Global.SafeNormalise(-spawnPos), Level.Instance.GravityShapes);
                    Vector3 spawnVel = Global.CalculatePerpendicularVector(gravityDir) * 200;
                    Level.Instance.PowerUps[index].Reset(spawnPos, spawnVel, 1.0f, true);

                    if (Global.devData.soundEffects.active)
                        ScreenManager.soundBank.PlayCue("Powerup Spawn");
                    break;
                }
            }
            //we ran into all the powerups
            if (index == Level.Instance.PowerUps.Length)
            {
                // The loop only ends at Length when no break occurred, i.e. no inactive slot was
                // found.
                m_powerUpSpawnable = false;
            }
        }

        /// <summary>
        /// Called within update.  should be pretty sparse.
        /// </summary>
        private void UpdatePowerups()
        {
            // Levels without powerups leave this null, and nothing is sent.
            if (Level.Instance.PowerUps == null)
            {
                return;
            }
            for (byte powerUpIndex = 0; powerUpIndex < Level.Instance.PowerUps.Length; powerUpIndex++)
            {
                if (Level.Instance.PowerUps[powerUpIndex] != null &&
                    Level.Instance.PowerUps[powerUpIndex].IsActive &&
                    Level.Instance.PowerUps[powerUpIndex].IsMoving)
                {
                    // Only active, moving powerups are broadcast; resting or collected ones send
                    // nothing.
                    UpdatePowerup(powerUpIndex);
                }
            }
        }

        private void UpdatePowerup(byte powerUpIndex)
        {
            // 99 is the index used for powerups granted without a level slot (see PickupPowerup),
            // so there is no position to send.
            if (powerUpIndex == 99)
                return;

            // 14 bytes: one for the operation, one for the index, and two half-precision Vector3
            // values of 6 bytes each.
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(14);
            message.Write((byte)NetworkOperations.UpdatePowerUp);
            message.Write(powerUpIndex);
            message.WriteHalfPrecision(Level.Instance.PowerUps[powerUpIndex].actualState.Position);
            message.WriteHalfPrecision(Level.Instance.PowerUps[powerUpIndex].actualState.Velocity);
            ((NetServer)NetManager.Instance.Peer).SendToAll(message, NetChannel.UnreliableInOrder1);

        }

        /// <summary>
        /// Grants PowerUpType.None through the full overload; that type matches none of the timing
        /// cases, so no counter is set.
        /// </summary>
        public void PickupPowerup(byte playerIndex, byte powerUpIndex)
        {
            PowerUpType pstype = PowerUpType.None;
            this.PickupPowerup(playerIndex, powerUpIndex, pstype);
        }
        /// <summary>
        /// Grants a powerup to a player and tells every peer. Index 99 means it did not come from a
        /// level slot, so no slot is deactivated and SetPowerUp gets false. A player holding Big
        /// cannot pick up anything else.
        /// </summary>
        public void PickupPowerup(byte playerIndex, byte powerUpIndex, PowerUpType powerUp)
        {
            //non-pickupable powerups
            if (Players[playerIndex].CurrentFrameState.ActivePowerUp == PowerUpType.Big)
            {
                return;
            }

            // Any pickup frees capacity, so spawning is allowed again even if SpawnPowerup had
            // cleared the flag.
            m_powerUpSpawnable = true; // Powerup pickup - spawn extra powerup
            if (powerUpIndex != 99)
            {
                Level.Instance.PowerUps[powerUpIndex].IsActive = false;
                Level.Instance.PowerUps[powerUpIndex].IsMoving = false;
                Players[playerIndex].SetPowerUp(powerUp, true);
            }
            else
            {
                Players[playerIndex].SetPowerUp(powerUp, false);
            }
            // 3 bytes: operation, powerup index, player index.
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(3);
            message.Write((byte)NetworkOperations.PickupPowerUp);
            message.Write(powerUpIndex);
            message.Write(playerIndex);
            //powerup timing settings
            //yes I know this is a sloppy "Data-driven"-esque hard coded mess :(
            if (powerUp == PowerUpType.Stealth)
            {
                // Counters count fixed ticks through the countdown in Update; 60 * 30 gives 1800
                // ticks.
                Players[playerIndex].PowerUpCounter = 60 * 30;
            }
            else if (powerUp == PowerUpType.ConstantShield)
            {
                Players[playerIndex].PowerUpCounter = 800;
            }
            else if (powerUp == PowerUpType.PowerAttack)
            {
                Players[playerIndex].PowerUpCounter = 650;
            }
            else if (powerUp == PowerUpType.ChainDetonate)
            {
                // ChainDetonate is not counted down in Update, so this value of 1 only matters
                // once something else brings it to zero.
                Players[playerIndex].PowerUpCounter = 1;
            }
            else if (powerUp == PowerUpType.DoubleExplosion)
            {
                Players[playerIndex].PowerUpCounter = 60 * 15;
            }
            else if (powerUp == PowerUpType.Big)
            {
                Players[playerIndex].PowerUpCounter = 60 * 30;
                // Big also sets the unbanked score to 15, which raises the score scale used for
                // blast size.
                Players[playerIndex].SetUnbankedScore(15);
            }
            else if (powerUp == PowerUpType.Unlock)
            {
                Players[playerIndex].PowerUpCounter = 60;
            }
            //send to sender as well
            ((NetServer)NetManager.Instance.Peer).SendToAll(message, NetChannel.UnreliableInOrder1);

            // Pickup visuals run only when this process also renders a game screen, and only for
            // powerups from a level slot.
            if (!CurrentGame.GameScreen.IsDedicatedServer && powerUpIndex != 99)
            {
                GameplayScreen.Instance.PowerUpVisualPickUp(powerUpIndex);
                if (playerIndex == GameplayScreen.Instance.LocalPlayerIndex)
                {
                    //blingage
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kFrag, 1u);
                    // Pickup feedback and the star count apply only when the host's own player
                    // made the pickup.
                    GameplayScreen.Instance.LocalPlayer.m_persistentPerksSys.IncrementStarCount();
                }
            }
        }
        #endregion

        /// <summary>
        /// Estimates how far ahead of server time each client runs. The client tick is converted to
        /// time and half the round trip is added. The first sample is taken as is, and later
        /// samples are blended in at 25%: an offset of 0.2 with a new sample of 0.6 becomes 0.3. An
        /// offset of exactly 0 counts as having no sample yet.
        /// </summary>
        public void ReceiveChange(NetConnection sender, PSCharacterStateChange change)
        {
            if (sender == null)
            {
                return;
            }

            // AddPlayer stores the server character in the connection's Tag, which is how an
            // incoming change finds its player.
            PSServerCharacter character = sender.Tag as PSServerCharacter;

            double messageTime = (double)change.ChangeTick * PSConstants.TickSpan + ((double)sender.AverageRoundtripTime / 2f);

            double now = ScreenManager.TotalTime;
            float timeOffsetLocal = (float)(messageTime - now);
            if (character.TimeOffset == 0)
            {
                character.TimeOffset = timeOffsetLocal;
            }
            else
            {
                character.TimeOffset = MathHelper.Lerp((float)character.TimeOffset, timeOffsetLocal, 0.25f);
            }
            // The client's tick is replaced with the server's current tick, so the change is
            // queued against server time after the offset has been measured from it.
            change.ChangeTick = PSTime.TimeToTicks(now); // Boost the delay introduced to this packet
            character.ReceiveChange(change);
        }
        /// <summary>
        /// Returns the first slot that is empty or held by a bot, so humans can displace bots; 255
        /// means no slot. With slots [human, bot, null], it returns 1.
        /// </summary>
        private byte FindEmptySlot()
        {
            // Try to find a slot without a player OR a bot in it
            for (byte b = 0; b < Players.Length; b++)
            {
                if (Players[b] == null ||
                    ((Players[b] != null) && (!Players[b].Character.IsPlayerControlled)))
                {
                    return b;
                }
            }
            return 255;
        }

        /// <summary>
        /// Connect events add the player. On disconnect, the player's slot is turned into a bot
        /// while bots are enabled and active characters do not exceed MaxBots; otherwise the slot
        /// is freed.
        /// </summary>
        public void HandleStatusChanged(NetConnection conn, NetBuffer buffer)
        {
            PSLog.Info("PSServer.HandleStatusChanged; " + conn.Status);
            switch (conn.Status)
            {
                case NetConnectionStatus.Connected:
                    {
                        AddPlayer(conn);
                    }
                    break;
                case NetConnectionStatus.Disconnected:
                    {
                        if (NetManager.Instance.MaxBots > 0 &&
                            NetManager.Instance.ActiveCharacters <= NetManager.Instance.MaxBots)
                        {
                            MakePlayerBot(conn);
                        }
                        else
                        {
                            RemovePlayer(conn);
                        }
                    }
                    break;
            }
        }

        /// <summary>
        /// Joins a newly connected peer. A non-null Tag means this connection was already added.
        /// The hail data is read as name, weapon byte, hat byte and join token, in that order.
        /// </summary>
        private void AddPlayer(NetConnection conn)
        {
            if (conn.Tag != null)
            {
                PSLog.Info("(Not adding player again)");
                return;
            }
            PSLog.Info("AddPlayer(" + conn + ")...");
            string playerName = null;
            byte weaponID = 0;
            byte hatID = 0;
            bool isJoinTokenGood = false;
            try
            {
                if (conn.RemoteHailData != null)
                {
                    try
                    {
                        // Get join data
                        NetBuffer message = new NetBuffer(conn.RemoteHailData);
                        //WARNING: Remote Hail Data will come in over UDP and thus is unreliable
                        playerName = message.ReadString();
                        weaponID = message.ReadByte();
                        hatID = message.ReadByte();

                        // Verify join token
                        uint joinToken = message.ReadUInt32();
                        // The token is checked against the game's join secret and the peer's
                        // address; the result is logged.
                        isJoinTokenGood = MasterServerCommon.JoinToken.VerifyJoinToken(joinToken, NetManager.Instance.GameInfo.JoinTokenSecret, conn.RemoteEndpoint.Address);
                        PSLog.Info("JOIN TOKEN IS GOOD: " + isJoinTokenGood);
                    }
                    catch (Exception exc)
                    {
                        // On a read failure, the fields read so far are kept and the rest keep
                        // their defaults, so the join goes on.
                        PSLog.Info("Reading Player Join Request: " + exc.ToString());
                    }
                }
            }
            catch (Exception)
            {
                // The peer is disapproved with a placeholder name, and the slot search below still
                // runs with that name.
                playerName = "Failed to get name";
                conn.Disapprove(playerName);
            }

            byte emptySlot = FindEmptySlot();
            if (emptySlot != 255)
            {
                // Peers that sent no name get "Unknown" plus the slot number, e.g. "Unknown3".
                if (playerName == null) playerName = "Unknown" + emptySlot;
                AddPlayer(conn, emptySlot, playerName, weaponID, hatID);
            }
            else
            {
                // The player is refused when FindEmptySlot finds neither an empty slot nor a bot.
                conn.Disapprove("No free spaces");
            }
        }

        /// <summary>
        /// Shared join path for humans and bots; conn is null for bots.
        /// </summary>
        private void AddPlayer(NetConnection conn, byte playerIndex, string playerName, byte weaponID, byte hatID)
        {
            CurrentGame.GameScreen.Characters[playerIndex].IsPlayerControlled = true;
            // ActiveCharacters only grows when the slot's character was inactive, so a human
            // taking over a bot's slot does not count twice.
            if (!CurrentGame.GameScreen.Characters[playerIndex].IsActive)
                NetManager.Instance.ActiveCharacters++;
            // The team comes from the rule set by slot. Players[playerIndex] is used right after
            // this call.
            m_owner.SetupPlayer(
                playerIndex,
                conn,
                playerName,
                m_owner.RuleSet.GetTeamID(playerIndex),
                weaponID,
                hatID
                );
            Players[playerIndex].PrepareToSpawn();

            if (conn != null)
            {
                // Only connected players count toward NumberOfPlayers; bots do not.
                NetManager.Instance.GameInfo.NumberOfPlayers++;

                // This Tag links the connection back to its player for ReceiveChange, RemovePlayer
                // and MakePlayerBot.
                conn.Tag = Players[playerIndex];
                PSLog.Info("Added player to Tag: " + playerIndex);

                // When the second connected player arrives during WaitingForPlayers, everyone is
                // killed and their banked score and perks are reset, and a timed round starts.
                if (RoundStatus == GameRoundStatus.WaitingForPlayers && NetManager.Instance.GameInfo.NumberOfPlayers > 1)
                {
                    for (int i = 0; i < Players.Length; i++)
                    {
                        if (Players[i] != null)
                        {
                            Players[i].Die();
                            Players[i].SetBankedScore(0);
                            Players[i].Character.m_perkSystem.Reset();
                        }
                    }
                    SetRound(GameRoundStatus.InProgress, PSTime.Now, (double)NetManager.Instance.StartingRoundTime * 60.0);
                }
                // The newcomer gets its initial game state on a reliable channel before the join
                // is announced.
                NetBuffer nextMessage = PSMessages.EncodeInitialiseClient(this, playerIndex);
                conn.SendMessage(nextMessage, NetChannel.ReliableUnordered);
            }
            // The rule set is told first; the AddPlayer broadcast goes to everyone except conn,
            // which for bots is null.
            CurrentGame.GameScreen.RuleSet.PlayerJoined(playerIndex);
            // Alert other players
            NetBuffer messageData = PSMessages.EncodeAddPlayer(Players[playerIndex]);
            ((NetServer)NetManager.Instance.Peer).SendToAll(messageData, NetChannel.ReliableUnordered, conn);

            if (CurrentGame.GameScreen.Chat != null)
                CurrentGame.GameScreen.Chat.PlayerJoinMessage(playerIndex);
        }

        /// <summary>
        /// Stores the round state, mirrors it to the owner, and broadcasts it. The message carries
        /// the round's age rather than its start time, so receivers work from elapsed time.
        /// </summary>
        public void SetRound(GameRoundStatus status, double roundStarted, double roundLength)
        {
            RoundStatus = status;
            RoundStarted = roundStarted;
            RoundLength = roundLength;

            m_owner.CurrentRoundStatus = status;
            m_owner.CurrentRoundStarted = roundStarted;
            m_owner.CurrentRoundLength = RoundLength;

            float roundAge = (float)(PSTime.Now - roundStarted);
            PSLog.Info("New round status: " + status + ", Age: " + (int)roundAge + ", Length: " + RoundLength);
            NetBuffer messageData = PSMessages.EncodeRoundTime(RoundStatus, roundAge, RoundLength);
            ((NetServer)NetManager.Instance.Peer).SendToAll(messageData, NetChannel.ReliableUnordered);

            // GameOver starts the map countdown. Entering InProgress on a host that renders shows
            // the welcome screen.
            if (RoundStatus == GameRoundStatus.GameOver)
            {
                // Start the new map countdown
                newMapTimer = PSTime.Now;
            }
            else if (!CurrentGame.GameScreen.IsDedicatedServer &&
                RoundStatus == GameRoundStatus.InProgress)
            {
                GameplayScreen.Instance.WelcomeScreen();
            }
        }

        private void MapChange()
        {
            // With no forced map, the rotation advances with wrap-around: with 3 maps and a last
            // index of 2, it moves to index 0.
            if (string.IsNullOrEmpty(m_nextMap))
            {
                m_lastMapIndex++;
                m_lastMapIndex = m_lastMapIndex % NetManager.Instance.GameInfo.MapList.Count;
                m_nextMap = NetManager.Instance.GameInfo.MapList[m_lastMapIndex];
            }
            m_owner.ChangeMap(m_nextMap);

            #region clear powerups
            // Every level powerup is deactivated so the new map starts with none, and spawning is
            // allowed again.
            for (int i = 0; i < Level.Instance.PowerUps.Length; i++)
            {
                if (Level.Instance.PowerUps[i] != null)
                {
                    Level.Instance.PowerUps[i].IsActive = false;
                }
            }
            #endregion
            m_powerUpSpawnable = true;

            // reset people
            foreach (PSServerCharacter player in Players)
            {
                if (player != null)
                {
                    player.Die();
                    // The contact mesh index refers to the old level's mesh parts, so it is
                    // cleared.
                    player.Character.contactMeshPart = -1;
                    player.SetBankedScore(0);
                }
            }
            {
                // All peers are told the map name reliably before the new round's timing is
                // broadcast by SetRound.
                NetBuffer message = NetManager.Instance.Peer.CreateBuffer();
                message.Write((byte)NetworkOperations.ChangeMap);
                message.Write(m_nextMap);
                ((NetServer)NetManager.Instance.Peer).SendToAll(message, NetChannel.ReliableUnordered);

                SetRound(
                    GameRoundStatus.InProgress,
                    PSTime.Now,
                    (double)NetManager.Instance.StartingRoundTime * 60.0);

                // Update game manager with new host info
                NetManager.Instance.MasterClient.SendHostingUpdate();

                // Clear next map to prevent immediate map rebounce
                m_nextMap = "";
            }
        }
        /// <summary>
        /// Sends the remove message, flagged true, to that player only. Players is not changed
        /// here; the slot is cleared when the disconnect reaches HandleStatusChanged.
        /// </summary>
        public void KickPlayer(byte playerIndex)
        {
            NetBuffer messageData = PSMessages.EncodeRemovePlayer(playerIndex, true);
            Players[playerIndex].Connection.SendMessage(messageData, NetChannel.ReliableUnordered);
        }
        /// <summary>
        /// Removes one bot per call: the active, non-player-controlled slot with the highest index.
        /// </summary>
        public void RemoveBot()
        {
            for (int index = Players.Length - 1; index >= 0; index--)
            {
                byte playerIndex = (byte)index;
                if (Players[playerIndex] != null &&
                    Players[playerIndex].Character.IsActive &&
                    !Players[playerIndex].Character.IsPlayerControlled)
                {
                    NetBuffer messageData = PSMessages.EncodeRemovePlayer(playerIndex, false);
                    ((NetServer)NetManager.Instance.Peer).SendToAll(messageData, NetChannel.ReliableUnordered);
                    PSLog.Info("Removing bot " + playerIndex + " (" + Players[playerIndex].Character.Name + ")");
                    if (CurrentGame.GameScreen != null &&
                        CurrentGame.GameScreen.Characters != null &&
                        CurrentGame.GameScreen.Characters[playerIndex] != null)
                    {
                        if (CurrentGame.GameScreen.Chat != null)
                            CurrentGame.GameScreen.Chat.PlayerQuitMessage(playerIndex);

                        // Takes the character out of its contact mesh part's count, only when the
                        // index is set and in range.
                        if (CurrentGame.GameScreen.Characters[playerIndex].contactMeshPart != -1 &&
                            CurrentGame.GameScreen.Characters[playerIndex].contactMeshPart <
                            Level.Instance.MeshPartOctree.MeshPartCount)
                        {
                            Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[playerIndex].contactMeshPart].CharactersInContact -= 1;
                        }

                        // Only ActiveCharacters drops; NumberOfPlayers never counted bots.
                        NetManager.Instance.ActiveCharacters--;
                        CurrentGame.GameScreen.Characters[playerIndex].RemovePlayer();
                        CurrentGame.GameScreen.RuleSet.PlayerQuit(playerIndex);
                        CurrentGame.GameScreen.Characters[playerIndex].Reset();
                    }
                    Players[playerIndex].Unload();
                    Players[playerIndex] = null;
                    return;
                }
            }
        }
        /// <summary>
        /// Clearing Tag first makes a second call for the same connection return early instead of
        /// removing the player twice.
        /// </summary>
        private void RemovePlayer(NetConnection conn)
        {
            PSServerCharacter player = conn.Tag as PSServerCharacter;
            if (player == null)
                return;
            // Clear Lidgren's reference
            conn.Tag = null;

            byte r = player.PlayerIndex;

            // Alert clients
            NetBuffer messageData = PSMessages.EncodeRemovePlayer(r, false);
            ((NetServer)NetManager.Instance.Peer).SendToAll(messageData, NetChannel.ReliableUnordered, conn);

            PSLog.Info("Removing player " + r + " (" + player.Character.Name + ")");

            player.Connection = null;
            if (CurrentGame.GameScreen != null &&
                CurrentGame.GameScreen.Characters != null &&
                CurrentGame.GameScreen.Characters[r] != null)
            {
                if (CurrentGame.GameScreen.Chat != null)
                    CurrentGame.GameScreen.Chat.PlayerQuitMessage(r);

                if (CurrentGame.GameScreen.Characters[r].contactMeshPart != -1 &&
                    CurrentGame.GameScreen.Characters[r].contactMeshPart <
                    Level.Instance.MeshPartOctree.MeshPartCount)
                {
                    Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[r].contactMeshPart].CharactersInContact -= 1;
                }

                // Both counters drop because a connected human is leaving.
                NetManager.Instance.GameInfo.NumberOfPlayers--;
                NetManager.Instance.ActiveCharacters--;
                CurrentGame.GameScreen.Characters[r].RemovePlayer();
                CurrentGame.GameScreen.RuleSet.PlayerQuit(r);
                CurrentGame.GameScreen.Characters[r].Reset();
            }
            // The slot is freed only if it still holds this player.
            if (Players[r] == player)
            {
                Players[r].Unload();
                Players[r] = null;
            }

        }
        /// <summary>
        /// Keeps the slot occupied but hands it to a bot. AddBot rebuilds the character at spawn
        /// index -1, and the admin flag is cleared because a bot now holds the slot.
        /// </summary>
        private void MakePlayerBot(NetConnection conn)
        {
            PSServerCharacter player = conn.Tag as PSServerCharacter;
            if (player == null)
                return;
            // Clear Lidgren's reference
            conn.Tag = null;
            player.Connection = null;

            byte r = player.PlayerIndex;

            PSLog.Info("Botifying player " + r + " (" + player.Character.Name + ")");

            if (CurrentGame.GameScreen != null &&
                CurrentGame.GameScreen.Characters != null &&
                CurrentGame.GameScreen.Characters[r] != null)
            {
                if (CurrentGame.GameScreen.Chat != null)
                    CurrentGame.GameScreen.Chat.PlayerQuitMessage(r);

                if (CurrentGame.GameScreen.Characters[r].contactMeshPart != -1 &&
                    CurrentGame.GameScreen.Characters[r].contactMeshPart <
                    Level.Instance.MeshPartOctree.MeshPartCount)
                {
                    Level.Instance.MeshPartOctree.MeshParts[CurrentGame.GameScreen.Characters[r].contactMeshPart].CharactersInContact -= 1;
                }

                // The human count drops. ActiveCharacters is left alone because the slot stays
                // occupied.
                NetManager.Instance.GameInfo.NumberOfPlayers--;
                AddBot(r, -1);
                Players[r].IsAdmin = false;
            }

            // Alert clients
            NetBuffer messageData = PSMessages.EncodeAddPlayer(Players[r]);
            ((NetServer)NetManager.Instance.Peer).SendToAll(messageData, NetChannel.ReliableUnordered, conn);
        }

        /// <summary>
        /// In team play, chat reaches only the sender's team; otherwise it reaches all players.
        /// </summary>
        public void SendChatString(byte playerIndex, string chatString)
        {
            if (NetManager.Instance.GameInfo.TeamPlay)
            {
                SendChatStringToTeam(playerIndex, chatString);
            }
            else
            {
                SendChatStringToAll(playerIndex, chatString);
            }
        }
        public void SendPerkBought(byte playerIndex, string perkNameString)
        {
            SendPerkBoughtToAll(playerIndex, perkNameString);
        }
        /// <summary>
        /// Sent to every connected player except the buyer.
        /// </summary>
        public void SendPerkBoughtToAll(byte playerIndex, string chatString)
        {
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer();
            message.Write((byte)NetworkOperations.BuyPerk);
            message.Write(playerIndex);
            message.Write(chatString);
            for (int i = 0; i < Players.Length; i++)
            {
                if (i != playerIndex && Players[i] != null && Players[i].Connection != null &&
                    Players[i].Connection.Status == NetConnectionStatus.Connected)
                {
                    Players[i].Connection.SendMessage(message, NetChannel.UnreliableInOrder1);
                }
            }
        }
        public void SendChatStringToAll(byte playerIndex, string chatString)
        {
            // The buffer is sized from the UTF-8 length plus 3 bytes of header and length data;
            // the sender is skipped in the send loop.
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(
                System.Text.Encoding.UTF8.GetByteCount(chatString) + 3);
            message.Write((byte)NetworkOperations.ChatMessage);
            message.Write(playerIndex);
            message.Write(chatString);
            for (int i = 0; i < Players.Length; i++)
            {
                if (i != playerIndex && Players[i] != null && Players[i].Connection != null &&
                    Players[i].Connection.Status == NetConnectionStatus.Connected)
                {
                    Players[i].Connection.SendMessage(message, NetChannel.UnreliableInOrder1);
                }
            }
        }
        /// <summary>
        /// Like SendChatStringToAll, but only players on the sender's team receive it.
        /// </summary>
        public void SendChatStringToTeam(byte playerIndex, string chatString)
        {
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(
                System.Text.Encoding.UTF8.GetByteCount(chatString) + 3);
            message.Write((byte)NetworkOperations.ChatMessage);
            message.Write(playerIndex);
            message.Write(chatString);
            for (int i = 0; i < Players.Length; i++)
            {
                if (i != playerIndex && Players[i] != null && Players[i].Connection != null &&
                    Players[i].Connection.Status == NetConnectionStatus.Connected &&
                    Players[i].TeamID == Players[playerIndex].TeamID)
                {
                    Players[i].Connection.SendMessage(message, NetChannel.UnreliableInOrder1);
                }
            }
        }

        public void SendRuleUpdateToAll(NetBuffer messageData)
        {
            ((NetServer)NetManager.Instance.Peer).SendToAll(messageData, NetChannel.UnreliableInOrder1);
        }

        /// <summary>
        /// The host's local player is awarded the achievement directly; a remote player gets a
        /// 2-byte reliable message if connected.
        /// </summary>
        public void SendAchievementToClient(byte playerIndex, EAchievements achievement)
        {
            if (playerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
            {
                PSAchievement.SetAchievement(achievement);
            }
            else
            {
                if (Players[playerIndex] != null && Players[playerIndex].Connection != null &&
                    Players[playerIndex].Connection.Status == NetConnectionStatus.Connected)
                {
                    NetBuffer message = NetManager.Instance.Peer.CreateBuffer(2);
                    message.Write((byte)NetworkOperations.Achievement);
                    message.Write((byte)achievement);
                    Players[playerIndex].Connection.SendMessage(message, NetChannel.ReliableUnordered);
                }
            }
        }
        /// <summary>
        /// Sent only to connected players on the given team.
        /// </summary>
        public void SendRuleUpdateToTeam(NetBuffer messageData, byte teamID)
        {
            for (int i = 0; i < Players.Length; i++)
            {
                if (Players[i] != null && Players[i].Connection != null &&
                    Players[i].Connection.Status == NetConnectionStatus.Connected
                    && Players[i].TeamID == teamID)
                {
                    Players[i].Connection.SendMessage(messageData, NetChannel.UnreliableInOrder1);
                }
            }
        }
        /// <summary>
        /// Sent to one remote connected player; the host's local player is never sent a message.
        /// </summary>
        public void SendRuleUpdate(NetBuffer messageData, byte playerIndex)
        {
            if (playerIndex != CurrentGame.GameScreen.LocalPlayerIndex
                                && Players[playerIndex] != null && Players[playerIndex].Connection != null &&
                    Players[playerIndex].Connection.Status == NetConnectionStatus.Connected)
            {
                Players[playerIndex].Connection.SendMessage(messageData, NetChannel.UnreliableInOrder1);
            }
        }

        /// <summary>
        /// Generic 3-byte event: type, subject index and object index, broadcast to all.
        /// </summary>
        public void PlayerEventMessage(NetworkOperations eventType, byte subjectIndex, byte objectIndex)
        {
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(3);
            message.Write((byte)eventType);
            message.Write(subjectIndex);
            message.Write(objectIndex);
            ((NetServer)NetManager.Instance.Peer).SendToAll(message, NetChannel.UnreliableInOrder1);
        }

        /// <summary>
        /// 4 bytes: operation, detonator, bank target and victim, broadcast to all.
        /// </summary>
        public void DetonationKillMessage(byte detonatorIndex, byte bankTargetIndex, byte victimIndex)
        {
            NetBuffer message = NetManager.Instance.Peer.CreateBuffer(4);
            message.Write((byte)NetworkOperations.DetonationDeath);
            message.Write(detonatorIndex);
            message.Write(bankTargetIndex);
            message.Write(victimIndex);
            ((NetServer)NetManager.Instance.Peer).SendToAll(message, NetChannel.UnreliableInOrder1);
        }

        /// <summary>
        /// Only a remote detonator is told; the host's own player receives no message.
        /// </summary>
        void DetonationEndMessage(byte detonatorIndex)
        {
            if (detonatorIndex != CurrentGame.GameScreen.LocalPlayerIndex
                                && Players[detonatorIndex].Connection != null &&
                    Players[detonatorIndex].Connection.Status == NetConnectionStatus.Connected)
            {
                NetBuffer message = NetManager.Instance.Peer.CreateBuffer(1);
                message.Write((byte)NetworkOperations.DetonationComplete);
                Players[detonatorIndex].Connection.SendMessage(message, NetChannel.UnreliableInOrder1);
            }
        }

        /// <summary>
        /// Unloads every server character, then drops the owner reference and the Players array
        /// itself.
        /// </summary>
        public void Unload()
        {
            m_owner = null;
            if (Players != null)
            {
                for (int i = 0; i < Players.Length; i++)
                {
                    if (Players[i] != null)
                    {
                        Players[i].Unload();
                        Players[i] = null;
                    }
                }
                Players = null;
            }
        }
    }
}
