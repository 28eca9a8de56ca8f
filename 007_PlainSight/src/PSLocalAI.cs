/*
 * Turns game state into input for one computer-controlled character: a move vector plus jump,
 * charge, block and detonate flags, which callers read through the public properties. Update
 * chooses UpdateNEW or UpdateOLD by updateMethod. Both wait out initialDelay, call RotateTo on
 * each call they get past that wait, and run the heavier decisions only when timeSinceLastUpdate
 * reaches behaviour.updateAiEvery. A decision tick picks a target (UpdateTarget, findNearest),
 * aims at it (doLook, lookAt), then defends, ends blocks and evades, jumps and attacks. lookAt
 * passes a gradual turn to RotateTo through the currentTarget* fields, and every isElapsed check
 * measures against timeNow, refreshed at the top of each update.
 */
using System;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Entities.GameEntities;

using Microsoft.Xna.Framework;

namespace PlainSight
{
    public class PSLocalAI
    {
        /// <summary>
        /// Display names indexed by difficulty level; nothing in this class reads them.
        /// </summary>
        public static readonly String[] botDifficulty = { "Easy", "Medium", "Hard" };

        int playerNum;

        /// <summary>
        /// Clock for every isElapsed check in this class, copied from ScreenManager.TotalTime at
        /// the start of each update.
        /// </summary>
        protected float timeNow;

        /// <summary>
        /// Only Y is ever set non-zero, by goForward, so the bot either moves straight ahead or
        /// stands still.
        /// </summary>
        protected Vector2 m_move = new Vector2(0, 0);

        public Vector2 move { get { return m_move; } }
        public bool jump { get { return m_jump; } }
        public bool charge { get { return m_charge; } }
        public bool block { get { return m_block; } }
        public bool detonate { get { return m_detonate; } }
        
        protected PSCharacter psCharSelf;
        protected PSCharacterState currentState;
        protected PSCharacterStateChange change;
        protected bool m_jump;
        protected bool m_charge;
        protected bool m_block;
        protected bool m_detonate;
        /// <summary>
        /// Set by doEvade and cleared by EndBlockOrEvade or by a block ending; it has no public
        /// property.
        /// </summary>
        protected bool m_evade;
        /// <summary>
        /// Update returns early until TotalTime passes this moment; the random part makes the
        /// starting moment differ between bots.
        /// </summary>
        float initialDelay;
        float lastUpdateLook; // this is for automatic level on ground
        float lastRunAi;
        float lastTargetUpdateCheck;
        /// <summary>
        /// Compared with squared distances in AttackTarget and multiplied by
        /// behaviour.attackRangeVar once, in the constructor.
        /// </summary>
        public float attackRange = 11449.001f;
        PSCharacter currentTarget;
        /// <summary>
        /// Grows while a target is kept; UpdateTarget may only switch to a nearer character once
        /// this exceeds behaviour.maxTargetTrack.
        /// </summary>
        float currentTargetTime; // Used to trigger target change consideration
        float timeSinceLastUpdate;

        /// <summary>
        /// Pause between the end of one jump and the start of the next, drawn again by
        /// deviateAmount on every doJump.
        /// </summary>
        float currentJumpEvery;
        float lastJumpStart;
        float lastJumpEnd;
        bool isDoubleJump;
        bool isSecondJump; // Second jump of double jump, to stop loop
        bool doNewJump; // stops jump reset if i call jump twice in a single update.
        float currentJumpDuration;

        float lastEvadeStart;
        float chargeStartTime;
        float currentBlockDuration;
        float lastBlockStart;
        float lastBlockEnd;

        /// <summary>
        /// Last unbanked score seen, in whole points; a rise above it arms isDetonate.
        /// </summary>
        int score;

        /// <summary>
        /// Armed when the unbanked score rises and disarmed when AttackTarget sets m_detonate.
        /// </summary>
        bool isDetonate;

        Vector3 currentTargetAxis;
        float currentTargetAngle;
        float currentTargetAngleCount;
        /// <summary>
        /// Scales RotateTo's step; at 1 a turn is complete once the elapsed times passed to
        /// RotateTo add up to 1.
        /// </summary>
        float rotationGranularity = 1;

