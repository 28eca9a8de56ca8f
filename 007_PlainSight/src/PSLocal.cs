using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Entities.Cameras;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Entities.CollisionShapes;
using Lidgren.Network;

namespace PlainSight
{
    #region Local PSCharacter information

    /// <summary>
    /// This is the heart and soul of all applicable logic.<br />
    /// Store local character information and handles the
    /// transition between the previous and current frame,
    /// deciding what input and information the local character
    /// needs to send to the server, and when.
    /// </summary>
    public class PSLocal
    {
        /// <summary>
        /// The Jump frequency of a given character, per second, when the
        /// jump button is being held down.
        /// </summary>
        private const double c_jumpFrequency = 10.0;

        /// <summary>
        /// The respawn delay after death (to allow the victim to see
        /// themselves getting killed).
        /// </summary>
        private const double c_respawnDelayAfterDeath = 3.0;

        /// <summary>
        /// The last time Update was called on this PSLocal.
        /// </summary>
        private double m_lastUpdate;

        /// <summary>
        /// The next time the in-progress change may be sent.
        /// </summary>
        private double m_nextSendChange;

        /// <summary>
        /// The next time the local character can respawn on request.
        /// </summary>
        private double m_nextRespawnAllowed;

        /// <summary>
        /// The next time the local character can perform a (new) combo kill.
        /// </summary>
        private double m_nextComboLimit;


        /// <summary>
        /// Store the potential target we would choose if we were to lock on now
        /// </summary>
        private byte m_potentialTargetID;
        /// <summary>
        /// Store the last potential target for tracking as it cycles.
        /// </summary>
        private byte m_oldPotentialTargetID;
        /// <summary>
        /// Our targets are hiding within the level, so don't lock on to them when obscured.
        /// </summary>
        private bool m_isTargetObstructed;
        /// <summary>
        /// Store the change that is still being actively acumulated, and that
        /// has not been sent yet.
        /// </summary>
        private PSCharacterStateChange m_inProgressChange;
        /// <summary>
        /// Hold on to the last state we acted on, so we can determine
        /// the state changes when creating new changes.
        /// </summary>
        private PSCharacterState m_lastReactedState;


        /// <summary>
        /// Double jump has been enabled
        /// </summary>
        private bool m_doubleJumpEnabled;
        /// <summary>
        /// Reset the in progress change next tick
        /// </summary>
        private bool m_resetChangeNextTick;

        /// <summary>
        /// Character has already triple jumped in-air at this point.
        /// </summary>
        private bool m_hasTripleJumped;

        /// <summary>
        /// This PSCharacter is player controlled
        /// </summary>
        private bool m_isPlayerControlled;

        /// <summary>
        /// The current closest victim
        /// </summary>
        private PSCharacter closestVictim;

        /// <summary>
        /// Whether a victim was found last frame
        /// </summary>
        private bool wasLocked;

        // current player number for the local session
        private int m_playerNum;

        // meshes found along the target segment
        private static ushort[] obstacleMeshes = new ushort[64];

        // comboKills multipliers
        private static int[] m_comboStacks = {0, 2, 4, 8, 16, 20};

        // chainKillMultiplier
        private int m_killMultiplier = 1;

        private int m_chainKills = 0;

        public int GetChainKillMultiplier()
        {
            return m_killMultiplier;
        }
        

        /// <summary>
        /// A change that is still being actively acumulated, and that has not been sent yet. 
        /// </summary>
        public PSCharacterStateChange InProgressChange
        {
            get { return m_inProgressChange; }
        }

        /// <summary>
        /// When the local character can do a new combo kill, set at the end of such a sequence.
        /// </summary>
        public double NextComboLimit
        {
            set { m_nextComboLimit = value; }
        }

        /// <summary>
        /// Character has entered a lock-able zone
        /// </summary>
        public byte PotentialTargetID
        {
            get { return m_potentialTargetID; }
            set { m_potentialTargetID = value; }
        }

        /// <summary>
        /// Last potential id when cycling
        /// </summary>
        public byte OldPotentialTargetID
        {
            get { return m_oldPotentialTargetID; }
            set { m_oldPotentialTargetID = value; }
        }

        /// <summary>
        /// This is the reference to the local PSCharacter
        /// </summary>
        private PSCharacter LocalChar
        {
            get { return CurrentGame.GameScreen.Characters[PlayerIndex]; }
        }

        /// <summary>
        /// The player index of the last character who caused this character to lose health.
        /// </summary>
        public byte LastAttackerIndex { get; set; }

        /// <summary>
        /// The player indexes of all characters killed by this player since starting to not be killed.
        /// </summary>
        public List<byte> LastKills { get; set; }

        /// <summary>
        /// Whether the last death was caused by the character's own explosion.
        /// </summary>
        public bool LastDeathSelfExplosion { get; set; }

        /// <summary>
        /// Is this character waiting to respawn?
        /// </summary>
        public bool WaitingToPlay { get; set; }

        /// <summary>
        /// Can we not lock on to the target character due to obstructions?
        /// </summary>
        public bool IsTargetObstructed
        {
            get { return m_isTargetObstructed; }
        }

        /// <summary>
        /// Resets the change changes
        /// </summary>
        public void Reset()
        {
            m_inProgressChange = null;
            m_lastReactedState = null;
        }

        /// <summary>
        /// Increase how many kills we've made within one life.
        /// </summary>
        public void IncrementKillChainCombo()
        {
            // in combat training mode chain kills are turned off
            if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.RedVersusBlues)
            {
                return;
            }