        /// <summary>
        /// 1 selects UpdateNEW; any other value selects UpdateOLD.
        /// </summary>
        public int updateMethod;

        AIBehaviour behaviour;

        public PSLocalAI(int nplayerNum, AIBehaviour behaviour)
        {
            this.behaviour = behaviour;
            this.playerNum = nplayerNum;
            // The bot's own character is found by its player number, so that slot must already be
            // filled when the AI is created.
            this.psCharSelf = CurrentGame.GameScreen.Characters[playerNum];
            this.initialDelay = FastRandom.Instance.NextFloat() + ScreenManager.TotalTime;
            // The bot starts walking forward before its first decision tick.
            goForward(this.behaviour.movementSpeed);
            attackRange *= behaviour.attackRangeVar;
        }

        private void UpdateTarget(float deltaTime)
        {
            // A fresh scan runs when there is no target or once lastTargetUpdateCheck passes
            // checkCurrentTargetEvery; otherwise both timers just grow.
            if (currentTarget == null || lastTargetUpdateCheck > behaviour.checkCurrentTargetEvery)
            {
                // reset scan timer
                ushort target = findNearest();
                // findNearest returns ushort.MaxValue when nothing qualifies, which keeps the
                // current target.
                PSCharacter nearest = target < CurrentGame.GameScreen.Characters.Length ? CurrentGame.GameScreen.Characters[target] : null;
                if (nearest != null && currentTarget != nearest)
                {
                    // A nearer character replaces the current target only if there is none yet or
                    // the current one has been tracked longer than maxTargetTrack. For example,
                    // with maxTargetTrack 3 and currentTargetTime 1.2, the bot keeps its target
                    // even when someone else is closer.
                    if (currentTarget == null || currentTargetTime > behaviour.maxTargetTrack)
                    {
                        currentTarget = nearest;
                        currentTargetTime = 0;
                    }
                    else
                    {
                        currentTargetTime += deltaTime;
                    }
                }
                else
                {
                    currentTargetTime += deltaTime;
                }
                // Restarting the timer here also makes the next scan wait a full
                // checkCurrentTargetEvery, whether or not the target changed.
                lastTargetUpdateCheck = 0;
            }
            else
            {
                currentTargetTime += deltaTime;
                lastTargetUpdateCheck += deltaTime;
            }
        }


        /// <summary>
        /// Returns true while a charge is running or has just started; UpdateOLD then skips Jumping
        /// for that tick.
        /// </summary>
        public bool AttackTarget()
        {
            // If already charging what ever conditions, Charging then returns immediately
            // so only RE-evaluates its charge status every charge duration.
            if (m_charge)
            {
                if (isElapsed(chargeStartTime, behaviour.chargeDuration))
                {
                    m_block = false;
                    m_charge = false;
                    return false;
                }
                return true;
            }
            

            // The local player's PotentialTargetID for this frame; Byte.MaxValue means there is
            // none.
            byte frameTargetId = CurrentGame.GameScreen.Server.Players[playerNum].Local.PotentialTargetID;
            float dist = Vector3.DistanceSquared(currentState.Position, currentTarget.CurrentState.Position);
            Vector3 currentClosestTargetPos = currentTarget.CurrentState.Position;


            // With attackDeviateProbability chance the bot may aim at that other character. It
            // does so only when the current target's squared distance is more than twice the
            // other's: 100 against 40 switches, since 100 > 80, but 100 against 60 does not. Only
            // the aim point and distance change; currentTarget stays the same.
            if (frameTargetId != Byte.MaxValue && CurrentGame.GameScreen.Characters[frameTargetId] != currentTarget)
            {
                if (FastRandom.Instance.Chance(behaviour.attackDeviateProbability))
                {
                    float dist2 = Vector3.DistanceSquared(currentState.Position, CurrentGame.GameScreen.Characters[frameTargetId].CurrentState.Position);
                    if (dist > dist2 * 2)
                    {
                        dist = dist2;
                        currentClosestTargetPos = CurrentGame.GameScreen.Characters[frameTargetId].CurrentState.Position;
                    }
                }
            }

            if (dist < attackRange)
            {
                // Detonating takes priority over attacking when a score rise has armed isDetonate
                // and shouldDetonate agrees; m_detonate stays set until the next decision tick
                // clears it.
                if (isDetonate && shouldDetonate())
                {
                    isDetonate = false;
                    m_detonate = true;
                    return false;
                }

                if (FastRandom.Instance.Chance(behaviour.attackProbability))
                {
                    lookAt(currentClosestTargetPos, false);
                    // After turning, the charge starts only if the frame reports a potential
                    // target; otherwise nothing starts this tick.
                    if (CurrentGame.GameScreen.Server.Players[playerNum].Local.PotentialTargetID != Byte.MaxValue)
                    {
                        m_charge = true;
                        chargeStartTime = timeNow;
                        return true;
                    }
                }
            }
            return false;
        }


        public bool DefensiveAction()
        {
            // When the target attacks and the bot is not attacking, the bot reacts with
            // blockProbability chance. It blocks if ShieldTicksToCharge is above 0.1 and evades
            // otherwise.
            if (currentTarget.TestActionState(ActionStates.Attack) && !currentState.IsActive(ActionStates.Attack))
            {
                if (FastRandom.Instance.Chance(behaviour.blockProbability))
                {
                    if (this.currentState.ShieldTicksToCharge() > 0.1f)
                    {
                        this.doBlock();
                    }
                    else
                    {
                        doEvade(this.currentTarget.actualState.Position);
                    }
                    return true;
                }
            }
            // A detonation charge by either the target or the bot itself triggers an evade, with
            // the same blockProbability chance.
            if (currentTarget.TestActionState(ActionStates.DetonateCharge) || this.currentState.IsActive(ActionStates.DetonateCharge))
            {
                if (FastRandom.Instance.Chance(behaviour.blockProbability))
                {
                    doEvade(this.currentTarget.actualState.Position);
                    return true;
                }
            }
            return false;
        }


        /// <summary>
        /// Jump state machine. A jump holds m_jump until currentJumpDuration has run from
        /// lastJumpStart. With isDoubleJump set, the call after the first jump ends starts a second
        /// jump, and the call after that ends the pair. Charging or falling prevents new jumps.
        /// Otherwise a jump starts once currentJumpEvery has run since lastJumpEnd.
        /// </summary>
        public void Jumping()
        {
            if (m_jump)
            {
                if (isElapsed(this.lastJumpStart, this.currentJumpDuration))
                {
                    m_jump = false;
                    lastJumpEnd = timeNow;
                }
            }
            else if (isDoubleJump)
            {
                if (isSecondJump)
                {
                    isDoubleJump = false;
                    isSecondJump = false;
                    lastJumpEnd = timeNow;
                }
                else
                {
                    isSecondJump = true;
                    doNewJump = true;
                }
            }
            else if (m_charge)
            {
                m_jump = false;
            }
            else if (currentState.IsActive(ActionStates.Fall))
            {
                m_jump = false;
            }
            else if (isElapsed(this.lastJumpEnd, this.currentJumpEvery))
            {
                isDoubleJump = FastRandom.Instance.Chance(behaviour.doubleJumpProbability);
                doNewJump = true;
            }
            // Only one doJump runs per call, even when more than one branch above asked for a
            // jump.
            if (doNewJump)
            {
                doNewJump = false;
                doJump();
            }
        }




        public void Update(PSCharacterStateChange nchange, float elapsedTime)
        {
            if(updateMethod == 1)
            {
                UpdateNEW(nchange, elapsedTime);
                return;
            }
            UpdateOLD(nchange, elapsedTime);
        }  