            m_chainKills++;
            // A kill is counted before the cap check, so kills keep counting after the top
            // multiplier is reached.
            if (m_comboStacks.Length == m_killMultiplier)
            {
                return;
            }

            // m_comboStacks[n] is the kill count that lifts the multiplier from n to n+1: with {0,
            // 2, 4, 8, 16, 20}, the 2nd kill gives x2, the 4th x3, the 8th x4, the 16th x5 and the
            // 20th x6.
            if (m_chainKills == m_comboStacks[m_killMultiplier])
            {
                // After this increment the multiplier can equal m_comboStacks.Length (6), which
                // the check above uses to stop before indexing past the end of the array.
                m_killMultiplier++;
                if (!CurrentGame.GameScreen.IsDedicatedServer)
                {
                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessageMultiplier, "MULTI", m_killMultiplier);
                }
            }
        }

        /// <summary>
        /// Resets the in progress change
        /// </summary>
        public void ResetInProgressChange()
        {
            if (m_inProgressChange != null)
            {
                // The object is cleared in place rather than replaced, so anything holding a
                // reference to it sees the reset.
                m_inProgressChange.ActiveChanges = PSCharacterStateChangeTypes.None;
                // Restamping with the current tick makes the next change start from now, not from
                // when the last one was sent.
                m_inProgressChange.ChangeTick = ScreenManager.TotalTicks;
                m_inProgressChange.IsAbsoluteVelocity = false;
                m_inProgressChange.VelocityChange = Vector3.Zero;
                // Identity is the neutral value because RotationChange is built up by quaternion
                // multiplication.
                m_inProgressChange.RotationChange = Quaternion.Identity;
            }
        }
       
        /// <summary>
        /// The player index of the character we locally represent.
        /// </summary>
        public int PlayerIndex
        {
            get { return m_playerNum; }
        }

        /// <summary>
        /// Gets the change in progress. If there are none, it is created with the Actions value of the
        /// provided PSCharacterState.
        /// </summary>
        /// <param name="currentState">The character state for the current frame.</param>
        /// <returns>A change in progress or a new empty change with the Actions field already populated.</returns>
        public PSCharacterStateChange GetInProgressChange(PSCharacterState currentState)
        {
            // A new change is only made when none exists; later calls return the same object, so
            // edits keep adding up until it is sent.
            if (null == m_inProgressChange)
            {
                m_inProgressChange = new PSCharacterStateChange(ScreenManager.TotalTicks, 
                                                                false, 
                                                                Vector3.Zero, 
                                                                currentState.MovementInput,
                                                                0, 
                                                                Quaternion.Identity,
                                                                Vector3.Zero, 
                                                                currentState.LockTarget, 
                                                                currentState.PotentialTarget,  
                                                                currentState.Actions);
                // A freshly created change has nothing pending, so the deferred reset is cleared.
                m_resetChangeNextTick = false;
            }

            return m_inProgressChange;
        }

        /// <summary>
        /// Sets the change and activates the actions
        /// </summary>
        /// <param name="currentState"></param>
        private void EnsureInProgressChange(PSCharacterState currentState)
        {
            // Every frame the snapshot fields are copied from the current state, while the
            // accumulated fields (rotation, velocity, ActiveChanges) are left alone.
            m_inProgressChange.ChangeTick = ScreenManager.TotalTicks;
            m_inProgressChange.Actions = currentState.Actions;
            m_inProgressChange.MovementInput = currentState.MovementInput;
            m_inProgressChange.LockedOn = currentState.LockTarget;
            m_inProgressChange.PotentialLockOn = currentState.PotentialTarget;
        }

        Vector2 m_lastMoveVec = Vector2.Zero;
        Vector2 m_prevChangeMoveInputSent = Vector2.Zero;

        /// <summary>
        /// Creates a new PSLocal to represent the client-side player.
        /// </summary>
        public PSLocal(int playerNum)
        {
            m_lastUpdate = ScreenManager.TotalTime;
            // 255 is used throughout as "no target" for byte player indexes.
            m_oldPotentialTargetID = 255;
            m_potentialTargetID = 255;
            // The first change carries Dead, so a newly created local character starts in
            // the respawning state and the action logic in Update is skipped until that flag
            // clears.
            m_inProgressChange = new PSCharacterStateChange(ScreenManager.TotalTicks, false, Vector3.Zero, Vector2.Zero, 0, Quaternion.Identity, Vector3.Zero, 255, 255, ActionStates.Dead);
            m_playerNum = playerNum;

            // Pick a random AI behaviour.
            int randomAI = FastRandom.Instance.Next(1, 5);
           
            // Next(1, 5) returns 1 to 4, so the final else branch never runs; it only guards the
            // range.
            if(randomAI == 1)
                m_ai = new PSLocalAI(playerNum, new AIBehaviour_Syvozo(PSLocalAI.botDifficulty[NetManager.Instance.BotDifficulty]));
            else if(randomAI == 2)
                m_ai = new PSLocalAI(playerNum, new AIBehaviour_Robin(PSLocalAI.botDifficulty[NetManager.Instance.BotDifficulty]));
            else if(randomAI == 3)
                m_ai = new PSLocalAI(playerNum, new AIBehaviour_Valbetix(PSLocalAI.botDifficulty[NetManager.Instance.BotDifficulty]));
            else if(randomAI == 4)
                m_ai = new PSLocalAI(playerNum, new AIBehaviour_TheTerminator(PSLocalAI.botDifficulty[NetManager.Instance.BotDifficulty]));
            else
                m_ai = new PSLocalAI(playerNum, new AIBehaviour_TheTerminator(PSLocalAI.botDifficulty[NetManager.Instance.BotDifficulty]));
  
            LastKills = new List<byte>();
        }

        /// <summary>
        /// The character state for the current tick.
        /// </summary>
        public PSCharacterState CurrentFrameState
        {
            get { return CurrentGame.GameScreen.Characters[m_playerNum].CurrentState; }
        }


        // the AI object for this PSLocal
        private PSLocalAI m_ai;


        /// <summary>
        /// Updates this object, including calculating the next change to the character, as well as sending those changes.
        /// </summary>
        public void Update(double now)
        {
            // A client with no live connection to the host skips the whole frame, including the
            // timing update, so the first frame after reconnecting sees a larger timeElapsed.
            if (false == NetManager.Instance.IsHosting && (null == NetManager.Instance.HostConnection ||
                NetManager.Instance.HostConnection.Status != NetConnectionStatus.Connected))
            {
                return;
            }

            PSCharacterPerkSystem pses = LocalChar.m_perkSystem;

            bool mouseLocked = InputState.MousePositionLocked && (null == CurrentGame.GameScreen.Chat || 
               !CurrentGame.GameScreen.Chat.HasInputFocus) && !CSteamAchievements.IsOverlayActive();

            // The time since the previous update scales the mouse turning and camera easing, so
            // turn speed does not depend on frame rate.
            float timeElapsed = (float) (now - m_lastUpdate);

            m_lastUpdate = now;

            if (null == m_lastReactedState)
            {
                // The first update compares against a copy of the current state, so the
                // invincibility edge below does not fire on that first frame.
                m_lastReactedState = CurrentFrameState.Clone();
            }
            // This assumes m_inProgressChange is not null; the constructor sets it, but after
            // Reset() or Unload() this line would throw.
            EnsureInProgressChange(CurrentFrameState);

            PSCharacterStateChange change = m_inProgressChange;

            if (false == NetManager.Instance.IsHosting)
            {                                                    
                // A client stamps the change half a round trip ahead, the estimated one-way delay,
                // so it lines up with the host's clock on arrival. With a 100 ms average round
                // trip it moves 50 ms of ticks forward.
                change.ChangeTick += PSTime.TimeToTicks(NetManager.Instance.HostConnection.AverageRoundtripTime / 2.0f);
            }

            // run AI code
            if (LocalChar.IsPlayerControlled == false)
                m_ai.Update(change, timeElapsed);

            if (LocalChar.IsPlayerControlled == true && InputState.MousePositionLocked && false == CSteamAchievements.IsOverlayActive())
            {
                Vector2 mouseDelta = InputState.CameraMove();
                float turnAmount = -mouseDelta.X;


                if (0 != mouseDelta.X)
                {
                    Quaternion deltaRotation = Quaternion.CreateFromAxisAngle(CurrentFrameState.Up, turnAmount * timeElapsed);
                    Global.SafeNormalise(ref deltaRotation);
                    // While sprinting, exploding, charging or light attacking the body keeps its
                    // heading, but the dummy rotation below still turns, so view and body can
                    // drift apart.
                    if (0 == (change.Actions & (ActionStates.Sprinting | ActionStates.Detonate | ActionStates.DetonateCharge | ActionStates.Attack)))
                    {
                        change.RotationChange *= deltaRotation;
                        change.ActivateChange(PSCharacterStateChangeTypes.Rotation);
                    }
                    // The dummy rotation is pre-multiplied with the turn, and sprint jumps later
                    // snap the body to it.
                    CurrentGame.GameScreen.Characters[PlayerIndex].DummyRotation = deltaRotation * CurrentGame.GameScreen.Characters[PlayerIndex].DummyRotation;
                }

                Camera cam = GameplayScreen.Instance.Camera;
                cam.HandleInput(mouseDelta);

            }

            // Grab current inputs

            Vector2 moveVec;
            if (LocalChar.IsPlayerControlled)
            {
                // Movement is zeroed while the mouse is not locked, for example when chat has
                // focus or the overlay is open.
                moveVec = mouseLocked ? InputState.Move() : Vector2.Zero;
                if (m_lastMoveVec != moveVec)
                {
                    m_lastMoveVec = moveVec;
                }
            }
            else
            {
                moveVec = m_ai.move;
            }

            if ((CurrentFrameState.IsAirborne == false))
            {
                // Landing restores the triple jump for the next time in the air.
                m_hasTripleJumped = false;
            }

            // The input is resent if it changed, or if the last sent value differs from the one
            // pending, so a change made since the last send is not dropped.
            if (change.MovementInput != moveVec || m_prevChangeMoveInputSent != change.MovementInput)
            {
                change.MovementInput = moveVec;
                change.ActivateChange(PSCharacterStateChangeTypes.MovementInput);
            }

            // logic begin
            if (0 == (change.Actions & (ActionStates.Slam | ActionStates.Detonate | ActionStates.DetonateCharge | ActionStates.Dead | ActionStates.Attack)))
            {
                // Character is able to act (not slamming, detonating, light attacking or respawning)
                bool isMidJump = (0 != (change.Actions & ActionStates.Jump));

                bool doJump;
                bool doJumpDown;
                bool doDoubleJump;

                if (LocalChar.IsPlayerControlled == true)
                {
                    // A jump needs a fresh press, not a held button; the Slamming test here is
                    // always true inside this block, which already excludes slamming.
                    doJump = (InputState.TestActionSinglePress("Jump", 0) == true) && (mouseLocked) && (0 == (change.Actions & ActionStates.Slam));
                    doJumpDown = InputState.TestActionDown("Jump", 0);
                    doDoubleJump = (doJump == true) && (pses.HasPerk("Jump1"));

                }
                else
                {
                        // Bots only hold one jump flag, so it drives the press, the hold and the
                        // extra jumps together.
                        doJump = m_ai.jump;
                        doJumpDown = m_ai.jump;
                        doDoubleJump = m_ai.jump;
                }
    
                if (doJumpDown == true)
                {

                    // With Jump3 and the triple jump used, holding jump boosts instead of jumping
                    // again.
                    if ((pses.HasPerk("Jump3")==true) && (m_hasTripleJumped==true))
                    {
                        if (0==(change.Actions & ActionStates.Boost))
                        {
                            
                        if (CurrentFrameState.CanStartBoost() == true)
                            {
                                change.Actions |= ActionStates.Boost;
                                change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                            }
                        }
                    }
                    // In the air: extra jumps.
                    else if (0 != (change.Actions & ActionStates.Fall))
                    {
                     

                        if (doDoubleJump == true)
                        {
                            // The third jump needs Jump2 and a double jump already taken in this
                            // airtime.
                            if ((m_hasTripleJumped==false) && (pses.HasPerk("Jump2")==true) && (0 != (change.Actions & ActionStates.JumpDouble)))
                            {


                                    change.Actions |= (ActionStates.Jump);
                                    // XOR clears Fall only because this branch is entered with
                                    // Fall set; on a state without it, XOR would set it.
                                    change.Actions ^= (ActionStates.Fall);
                                    change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                                    m_hasTripleJumped = true;


                            }
                            else if ((m_doubleJumpEnabled == true) && (0 == (change.Actions & ActionStates.JumpDouble)))
                            {
                                change.Actions |= (ActionStates.JumpDouble | ActionStates.Jump);
                                change.Actions ^= ActionStates.Fall;
                                change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                                m_doubleJumpEnabled = false;
                            }
                        }
                    }
                    else // on the ground..
                    {
                        if (isMidJump == false)
                        {
                            if (doJump == true)
                            {
                                if ((change.Actions & ActionStates.Sprinting) != 0)
                                {

                                    // Before jumping out of a sprint, the body turns to face the
                                    // dummy rotation: inverse(current) then dummy gives the delta
                                    // from the current heading to the view heading.
                                    change.RotationChange = Quaternion.Concatenate(Quaternion.Inverse(CurrentFrameState.Rotation), CurrentGame.GameScreen.Characters[PlayerIndex].DummyRotation);
                                    change.ActivateChange(PSCharacterStateChangeTypes.Rotation);
                                    // Sprint jumping
                                    change.Actions ^= ActionStates.Sprinting;
                                }

                                change.Actions |= ActionStates.Jump;
                                change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                                // This also blocks a double jump until the button has been
                                // released.
                                m_doubleJumpEnabled = false;
                            }
                        }
                    }
                }
                // doJumpDown == false
                else
                {
                    if (isMidJump == true)
                    {
                        // Letting go of jump mid-jump turns the jump into a fall; Jump is known
                        // to be set here, so XOR clears it.
                        change.Actions ^= ActionStates.Jump;
                        change.Actions |= ActionStates.Fall;
                        change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                    }
                    m_doubleJumpEnabled = true;

                    // Stop any start boost if release
                    if (0 != (change.Actions & ActionStates.Boost))
                    {
                        change.Actions ^= ActionStates.Boost;
                        change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                    }
                }


                // Slam only runs for the session's own local player; bots in this process never
                // slam.
                if ((0 != (change.Actions & (ActionStates.Jump | ActionStates.Fall | ActionStates.Dash))) &&
                    InputState.TestActionSinglePress("Slam", 0) == true && PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                {
                    
                    // AND with Charging keeps only the Charging bit, clearing every other action
                    // flag before the slam flags are set.
                    change.Actions &= ActionStates.Charging;
                    change.Actions |= ActionStates.Fall | ActionStates.Slam;
                    change.ActivateChange(PSCharacterStateChangeTypes.Actions);

                }

                // Persistent perks are only read and updated for the session's own local player,
                // and not while perks are turned off.
                if (PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex && false == CurrentGame.GameScreen.Characters[PlayerIndex].m_perkSystem.DeactivatePerks)
                {
                    if (InputState.TestActionSinglePress("PPerk1", 0) == true)
                    {
                        LocalChar.m_persistentPerksSys.UserPPerk(0);
                    }
                    if (InputState.TestActionSinglePress("PPerk2", 0) == true)
                    {
                        LocalChar.m_persistentPerksSys.UserPPerk(1);
                    }
                    if (InputState.TestActionSinglePress("PPerk3", 0) == true)
                    {
                        LocalChar.m_persistentPerksSys.UserPPerk(2);
                    }
                    LocalChar.m_persistentPerksSys.Update();
                }
                // Shield
                bool doShield;
                if (LocalChar.IsPlayerControlled == true)
                {
                    doShield = InputState.TestActionDown("Block", 0) == true && true == mouseLocked;
                }
                else
                {
                    doShield = m_ai.block;
                }

                if (0 != (change.Actions & ActionStates.Block))
                {
                    if (false == doShield)
                    {
                        change.Actions ^= ActionStates.Block;
                        change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                    }
                }
                else if (doShield)
                {
                    // Shielding from a sprint ends the sprint, drops into a fall and takes 0.3 off
                    // the forward input to slow the character.
                    if (0 != (change.Actions & ActionStates.Sprinting))
                    {
                        change.Actions ^= ActionStates.Sprinting;
                        change.Actions |= ActionStates.Fall;
                        change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                        moveVec.Y = moveVec.Y - 0.3f;
                        change.MovementInput = moveVec;
                        change.ActivateChange(PSCharacterStateChangeTypes.MovementInput);
                    }
                    // Without the Shield1 perk the shield does nothing, although the sprint is
                    // still cancelled.
                    if (pses.HasPerk("Shield1"))
                    {
                        change.Actions |= ActionStates.Block;
                        change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                    }

                }
                // Lockon instead
                if (null != closestVictim)
                {
                    // wasLocked keeps whether last frame had a candidate before closestVictim is
                    // cleared for this frame's search.
                    wasLocked = true;
                }
                else
                {
                    wasLocked = false;
                }
                closestVictim = null;

                // Lockon/tracking
                bool removeLockOn = (InputState.TestActionDown("LockChange", 0) == true) && true == mouseLocked;
                // A new target is only searched for when not attacking and not locked on; while
                // attacking, closestVictim stays null.
                if ((0 == (change.Actions & (ActionStates.Dash | ActionStates.Charging))) && (change.LockedOn == 255))
                {
                    // Find a target to lock on to.
                    float dot = 0, score = 0, closestScore = float.MinValue;
                    float distance = 0;

                    foreach (PSCharacter psc in CurrentGame.GameScreen.Characters)
                    {
                        // Candidates are other active characters on another team that are not
                        // respawning.
                        if (null != psc && LocalChar.PlayerIndex != psc.PlayerIndex && psc.TeamID != LocalChar.TeamID && psc.IsActive && !psc.CurrentState.IsActive(ActionStates.Dead))
                        {
                            LocalChar.targetSegment.Origin = LocalChar.OuterCollisionSphere.actualState.Position;
                            LocalChar.targetSegment.Delta = psc.OuterCollisionSphere.actualState.Position - LocalChar.OuterCollisionSphere.actualState.Position;
                            LocalChar.targetSegment.Length = LocalChar.targetSegment.Delta.Length();
                            LocalChar.targetSegment.ResetAABox();
                            // combat training mode has no such logic
                            if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.RedVersusBlues)
                            {
                                // Distance is scaled so 1.0 is the lock range, which grows with
                                // this character's unbanked score and the target's scale. Combat
                                // training (rule set 4) uses a fixed score of 2 instead.
                                distance = LocalChar.targetSegment.Length / (PSConstants.LockOnDistance * PSScoring.GetScale(LocalChar.LastUnbankedScore) * psc.Scale);
                            }
                            else
                            {
                                distance = LocalChar.targetSegment.Length / (PSConstants.LockOnDistance * PSScoring.GetScale(2f) * psc.Scale);
                            }

                            if (distance <= 1)
                            {
                                // Only meshes whose boxes overlap the segment's box are tested
                                // exactly; obstacleMeshes is a shared static buffer of 64 entries.
                                ushort meshesMatched = FenmeNia.Entities.GameEntities.Level.Instance.MeshPartOctree.GetMeshesIntersectingAABox(ref obstacleMeshes, ref LocalChar.targetSegment.AABox);
                                m_isTargetObstructed = false;
                                for (ushort i = 0; i < meshesMatched; i++)
                                {
                                    CollisionMesh CMesh = FenmeNia.Entities.GameEntities.Level.Instance.MeshPartOctree.MeshParts[obstacleMeshes[i]].CollisionShapes[0] as CollisionMesh;
                                    if (CMesh.SegmentIntersectFindAny(LocalChar.targetSegment))
                                    {
                                        m_isTargetObstructed = true;
                                        break;
                                    }
                                }
                                // The facing wedge uses 87.5% of the normalised distance.
                                if (!m_isTargetObstructed && LocalChar.IsFacingPlayerWithWedge(psc, distance * 0.875f, out dot))
                                {
                                    // The score favours targets near the facing direction (dot)
                                    // and close ones (1/distance); at distance 0.5 and dot 0.9 the
                                    // score is 2.9.
                                    score = dot + (1.0f / distance);

                                    if (score > closestScore)
                                    {
                                        closestVictim = psc;
                                        closestScore = score;
                                    }
                                }
                            }
                        }
                    }
                
                    if (null != closestVictim)
                    {
                        if (m_potentialTargetID != closestVictim.PlayerIndex)
                        {
                            m_oldPotentialTargetID = m_potentialTargetID;
                            m_potentialTargetID = closestVictim.PlayerIndex;

                            // The potential target is only sent to the host in combat training; in
                            // other modes it stays local.
                            if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.RedVersusBlues)
                            {
                                change.PotentialLockOn = m_potentialTargetID;
                                change.ActivateChange(PSCharacterStateChangeTypes.PotentialTarget);
                            }
                        }
                    }
                    else if (m_potentialTargetID != 255)
                    {
                        m_oldPotentialTargetID = m_potentialTargetID;
                        m_potentialTargetID = 255;
                        if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.RedVersusBlues)
                        {
                            change.PotentialLockOn = m_potentialTargetID;
                            change.ActivateChange(PSCharacterStateChangeTypes.PotentialTarget);
                        }
                    } 
                }
                else if (change.LockedOn != 255)
                {
                    LocalChar.targetSegment.Origin = LocalChar.OuterCollisionSphere.actualState.Position;
                    LocalChar.targetSegment.Delta = CurrentGame.GameScreen.Characters[change.LockedOn].OuterCollisionSphere.actualState.Position - LocalChar.OuterCollisionSphere.actualState.Position;
                    LocalChar.targetSegment.Length = LocalChar.targetSegment.Delta.Length();
                    LocalChar.targetSegment.ResetAABox();
                    // The held lock is only checked for obstruction while in range; outside it
                    // m_isTargetObstructed keeps its last value.
                    if (LocalChar.targetSegment.Length <= (PSConstants.LockOnDistance * PSScoring.GetScale(LocalChar.LastUnbankedScore) * CurrentGame.GameScreen.Characters[change.LockedOn].Scale))
                    {
                        ushort meshesMatched = FenmeNia.Entities.GameEntities.Level.Instance.MeshPartOctree.GetMeshesIntersectingAABox(ref obstacleMeshes, ref LocalChar.targetSegment.AABox);
                        m_isTargetObstructed = false;
                        for (ushort i = 0; i < meshesMatched; i++)
                        {
                            CollisionMesh CMesh = FenmeNia.Entities.GameEntities.Level.Instance.MeshPartOctree.MeshParts[obstacleMeshes[i]].CollisionShapes[0] as CollisionMesh;
                            if (CMesh.SegmentIntersectFindAny(LocalChar.targetSegment))
                            {
                                m_isTargetObstructed = true;
                                break;
                            }
                        }
                    }
                }

                // Attack
                bool doAttack;
                if (LocalChar.IsPlayerControlled == true)
                {
                    doAttack = (InputState.TestActionDown("Attack", 0) == true) && (mouseLocked);
                }
                else
                {
                    doAttack = m_ai.charge;
                }

                if(doAttack)
                {
                    if (0 != (change.Actions & ActionStates.Charging))
                    {
                        // Lock release, camera tracking and hit prediction while holding an attack
                        // only run for the session's own local player.
                        if (LocalChar.PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                        {
                            if (change.LockedOn != 255)
                            {
                                if (removeLockOn == true)
                                {
                                    change.LockedOn = 255;
                                    m_oldPotentialTargetID = 255;
                                    m_potentialTargetID = 255;
                                    // ActiveChanges is set directly here, which is the same flag
                                    // update ActivateChange performs elsewhere.
                                    change.ActiveChanges |= PSCharacterStateChangeTypes.LockedOn;
                                    m_redLockon = false;
                                }
                                else
                                {
                                    // When the locked target is not fully inside the camera
                                    // frustum, the camera pulls out to bring it back into view.
                                    if (LocalChar.Camera.CollisionFrustum.Contains(CurrentGame.GameScreen.Characters[change.LockedOn].OuterCollisionSphere) != ContainmentType.Contains)
                                    {
                                        KeepTargetInView(CurrentGame.GameScreen.Characters[change.LockedOn], ref change, timeElapsed);
                                        LocalChar.Camera.PullOut(1.0f);
                                    }
                                    else
                                    {
                                        LocalChar.Camera.NormaliseDistance();
                                    }
                                    // This only sets m_redLockon to show whether a charge released
                                    // now would reach the target.
                                    CanHitTarget(CurrentGame.GameScreen.Characters[change.LockedOn].OuterCollisionSphere.actualState.Position, GameplayScreen.Instance.Characters[change.LockedOn].CurrentState, CurrentFrameState.ChargeTicks);
                                }
                            }
                            else
                            {
                                // A potential target but no lock means the attack started without
                                // one, so the player is told it was out of range.
                                if (PotentialTargetID != 255)
                                {
                                    GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "RANGE", GameplayScreen.Instance.Characters[PotentialTargetID].Name);
                                    m_oldPotentialTargetID = 255;
                                    m_potentialTargetID = 255;
                                }

                                m_redLockon = false; 
                            }
                        }
                    }
                    else if (0 == (change.Actions & ActionStates.Dash))
                    {
                        // start charging an attack
                        change.Actions |= ActionStates.Charging;
                        change.ActiveChanges |= PSCharacterStateChangeTypes.Actions;

                        if (null != closestVictim)
                        {
                            // A lock is only taken at the frame the charge starts, on this frame's
                            // best candidate.
                            change.LockedOn = closestVictim.PlayerIndex; 
                            change.ActiveChanges |= PSCharacterStateChangeTypes.LockedOn;
                            if (LocalChar.PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                            {
                                LocalChar.PlayLockOn();
                            }
                        }
                    }
                }
                else
                {
                    if (0 != (change.Actions & ActionStates.Charging))
                    {
                        // Raising the shield while charging cancels the attack without striking.
                        if (doShield)
                        {
                            change.Actions &= ~ActionStates.Charging;
                            change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                        }
                        else if (change.LockedOn != 255)
                        {
                            // Releasing the attack with a lock makes a light attack toward the
                            // target; with none, a heavy attack in a direction.
                            change.Actions |= ActionStates.Attack;
                            change.Actions &= ~(ActionStates.Sprinting | ActionStates.Charging | ActionStates.Jump);
                            change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                            if (CurrentFrameState.ActivePowerUp == PowerUpType.PowerAttack)
                            {
                                // With the PowerAttack power-up the charge is set to full (max
                                // ticks times reduced scale) on release.
                                CurrentFrameState.ChargeTicks = (uint)(LocalChar.MaxChargeTicks * LocalChar.ReducedScale);
                            }
                        }
                        else
                        {
                            change.Actions |= ActionStates.Dash;
                            change.Actions &= ~(ActionStates.Crouching | ActionStates.Sprinting | ActionStates.Charging | ActionStates.Jump);
                            change.ActivateChange(PSCharacterStateChangeTypes.Actions);
                            // Sprinting was cleared just above, so only Fall or Jump choose
                            // the camera forward as the heavy attack direction; on the ground it
                            // uses the body forward.
                            if (CurrentGame.GameScreen.Characters[PlayerIndex].Camera != null && 0 != (change.Actions & (ActionStates.Sprinting | ActionStates.Fall | ActionStates.Jump)))
                            {
                                change.JumpDirection = CurrentGame.GameScreen.Characters[PlayerIndex].Camera.actualState.Forward;

                            }
                            else
                            {
                                change.JumpDirection = CurrentFrameState.Forward;
                            }
                            change.ActivateChange(PSCharacterStateChangeTypes.JumpDirection);
                        }
                    }
                }
            }

            bool doExplode;
            if (LocalChar.IsPlayerControlled == true)
            {
                doExplode = (InputState.TestActionDown("Detonate", 0) == true) && (mouseLocked);
            }
            else
            {
                doExplode = m_ai.detonate;
            }


            // Detonation is checked even while unable to act, but never with the Big power-up.
            if (doExplode && CurrentFrameState.ActivePowerUp != PowerUpType.Big)
            {
                // Charging needs more than 1.0 unbanked score and replaces every other action
                // flag.
                if (CurrentFrameState.UnbankedScore > 1.0f && 0 == (change.Actions & (ActionStates.Detonate | ActionStates.DetonateCharge)))
                {
                    // Starting a detonation clears the kill list for this life.
                    LastKills.Clear();

                    change.Actions = ActionStates.DetonateCharge;
                    change.ActiveChanges |= PSCharacterStateChangeTypes.Actions;

                    // reset target
                    m_potentialTargetID = 255;
                    CurrentFrameState.LockTarget = 255;
                }
            }
            else
            {
                // With DetonateSpeed3, letting go of detonate while charging (and only charging)
                // explodes at once.
                if (pses.HasPerk("DetonateSpeed3") && (change.Actions == ActionStates.DetonateCharge) && CurrentFrameState.ActivePowerUp != PowerUpType.Big)
                {

                    change.Actions = ActionStates.Detonate;
                    change.ActiveChanges |= PSCharacterStateChangeTypes.Actions;
                }
            }
            if (true == InputState.TestActionSinglePress("Detonate", 0) && CurrentFrameState.ActivePowerUp == PowerUpType.Big)
            {
                GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "TOOBIG");
            }


            // When a respawn has been initiated, start a countdown to allow respawn after delay.
            if (CurrentFrameState.IsActive(ActionStates.Dead) != m_lastReactedState.IsActive(ActionStates.Dead))
            {
                // Only if new state is !invincible?
                m_nextRespawnAllowed = now + c_respawnDelayAfterDeath;

                if (CurrentGame.GameScreen.Client != null)
                {
                    CurrentGame.GameScreen.Client.Self.Stack.ClearChanges();
                    ResetInProgressChange();
                }
                
            
                // The kill chain is only reset for the session's own local player.
                if (LocalChar.PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                {
                    m_chainKills = 0;
                    m_killMultiplier = 1;
                }
            }

            #region Camera reaction
            if(LocalChar.PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
            {
                if (0 != (change.Actions & ActionStates.Detonate))
                {
                    LocalChar.Camera.PullOut(1.0f + PSScoring.GetScale(CurrentFrameState.UnbankedScore));
                }
                else if (CurrentFrameState.ActivePowerUp == PowerUpType.Stealth)
                {
                    // stealth mode in combat training doesn't make sense
                    if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.RedVersusBlues)
                    {
                        LocalChar.Camera.WidenViewAngle(2.0f, 6.0f * timeElapsed);
                        LocalChar.Camera.PullIn(1.0f);
                    }
                }
                else if (0 != (change.Actions & (ActionStates.Attack | ActionStates.Dash)))
                {
                        LocalChar.Camera.WidenViewAngle(1.2f + (PSScoring.GetScale(CurrentFrameState.UnbankedScore) / 6.0f), 6.0f * timeElapsed);
                        LocalChar.Camera.PullIn(1.0f + CurrentFrameState.TicksToCharge(LocalChar.Scale));
                }
                else
                {
                    LocalChar.Camera.NormaliseDistance();
                    LocalChar.Camera.NormaliseViewAngle();
                }
            }
            #endregion
            #region Commit change
            // Commit change to server.
            m_inProgressChange = change;
            // Sends are limited to about 15 per second (one every 1/15 s); changes add up in the
            // meantime.
            if (null != m_inProgressChange && m_inProgressChange.ActiveChanges != PSCharacterStateChangeTypes.None &&
                m_lastUpdate > m_nextSendChange)
            {
                CommitChange(m_inProgressChange);

                // The sent input is kept so the check above can spot input that changed after this
                // send.
                m_prevChangeMoveInputSent = m_inProgressChange.MovementInput;
        
                ResetInProgressChange();
                m_nextSendChange = m_lastUpdate + 0.06666666666666667;
            }
            #endregion
            // Store this state so we can update camera and respond to external things.
            m_lastReactedState.CloneFrom(CurrentFrameState);
        }

        public bool m_redLockon = false;

        private Vector3 PredictTargetVelocity(Vector3 victimStartPosition, PSCharacterState victimState, uint attackTicks)
        {
            // Charge strength per tick: the attack closes interval units per tick, while the
            // target moves at its velocity per tick (velocity / 60).
            float strength = 100f * CurrentFrameState.TicksToCharge(LocalChar.ReducedScale);
            float interval = strength / 60;

            float dist;
            byte hits = 0;
            Vector3 pos = victimStartPosition;
            Vector3 vel = victimState.Velocity / 60;
            Vector3 diff;
            Vector3 avgDiff = Vector3.Zero;

            // Up to 29 ticks are simulated; a hit means the remaining gap falls within the squared
            // combat radius over 2.
            for (byte i = 1; i < 30; i++)
            {
                pos += vel;
                dist = (pos - LocalChar.OuterCollisionSphere.actualState.Position).Length();
                dist -= (interval * i);
                if (dist * dist < LocalChar.SquaredCombatRadius / 2.0f)
                {
                    hits++;
                    avgDiff += Global.SafeNormalise(pos - LocalChar.OuterCollisionSphere.actualState.Position);
                }
                else if(avgDiff != Vector3.Zero)
                {
                    // we were in but are now out, skip the rest
                    break;
                }
            }
            if (hits > 0)
            {
                // The average direction to the target over the ticks in reach, scaled by strength;
                // with no hits it aims at the last predicted position.
                diff = avgDiff / hits * strength;
            }
            else
            {
                diff = Global.SafeNormalise(pos - LocalChar.OuterCollisionSphere.actualState.Position) * strength;
            }
            return diff;
        }

        private void KeepTargetInView(PSCharacter target, ref PSCharacterStateChange change, float timeElapsed)
        {
        }


        /// <summary>
        /// Uses the speed of a charging character for a given tick interval and a seed victim state to extrapolate 
        /// the new victim state. Then it uses this state to determine whether the attack can reach the victim.
        /// </summary>
        /// <param name="victimState">State of the victim when the attack started.</param>
        /// <param name="attackTicks">How many ticks the PSCharacter is charging.</param>
        public void CanHitTarget(Vector3 victimStartPosition, PSCharacterState victimState, uint attackTicks)
        {
            float strength = 100f * CurrentFrameState.TicksToCharge(LocalChar.ReducedScale);
            // One sixtieth of the strength, the distance the attack covers per tick.
            float interval = (float)(strength * PSConstants.TickSpan);
            float dist;
            Vector3 pos = victimStartPosition;
            Vector3 vel = victimState.Velocity * 0.016666668f;
            // The flag starts false each call and is set as soon as any predicted tick is in
            // reach.
            m_redLockon = false;
            for (byte i = 1; i < 30; i++)
            {
                pos += vel;
                dist = (pos - LocalChar.OuterCollisionSphere.actualState.Position).Length();
                dist -= (interval * i);
                if (dist * dist < LocalChar.SquaredCombatRadius / 2.0f)
                {
                    m_redLockon = true;
                    break;
                }

            }


        }

        /// <summary>
        /// Commits a change either to the server or to the client's stack in the case
        /// this object represents the server's host player.
        /// </summary>
        /// <param name="change"></param>
        public void CommitChange(PSCharacterStateChange change)
        {
            // The host applies the change straight to its own server player; a client records it
            // locally for prediction and sends it to the host.
            if (CurrentGame.GameScreen.Server != null)
            {
                CurrentGame.GameScreen.Server.Players[PlayerIndex].ReceiveChange(change);
            }
            else
            {
                CurrentGame.GameScreen.Client.Self.AddChange(change);

                NetBuffer buffer = NetManager.Instance.Peer.CreateBuffer();
                buffer.Write((byte)(NetworkOperations.StateChange));
                change.Encode(buffer);

                // Unreliable in-order sends can be lost, which is why the movement input is resent
                // when it differs from the last value sent.
                NetManager.Instance.Peer.GetConnection(NetManager.Instance.HostEndPoint).SendMessage(buffer, NetChannel.UnreliableInOrder1);
            }
        }

        /// <summary>
        /// Requests a particular state be added or removed from the ActionStates set in the next change
        /// </summary>
        private void RequestState(PSCharacterStateChange change, ActionStates state, bool active)
        {
            if (active)
            {
                change.Actions |= state;
            }
            else
            {
                change.Actions &= ~state;
            }
            change.ActivateChange(PSCharacterStateChangeTypes.Actions);
        }

        /// <summary>
        /// Clears references the PSLocal may have required for gameplay
        /// </summary>
        public void Unload()
        {
            // After this, Update throws until the in-progress change is made again.
            m_inProgressChange = null;
            m_lastReactedState = null;

            if (LastKills != null)
            {
                LastKills.Clear();
                LastKills = null;
            }
            
            if (m_ai != null)
            {
                m_ai.Unload();
                m_ai = null;
            }
        }
    }
}
#endregion