        public void UpdateNEW(PSCharacterStateChange nchange, float elapsedTime)
        {
            // RotateTo and UpdateTarget run before the updateAiEvery check here, so turning and
            // the target timers move forward on every call. The decisions below run only on ticks
            // that pass the check.
            timeNow = ScreenManager.TotalTime;
            if (initialDelay > timeNow)
            {
                return;
            }

            change = nchange;

            RotateTo(elapsedTime);

            UpdateTarget(elapsedTime);

            if(timeSinceLastUpdate < behaviour.updateAiEvery)
            {
                timeSinceLastUpdate += elapsedTime;
                return;
            }
            timeSinceLastUpdate = 0;



            // The detonate flag lasts one decision tick: set in AttackTarget, cleared here on the
            // next one.
            m_detonate = false;
            currentState = CurrentGame.GameScreen.Server.Players[playerNum].CurrentFrameState;
            bool isGrounded = (((uint)change.Actions & (uint)ActionStates.Landing) == (uint)ActionStates.Landing);
            bool isAirborne = (((uint)change.Actions & (uint)ActionStates.Fall) == (uint)ActionStates.Fall);
            // While the Cling flag is present the bot only jumps, and the rest of the tick is
            // skipped.
            bool shouldJump = (((uint)change.Actions & (uint)ActionStates.Cling) == (uint)ActionStates.Cling);

            // The cast drops the fraction: an unbanked score of 5.7 against a stored 5 does not
            // arm detonation, while 6.0 does and stores 6.
            if (score < (int)currentState.UnbankedScore)
            {
                isDetonate = true;
                score = (int)currentState.UnbankedScore;
            }

            if (shouldJump)
            {
                doJump();
                return;
            }

            // Both Landing and Fall feed doLook's flag; lookAt does not read it.
            doLook(isGrounded || isAirborne);
            if (currentTarget != null)
            {
                DefensiveAction();
            }

            EndBlockOrEvade();

            Jumping();
            if (m_charge || currentTarget != null)
            {
                AttackTarget();
            }
        }



        public void UpdateOLD(PSCharacterStateChange nchange, float elapsedTime)
        {



            timeNow = ScreenManager.TotalTime;
            if (initialDelay > timeNow)
            {
                return;
            }




            change = nchange;

            // UpdateOLD refreshes currentState before RotateTo, whereas UpdateNEW refreshes it
            // only on decision ticks.
            currentState = CurrentGame.GameScreen.Server.Players[playerNum].CurrentFrameState;
            bool isGrounded = (((uint)change.Actions & (uint)ActionStates.Landing) == (uint)ActionStates.Landing);
            bool isAirborne = (((uint)change.Actions & (uint)ActionStates.Fall) == (uint)ActionStates.Fall);
            bool shouldJump = (((uint)change.Actions & (uint)ActionStates.Cling) == (uint)ActionStates.Cling);

            RotateTo(elapsedTime); // only needs to update once every like 16 ms, there's no point in doing it every update

            if (timeSinceLastUpdate < behaviour.updateAiEvery)
            {
                timeSinceLastUpdate += elapsedTime;
                return;
            }
            timeSinceLastUpdate = 0;

            doLook(isGrounded || isAirborne);


            lastRunAi = timeNow;

            m_detonate = false;
            // Stops us going on an endless loop if we canot jump.
            if (shouldJump)
            {
                doJump();
                return;
            }

            if (score < (int)currentState.UnbankedScore)
            {
                isDetonate = true;
                score = (int)currentState.UnbankedScore;
            }

            UpdateTarget(elapsedTime);

            // Without a target, this version skips defence, block and evade timeouts, attacks and
            // jumping altogether.
            if (currentTarget == null)
            {
                return;
            }
            DefensiveAction();

            EndBlockOrEvade();

            if (AttackTarget())
            {
                return;
            }


            Jumping();
        }

        /// <summary>
        /// A block ends, and with it any evade, once its duration has run; an evade on its own
        /// ends with a jump once the behaviour's evade duration has run.
        /// </summary>
        private void EndBlockOrEvade()
        {
            if (m_block)
            {
                if (isElapsed(lastBlockStart, currentBlockDuration))
                {
                    m_block = false;
                    m_evade = false;
                    lastBlockEnd = timeNow;
                }
            }
            else if (m_evade)
            {
                if (isElapsed(lastEvadeStart, behaviour.evadeDuration))
                {
                    doJump();
                    m_evade = false;
                }
            }
        }

        /// <summary>
        /// Decides whether detonating pays off. The unbanked score must be at least
        /// minPctScoreToDetonate of MaxScore, and a detonateProbability roll must pass. Then the
        /// share of other slots within the bomb radius is added to half the score fraction and
        /// compared with requiredProximityPercentageDetonate. For example, 5 slots with 2
        /// characters nearby give 2 × 0.25 = 0.5, and a score fraction of 0.4 adds 0.2, for 0.7.
        /// </summary>
        private bool shouldDetonate()
        {
            int nearby = 0;
            // Divides by the length of the character array, including empty slots, minus one slot
            // for the bot itself.
            float diffProDist = 1f / (CurrentGame.GameScreen.Characters.Length - 1); // minus ourself
            float bombRad = 10f * psCharSelf.Scale;
            float sqrBombRad = bombRad * bombRad;

            if (currentState.UnbankedScore < (float)NetManager.Instance.GameInfo.MaxScore * behaviour.minPctScoreToDetonate)
            {
                return false;
            }

            if (!FastRandom.Instance.Chance(behaviour.detonateProbability))
            {
                    return false;
            }



            foreach (PSCharacter character in CurrentGame.GameScreen.Characters)
            {
                if (character != null && psCharSelf != character && character.IsActive && !character.CurrentState.IsActive(ActionStates.Dead))
                {

                    // if close enough, include the culm.
                    float dist = Vector3.DistanceSquared(currentState.Position, character.CurrentState.Position); 
                    // Squared distance against the squared radius avoids a square root per
                    // character.
                    if (dist <= sqrBombRad) nearby++;
                }
            }
            float nearFactor = nearby * diffProDist;
           
            if (nearFactor + 0.5f * PSScoring.GetFractionOfMaxScore(currentState.UnbankedScore) > behaviour.requiredProximityPercentageDetonate)
            {
                return true;
            }


            return false;
        }

        /// <summary>
        /// Returns the PlayerIndex of the closest active, living character that is not on the bot's
        /// team. Distance is the length of the line between the outer collision spheres divided by
        /// the other character's scale. For example, 20 units to a character of scale 2 counts as
        /// 10. Only values at or below the starting threshold qualify; with none, ushort.MaxValue
        /// is returned.
        /// </summary>
        private ushort findNearest()
        {
            if (behaviour.targetOnlyPlayer0)
            {
                return 0;
            }
            ushort lowestIndex = ushort.MaxValue;
            float lowest = 642.00006f;
            foreach (PSCharacter character in CurrentGame.GameScreen.Characters)
            {
                if (psCharSelf != character && character != null && character.IsActive && !character.CurrentState.IsActive(ActionStates.Dead))
                {
                    if(psCharSelf.TeamID == character.TeamID)
                    {
                        continue;
                    }
                    // Writes psCharSelf.targetSegment as a side effect, leaving it set for the
                    // last candidate checked.
                    psCharSelf.targetSegment.Origin = psCharSelf.OuterCollisionSphere.actualState.Position;
                    psCharSelf.targetSegment.Delta = character.OuterCollisionSphere.actualState.Position - psCharSelf.OuterCollisionSphere.actualState.Position;
                    psCharSelf.targetSegment.Length = psCharSelf.targetSegment.Delta.Length();
                    psCharSelf.targetSegment.ResetAABox();

                    if (psCharSelf.targetSegment.Length / character.Scale > lowest)
                    {
                        continue;
                    }
                    lowestIndex = character.PlayerIndex;
                    lowest = (psCharSelf.targetSegment.Length / character.Scale);
                }
            }
            return (lowestIndex);
        }

        private void doLook(bool isAirborne)
        {
            if (currentTarget != null)
            {
                lookAt(CurrentGame.GameScreen.Characters[currentTarget.PlayerIndex].CurrentState.Position, isAirborne);
            }
            lastUpdateLook = timeNow;
        }

        private void lookAt(Vector3 point, bool isAirborne)
        {
            // Both directions are flattened onto the bot's plane by removing their Up component,
            // so the turn is purely about Up.
            Vector3 currentPos = currentState.Forward;
            Global.SafeNormalise(ref currentPos);
            Vector3 newPos = point - currentState.Position;
            Vector3 levelError = Vector3.Dot(newPos, currentState.Up) * currentState.Up;
            newPos = newPos - levelError;
            Global.SafeNormalise(ref newPos);

            float cosAngle = Vector3.Dot(currentPos, newPos);
            // Acos returns 0 to π and has no sign, so the side is taken from the cross product
            // with Up. Turns over about 45° stop movement and turn at once.
            float angle = (float)Math.Acos(MathHelper.Clamp(cosAngle, -1f, 1f));
            float signedAngle = Vector3.Dot(Vector3.Cross(currentPos, newPos), currentState.Up) < 0 ? -angle : angle;

            // Above about 45° (0.7853 rad), the bot stops and turns the whole way at once. angle
            // is then zeroed so RotateTo does nothing more. Smaller turns keep the bot walking
            // while RotateTo spreads the turn over later calls.
            if (angle > 0.7853f)
            {
                stop();
                Quaternion angleChange = Quaternion.CreateFromAxisAngle(currentState.Up, signedAngle);
                change.RotationChange *= angleChange;
                change.ActivateChange(PSCharacterStateChangeTypes.Rotation);
                angle = 0;
            }
            else
            {
                goForward(behaviour.movementSpeed);
            }
            // RotateTo only uses this axis's side of Up to pick the turn direction; a new call
            // restarts the progress count.
            Vector3 axis = Vector3.Cross(currentPos, newPos);
            currentTargetAxis = axis;
            currentTargetAngle = angle;
            currentTargetAngleCount = 0;
        }

        /// <summary>
        /// Each call turns by currentTargetAngle × rotationGranularity × elapsedTime and adds the
        /// same amount to the count. For example, 0.6 rad with elapsed 0.016 turns 0.0096 per call,
        /// so about 63 calls finish it. The last step can go past the target by up to one step.
        /// </summary>
        private void RotateTo(float elapsedTime)
        {
            if (currentTargetAngleCount < currentTargetAngle)
            {
                float direction = Vector3.Dot(currentTargetAxis, currentState.Up) < 0 ? -1f : 1f;
                Quaternion angleChange = Quaternion.CreateFromAxisAngle(currentState.Up, direction * currentTargetAngle * rotationGranularity * elapsedTime);
                change.RotationChange *= angleChange;
                change.ActivateChange(PSCharacterStateChangeTypes.Rotation);
                currentTargetAngleCount += currentTargetAngle * rotationGranularity * elapsedTime;
            }
        }

        /// <summary>
        /// Drops the references held by this AI; any Update afterwards would dereference a null
        /// behaviour.
        /// </summary>
        public void Unload()
        {
            this.behaviour = null;
            this.change = null;
            this.currentTarget = null;
            this.currentState = null;
            this.psCharSelf = null;
        }

        private void goForward(float speed)
        {
            this.m_move.X = 0;
            this.m_move.Y = speed;
        }

        private void stop()
        {
            this.m_move.X = 0;
            this.m_move.Y = 0;
        }

        /// <summary>
        /// Inclusive: a period of 0 counts as elapsed immediately.
        /// </summary>
        private bool isElapsed(double startTime, double period)
        {
            if ((startTime + period) <= timeNow)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns baseamount shifted by up to ±percentage percent. For base 2 and 10%,
        /// deviationPercent is 0.4 and the random part minus 0.2 gives a result from 1.8, when
        /// NextFloat returns 0, to 2.2, when it returns 1.
        /// </summary>
        private float deviateAmount(float baseamount, float percentage)
        {
            float deviationPercent = (percentage / 100) * baseamount * 2;
            float randomDeviate = (float)FastRandom.Instance.NextFloat() * deviationPercent;
            randomDeviate -= (deviationPercent / 2);
            return baseamount + randomDeviate;
        }

        /// <summary>
        /// Each jump also rolls a new gap before the next one.
        /// </summary>
        private void doJump()
        {
            this.lastJumpStart = timeNow;
            m_jump = true;
            currentJumpEvery = deviateAmount(behaviour.jumpEvery, behaviour.jumpEveryPercDev);
        }

        private void doBlock()
        {
            this.lastBlockStart = timeNow;
            m_block = true;
        }

        /// <summary>
        /// The evade jumps straight away, and EndBlockOrEvade adds a second jump once
        /// behaviour.evadeDuration has run.
        /// </summary>
        private void doEvade(Vector3 threat)
        {
            // lookAt aims at a point, so passing a point beyond the bot on the far side from the
            // threat makes the bot face away from the threat.
            lookAt(currentState.Position + (currentState.Position - threat), false);
            m_evade = true;
            lastEvadeStart = timeNow;
            doJump();
        }
    }
}
