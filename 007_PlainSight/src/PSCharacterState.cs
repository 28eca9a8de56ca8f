/*
 * Holds one character's simulation snapshot and moves it through time: Advance steps its physics
 * and timed actions tick by tick, while Interpolate and Extrapolate blend or project between two
 * snapshots for display and prediction. Clone, CopyTo and CloneFrom copy every simulated field, so
 * callers can keep a history of snapshots and reuse instances. Encode and Decode must read and
 * write fields in the same order, with a smaller proxy form for remote characters. Many methods
 * read limits such as shield duration and maximum charge from the owning PSCharacter, and read
 * other characters and level objects through CurrentGame and Level. A state therefore needs its
 * owner set before Advance, Extrapolate or the charge helpers run.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using System.Linq;
using FenmeNia;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Physics;
using FenmeNia.ScreenSystem;
using Lidgren.Dynamics;
using Lidgren.Network;
using Lidgren.Network.Xna;
using Microsoft.Xna.Framework;
#endregion

namespace PlainSight
{
    /// <summary>
    /// A descriptor for the state of a cube actor at a certain point
    /// in time.  This class maintains no state significance and is
    /// designed for storage in the middle of the simulation.
    /// </summary>
    public sealed class PSCharacterState : IState<PSCharacterState>
    {
        //
        // Interpolation Data
        //

        public float LastExtrapolationAmount { get; set; }

        //
        // Simulation data
        //

        /// <summary>
        /// The simulation time of the game state.
        /// </summary>
        private uint m_timeTick;
        /// <summary>
        /// Stamped with ScreenManager.TotalTicks by the constructors; Advance adds exactly the
        /// requested tick count to it, and the interpolation methods blend it as a float and
        /// truncate it back to uint.
        /// </summary>
        public uint TimeTick { get { return m_timeTick; } set { m_timeTick = value; } }

        /// <summary>
        /// The last time this state was changed in a simulation.
        /// </summary>
        private uint m_changeTick;
        /// <summary>
        /// Both constructors start this at zero; it is only carried by copies and by the full,
        /// non-proxy network encoding.
        /// </summary>
        public uint ChangeTick { get { return m_changeTick; } set { m_changeTick = value; } }

        /// <summary>
        /// The position of the state within the simulation.
        /// </summary>
        private Vector3 m_position;
        public Vector3 Position { get { return m_position; } set { m_position = value; } }

        /// <summary>
        /// The velocity of the state within the simulation.
        /// </summary>
        private Vector3 m_velocity;
        public Vector3 Velocity { get { return m_velocity; } set { m_velocity = value; } }

        /// <summary>
        /// the intensity vector of the pushes on this cube
        /// </summary>
        private Vector2 m_movementInput;
        /// <summary>
        /// X scales acceleration along Right and Y along Forward in Advance, and the jump start in
        /// CheckActionDurations tilts the jump direction by the same two components.
        /// </summary>
        public Vector2 MovementInput { get { return m_movementInput; } set { m_movementInput = value; } }

        /// <summary>
        /// Carried along by every copy; Interpolate keeps this state's value rather than blending
        /// toward the next state.
        /// </summary>
        private float m_rotationInput;
        public float RotationInput { get { return m_rotationInput; } set { m_rotationInput = value; } }

        /// <summary>
        /// The rotation of the state within the simulation.
        /// </summary>
        private Quaternion m_rotation;
        public Quaternion Rotation { get { return m_rotation; } set { m_rotation = value; } }

        /// <summary>
        /// Counts ticks spent in the current timed action; Advance increments it while any of the
        /// timed actions is set, and CheckActionDurations compares it against each action's maximum
        /// to end the action.
        /// </summary>
        public int ActionDurationTicks { get { return m_actionDurationTicks; } set { m_actionDurationTicks = value; } }
        /// <summary>
        /// Grows by two per physics step while Block is set, up to the owner's ShieldDurationTicks,
        /// and shrinks by ShieldRechargeRateTicks per step otherwise; ShieldTicksToCharge turns it
        /// into a display value.
        /// </summary>
        public int BlockTicks { get { return m_blockTicks; } set { m_blockTicks = value; } }

        private Vector3 m_jumpDirection;
        /// <summary>
        /// Used only as the push direction when a dash starts, scaled by the owner's dash velocity
        /// and current charge.
        /// </summary>
        public Vector3 JumpDirection { get { return m_jumpDirection; } set { m_jumpDirection = value; } }

        private byte m_lockTarget;
        /// <summary>
        /// The value 255 means no target: GetBestAttackVector returns zero for it, movement decay
        /// is boosted only when it differs, and ending a dash or attack resets it to 255.
        /// </summary>
        public byte LockTarget { get { return m_lockTarget; } set { m_lockTarget = value; } }

        private byte m_potentialTarget;
        /// <summary>
        /// Starts at 255 like LockTarget and is sent in the proxy encoding only; the full encoding
        /// leaves it at the constructor default when decoded.
        /// </summary>
        public byte PotentialTarget { get { return m_potentialTarget; } set { m_potentialTarget = value; } }

        private PowerUpType m_activePowerUp;

        private uint m_chargeTicks;
        /// <summary>
        /// Counts up while Charging is set and drops to zero otherwise, unless a dash or attack is
        /// running and still needs the value through TicksToCharge.
        /// </summary>
        public uint ChargeTicks { get { return m_chargeTicks; } set { m_chargeTicks = value; } }

        private float m_bankedScore;
        public float BankedScore { get { return m_bankedScore; } set { m_bankedScore = value; } }

        private float m_unbankedScore;
        public float UnbankedScore { get { return m_unbankedScore; } set { m_unbankedScore = value; } }

        private int m_contactMeshPart;
        /// <summary>
        /// Starts at -1 in the parameterless constructor; the owner-based constructor and full
        /// Decode take it from the owner, and the collision test in Advance may rewrite it.
        /// </summary>
        public int ContactMeshPart { get { return m_contactMeshPart; } set { m_contactMeshPart = value; } }

        public PowerUpType ActivePowerUp { get { return m_activePowerUp; } set { m_activePowerUp = value; } }

        /// <summary>
        /// Not exposed by a property; it is copied by every clone path and assigned by Decode, and
        /// is dereferenced by Advance, Extrapolate, the charge helpers and the action logic.
        /// </summary>
        private PSCharacter m_owner;

        private ActionStates m_actions;
        public ActionStates Actions { get { return m_actions; } set { m_actions = value; } }
        /// <summary>
        /// Represents how long a {Boost, Dash, Detonation} has persisted.
        /// </summary>
        private int m_actionDurationTicks;

        /// <summary>
        /// Signed so the recharge subtraction in Advance can go below zero for one step; the
        /// following step's else branch resets it to zero.
        /// </summary>
        private int m_blockTicks;

        /// <summary>
        /// A boost may begin only when more than 20 boost ticks remain; with exactly 20 this
        /// returns false.
        /// </summary>
        public bool CanStartBoost()
        {
            if (this.m_boostTicks > 20)
            {
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Refilled one tick per grounded step up to PSConstants.BoostTicks and drained one per
        /// step while Boost is set; it can reach -1 because the drain runs while the value is still
        /// zero.
        /// </summary>
        public int m_boostTicks;

        /// <summary>
        /// The state's gravity direction within the simulation.
        /// </summary>
        public Vector3 GravityDirection;

        /// <summary>
        /// Gets the Up direction of the state.
        /// </summary>
        public Vector3 Up { get { return Global.SafeTransform(Vector3.Up, m_rotation); } }

        /// <summary>
        /// Gets the Forward direction of the state.
        /// </summary>
        public Vector3 Forward { get { return Global.SafeTransform(Vector3.Forward, m_rotation); } }

        /// <summary>
        /// Gets the Right direction of the state.
        /// </summary>
        public Vector3 Right { get { return Global.SafeTransform(Vector3.Right, m_rotation); } }

        /// <summary>
        /// Returns true if this state is airborne.
        /// </summary>
        public bool IsAirborne
        {
            // Any one of the three flags makes the state airborne, so a dash counts as airborne
            // even though it is not a jump or fall.
            get { return (m_actions & (ActionStates.Jump | ActionStates.Fall | ActionStates.Dash)) != 0; }
        }

        /// <summary>
        /// Returns true if the action state is active.
        /// </summary>
        public bool IsActive(ActionStates state)
        {
            // Every bit of the mask must be set, so passing a combination such as Jump | Fall asks
            // whether both are active, unlike IsAirborne which asks for any.
            return (m_actions & state) == state;
        }

        /// <summary>
        /// Marks an action as active.
        /// </summary>
        public void SetActive(ActionStates state)
        {
            m_actions |= state;
        }

        /// <summary>
        /// Marks an action as inactive.
        /// </summary>
        public void SetInactive(ActionStates state)
        {
            m_actions &= ~state;
        }

        /// <summary>
        /// Scratch value used by the visual effect computations.
        /// </summary>
        private float p;

        /// <summary>
        /// Leaves the owner null; Decode sets it right after construction, and any other caller
        /// must supply one before using owner-dependent methods.
        /// </summary>
        public PSCharacterState()
        {
            m_actions = 0;
            m_actionDurationTicks = 0;
            m_jumpDirection = Vector3.Zero;
            m_position = Vector3.Zero;
            m_rotation = Quaternion.Identity;
            m_velocity = Vector3.Zero;
            m_movementInput = Vector2.Zero;
            m_rotationInput = 0.0f;
            GravityDirection = Vector3.Zero;
            m_contactMeshPart = -1;
            // Stamps the state with the screen manager's current tick count rather than any
            // simulation tick, so callers that need a specific time overwrite TimeTick.
            m_timeTick = ScreenManager.TotalTicks;
            m_changeTick = 0;
            m_activePowerUp = PowerUpType.None;
            m_blockTicks = 0;
            // A fresh state starts with a full boost reserve and no lock or potential target.
            m_boostTicks = PSConstants.BoostTicks;
            m_lockTarget = 255;
            m_potentialTarget = 255;
            m_unbankedScore = 0;
            m_bankedScore = 0;
        }

        /// <summary>
        /// Constructs a cube actor state class using it's current owner's
        /// state as a template.
        /// </summary>
        public PSCharacterState(PSCharacter owner)
        {
            // Takes position, rotation and velocity from the owner's actual state and the owner's
            // contact mesh part, but starts every action, timer and score at its default.
            m_owner = owner;
            m_actions = 0;
            m_actionDurationTicks = 0;
            m_jumpDirection = Vector3.Zero;
            m_position = owner.actualState.Position;
            m_rotation = owner.actualState.Rotation;
            m_velocity = owner.actualState.Velocity;
            m_movementInput = Vector2.Zero;
            m_rotationInput = 0.0f;
            GravityDirection = Vector3.Zero;
            m_contactMeshPart = owner.contactMeshPart;
            m_timeTick = ScreenManager.TotalTicks;
            m_changeTick = 0;
            m_activePowerUp = PowerUpType.None;
            m_blockTicks = 0;
            m_boostTicks = PSConstants.BoostTicks;
            m_lockTarget = 255;
            m_potentialTarget = 255;
            m_unbankedScore = 0;
            m_bankedScore = 0;
        }

        /// <summary>
        /// Constructs a cube actor state clone class from an existing state.
        /// </summary>
        public PSCharacterState(PSCharacterState from)
        {
            // Copies every simulated field except LastExtrapolationAmount, which keeps its default
            // of zero in the copy.
            m_owner = from.m_owner;
            m_actionDurationTicks = from.m_actionDurationTicks;
            m_blockTicks = from.m_blockTicks;
            m_boostTicks = from.m_boostTicks;
            m_actions = from.m_actions;
            m_bankedScore = from.m_bankedScore;
            m_changeTick = from.m_changeTick;
            m_chargeTicks = from.m_chargeTicks;
            m_jumpDirection = from.m_jumpDirection;
            m_lockTarget = from.m_lockTarget;
            m_potentialTarget = from.m_potentialTarget;
            m_timeTick = from.m_timeTick;
            m_unbankedScore = from.m_unbankedScore;
            m_contactMeshPart = from.m_contactMeshPart;
            m_activePowerUp = from.m_activePowerUp;
            m_rotationInput = from.m_rotationInput;
            m_jumpDirection.X = from.m_jumpDirection.X;
            m_jumpDirection.Y = from.m_jumpDirection.Y;
            m_jumpDirection.Z = from.m_jumpDirection.Z;
            m_position.X = from.m_position.X;
            m_position.Y = from.m_position.Y;
            m_position.Z = from.m_position.Z;
            m_rotation.X = from.m_rotation.X;
            m_rotation.Y = from.m_rotation.Y;
            m_rotation.Z = from.m_rotation.Z;
            m_rotation.W = from.m_rotation.W;
            m_velocity.X = from.m_velocity.X;
            m_velocity.Y = from.m_velocity.Y;
            m_velocity.Z = from.m_velocity.Z;
            m_movementInput.X = from.m_movementInput.X;
            m_movementInput.Y = from.m_movementInput.Y;
            GravityDirection.X = from.GravityDirection.X;
            GravityDirection.Y = from.GravityDirection.Y;
            GravityDirection.Z = from.GravityDirection.Z;
        }

        /// <summary>
        /// Returns true if the two states are similar, false if not.
        /// </summary>
        public bool IsSimilar(PSCharacterState otherState)
        {
            // Compares only positions: states whose positions lie less than one unit apart count
            // as similar, whatever their velocity, rotation or actions.
            return ((Vector3.DistanceSquared(m_position, otherState.m_position)) < 1.0f);
        }

        /// <summary>
        /// Returns a copy of this state.
        /// </summary>
        public PSCharacterState Clone()
        {
            return new PSCharacterState(this);
        }

        /// <summary>
        /// Copies the fields of this state into the destination argument.
        /// </summary>
        public void CopyTo(ref PSCharacterState destination)
        {
            // Writes into the existing destination object, which must be non-null; the ref
            // modifier lets the callee replace the reference, but this method only mutates fields.
            destination.m_owner = m_owner;
            destination.m_actionDurationTicks = m_actionDurationTicks;
            destination.m_blockTicks = m_blockTicks;
            destination.m_boostTicks = m_boostTicks;
            destination.m_actions = m_actions;
            destination.m_bankedScore = m_bankedScore;
            destination.m_changeTick = m_changeTick;
            destination.m_chargeTicks = m_chargeTicks;
            destination.m_lockTarget = m_lockTarget;
            destination.m_potentialTarget = m_potentialTarget;
            destination.m_timeTick = m_timeTick;
            destination.m_unbankedScore = m_unbankedScore;
            destination.m_contactMeshPart = m_contactMeshPart;
            destination.m_activePowerUp = m_activePowerUp;
            destination.m_rotationInput = m_rotationInput;
            destination.m_jumpDirection.X = m_jumpDirection.X;
            destination.m_jumpDirection.Y = m_jumpDirection.Y;
            destination.m_jumpDirection.Z = m_jumpDirection.Z;
            destination.m_position.X = m_position.X;
            destination.m_position.Y = m_position.Y;
            destination.m_position.Z = m_position.Z;
            destination.m_rotation.X = m_rotation.X;
            destination.m_rotation.Y = m_rotation.Y;
            destination.m_rotation.Z = m_rotation.Z;
            destination.m_rotation.W = m_rotation.W;
            destination.m_velocity.X = m_velocity.X;
            destination.m_velocity.Y = m_velocity.Y;
            destination.m_velocity.Z = m_velocity.Z;
            destination.m_movementInput.X = m_movementInput.X;
            destination.m_movementInput.Y = m_movementInput.Y;
            destination.GravityDirection.X = GravityDirection.X;
            destination.GravityDirection.Y = GravityDirection.Y;
            destination.GravityDirection.Z = GravityDirection.Z;
        }

        /// <summary>
        /// Clones the state of the source argument into this state.
        /// </summary>
        public void CloneFrom(PSCharacterState from)
        {
            // Same field set as CopyTo with source and destination reversed;
            // LastExtrapolationAmount is left untouched.
            m_owner = from.m_owner;
            m_actionDurationTicks = from.m_actionDurationTicks;
            m_blockTicks = from.m_blockTicks;
            m_boostTicks = from.m_boostTicks;
            m_actions = from.m_actions;
            m_bankedScore = from.m_bankedScore;
            m_changeTick = from.m_changeTick;
            m_chargeTicks = from.m_chargeTicks;
            m_timeTick = from.m_timeTick;
            m_unbankedScore = from.m_unbankedScore;
            m_contactMeshPart = from.m_contactMeshPart;
            m_activePowerUp = from.m_activePowerUp;
            m_rotationInput = from.m_rotationInput;
            m_jumpDirection.X = from.m_jumpDirection.X;
            m_jumpDirection.Y = from.m_jumpDirection.Y;
            m_jumpDirection.Z = from.m_jumpDirection.Z;
            m_lockTarget = from.m_lockTarget;
            m_potentialTarget = from.m_potentialTarget;
            m_position.X = from.m_position.X;
            m_position.Y = from.m_position.Y;
            m_position.Z = from.m_position.Z;
            m_rotation.X = from.m_rotation.X;
            m_rotation.Y = from.m_rotation.Y;
            m_rotation.Z = from.m_rotation.Z;
            m_rotation.W = from.m_rotation.W;
            m_velocity.X = from.m_velocity.X;
            m_velocity.Y = from.m_velocity.Y;
            m_velocity.Z = from.m_velocity.Z;
            m_movementInput.X = from.m_movementInput.X;
            m_movementInput.Y = from.m_movementInput.Y;
            GravityDirection.X = from.GravityDirection.X;
            GravityDirection.Y = from.GravityDirection.Y;
            GravityDirection.Z = from.GravityDirection.Z;
        }

        /// <summary>
        /// Returns a new interpolated state that is interpolated between this
        /// state and the argument state by the amount specified.
        /// </summary>
        public PSCharacterState Interpolate(PSCharacterState nextState, float t)
        {
            // Position and velocity blend linearly while rotation uses spherical interpolation; at
            // t = 0 the result matches this state and at t = 1 the next state.
            Vector3 actualPosition = m_position + (nextState.m_position - m_position) * t;
            Vector3 actualVelocity = m_velocity + (nextState.m_velocity - m_velocity) * t;
            Quaternion actualRotation = Quaternion.Slerp(m_rotation, nextState.m_rotation, t);

            // Counters blend through float and are truncated back, so charge going from 10 to 13
            // at t = 0.5 gives 11.5 and stores 11.
            uint actualChargeTicks = (uint)((float)m_chargeTicks + ((float)nextState.m_chargeTicks - m_chargeTicks) * t);
            int actualActionDurationTicks = (int)((float)m_actionDurationTicks + ((float)nextState.m_actionDurationTicks - m_actionDurationTicks) * t);
            int actualBlockTicks = (int)((float)m_blockTicks + ((float)nextState.m_blockTicks - m_blockTicks) * t);
            int actualBoostTicks = (int)((float)m_boostTicks + ((float)nextState.m_boostTicks - m_boostTicks) * t);
            uint actualTime = (uint)((float)m_timeTick + ((float)nextState.m_timeTick - (float)m_timeTick) * t);

            // Starts from a full copy of this state, so actions, targets, scores and power-up come
            // from the earlier state, not the next one.
            PSCharacterState state = new PSCharacterState(this);
            state.m_timeTick = actualTime;
            state.m_position.X = actualPosition.X;
            state.m_position.Y = actualPosition.Y;
            state.m_position.Z = actualPosition.Z;
            state.m_velocity.X = actualVelocity.X;
            state.m_velocity.Y = actualVelocity.Y;
            state.m_velocity.Z = actualVelocity.Z;
            // Movement input is not blended; it switches to the next state's input only once t
            // reaches 1, and otherwise stays as the earlier state's copy.
            if (t >= 1.0f)
            {
                state.m_movementInput.X = nextState.m_movementInput.X;
                state.m_movementInput.Y = nextState.m_movementInput.Y;
            }
            state.m_rotationInput = m_rotationInput;
            state.m_rotation.X = actualRotation.X;
            state.m_rotation.Y = actualRotation.Y;
            state.m_rotation.Z = actualRotation.Z;
            state.m_rotation.W = actualRotation.W;
            state.m_blockTicks = actualBlockTicks;
            state.m_boostTicks = actualBoostTicks;
            state.m_actionDurationTicks = actualActionDurationTicks;
            state.m_chargeTicks = actualChargeTicks;
            // Marks the result as not extrapolated, which Extrapolate sets to its own t instead.
            state.LastExtrapolationAmount = 0.0f;
            return state;
        }

        /// <summary>
        /// Returns a new interpolated state into an existing state between this
        /// state and the argument state by the amount specified.
        /// </summary>
        public void Interpolate(PSCharacterState nextState, float t, ref PSCharacterState interpolatedState)
        {
            // Same arithmetic as the returning overload, but writes into a caller-supplied object
            // to avoid allocating a new state.
            Vector3 actualPosition = m_position + (nextState.m_position - m_position) * t;
            Vector3 actualVelocity = m_velocity + (nextState.m_velocity - m_velocity) * t;
            Quaternion actualRotation = Quaternion.Slerp(m_rotation, nextState.m_rotation, t);
            uint actualChargeTicks = (uint)((float)m_chargeTicks + ((float)nextState.m_chargeTicks - m_chargeTicks) * t);
            int actualActionDurationTicks = (int)((float)m_actionDurationTicks + ((float)nextState.m_actionDurationTicks - m_actionDurationTicks) * t);
            int actualBlockTicks = (int)((float)m_blockTicks + ((float)nextState.m_blockTicks - m_blockTicks) * t);
            int actualBoostTicks = (int)((float)m_boostTicks + ((float)nextState.m_boostTicks - m_boostTicks) * t);
            uint actualTime = (uint)((float)m_timeTick + ((float)nextState.m_timeTick - (float)m_timeTick) * t);

            // The copy must come first: the following assignments overwrite only the blended
            // fields, leaving actions, targets and scores from this state.
            this.CopyTo(ref interpolatedState);
            interpolatedState.m_timeTick = actualTime;
            interpolatedState.m_position.X = actualPosition.X;
            interpolatedState.m_position.Y = actualPosition.Y;
            interpolatedState.m_position.Z = actualPosition.Z;
            interpolatedState.m_velocity.X = actualVelocity.X;
            interpolatedState.m_velocity.Y = actualVelocity.Y;
            interpolatedState.m_velocity.Z = actualVelocity.Z;
            if (t >= 1.0f)
            {
                interpolatedState.m_movementInput.X = nextState.m_movementInput.X;
                interpolatedState.m_movementInput.Y = nextState.m_movementInput.Y;
            }
            interpolatedState.m_rotation.X = actualRotation.X;
            interpolatedState.m_rotation.Y = actualRotation.Y;
            interpolatedState.m_rotation.Z = actualRotation.Z;
            interpolatedState.m_rotation.W = actualRotation.W;
            interpolatedState.m_chargeTicks = actualChargeTicks;
            interpolatedState.m_blockTicks = actualBlockTicks;
            interpolatedState.m_boostTicks = actualBoostTicks;
            interpolatedState.m_actionDurationTicks = actualActionDurationTicks;
            interpolatedState.LastExtrapolationAmount = 0.0f;
        }

        /// <summary>
        /// Returns a new interpolated state that is interpolated between this
        /// state and the argument state by the amount specified.
        /// </summary>
        public void InterpolateInPlace(PSCharacterState nextState, float t)
        {
            // Blends this state toward nextState and overwrites it; unlike the other two overloads
            // it also adopts the next state's contact mesh part and power-up.
            Vector3 actualPosition = m_position + (nextState.m_position - m_position) * t;
            Vector3 actualVelocity = m_velocity + (nextState.m_velocity - m_velocity) * t;
            Quaternion actualRotation = Quaternion.Slerp(m_rotation, nextState.m_rotation, t);
            uint actualChargeTicks = (uint)((float)m_chargeTicks + ((float)nextState.m_chargeTicks - m_chargeTicks) * t);
            int actualActionDurationTicks = (int)((float)m_actionDurationTicks + ((float)nextState.m_actionDurationTicks - m_actionDurationTicks) * t);
            int actualBlockTicks = (int)((float)m_blockTicks + ((float)nextState.m_blockTicks - m_blockTicks) * t);
            int actualBoostTicks = (int)((float)m_boostTicks + ((float)nextState.m_boostTicks - m_boostTicks) * t);
            uint actualTime = (uint)((float)m_timeTick + ((float)nextState.m_timeTick - (float)m_timeTick) * t);

            m_timeTick = actualTime;
            m_position.X = actualPosition.X;
            m_position.Y = actualPosition.Y;
            m_position.Z = actualPosition.Z;
            m_velocity.X = actualVelocity.X;
            m_velocity.Y = actualVelocity.Y;
            m_velocity.Z = actualVelocity.Z;
            // As in the other overloads, movement input is taken from nextState only when t is at
            // least 1.
            if (t >= 1.0f)
            {
                m_movementInput.X = nextState.m_movementInput.X;
                m_movementInput.Y = nextState.m_movementInput.Y;
            }
            m_rotation.X = actualRotation.X;
            m_rotation.Y = actualRotation.Y;
            m_rotation.Z = actualRotation.Z;
            m_rotation.W = actualRotation.W;
            m_actionDurationTicks = actualActionDurationTicks;
            m_blockTicks = actualBlockTicks;
            m_boostTicks = actualBoostTicks;
            m_chargeTicks = actualChargeTicks;
            LastExtrapolationAmount = 0.0f;
            m_contactMeshPart = nextState.m_contactMeshPart;
            m_activePowerUp = nextState.m_activePowerUp;
        }

        /// <summary>
        /// Returns a new predicted state that is extrapolated using the interpolation
        /// and extrapolation of this state.
        /// </summary>
        public PSCharacterState Extrapolate(PSCharacterState previousState, float t)
        {
            // Projects forward by repeating the last change scaled by t: with the previous
            // position at (0,0,0), this one at (2,0,0) and t = 0.5, the result is (3,0,0).
            Vector3 extrapolatedPosition = m_position + (m_position - previousState.m_position) * t;
            Vector3 extrapolatedVelocity = m_velocity + (m_velocity - previousState.m_velocity) * t;
            // Slerp with an amount above one continues the rotation past this state; normalising
            // afterwards keeps the quaternion usable as a rotation.
            Quaternion extrapolatedRotation = Quaternion.Slerp(previousState.m_rotation, m_rotation, 1.0f + t);
            Global.SafeNormalise(ref extrapolatedRotation);

            // Charge is capped at the owner's MaxChargeTicks so a rising trend cannot predict more
            // charge than the owner allows.
            uint extrapolatedChargeTicks = (uint)((float)m_chargeTicks + ((float)m_chargeTicks - previousState.m_chargeTicks) * t);
            if (extrapolatedChargeTicks > m_owner.MaxChargeTicks)
            {
                extrapolatedChargeTicks = (uint)m_owner.MaxChargeTicks;
            }
            // Block ticks are kept between zero and the owner's shield duration, the same range
            // Advance keeps them in.
            int extrapolatedBlockTicks = (int)((float)m_blockTicks + ((float)m_blockTicks - previousState.m_blockTicks) * t);
            if (extrapolatedBlockTicks < 0)
            {
                extrapolatedBlockTicks = 0;
            }
            else if (extrapolatedBlockTicks > m_owner.ShieldDurationTicks)
            {
                extrapolatedBlockTicks = m_owner.ShieldDurationTicks;
            }
            // Boost ticks are kept between zero and the full boost reserve.
            int extrapolatedBoostTicks = (int)((float)m_boostTicks + ((float)m_boostTicks - previousState.m_boostTicks) * t);
            if (extrapolatedBoostTicks < 0)
            {
                extrapolatedBoostTicks = 0;
            }
            else if (extrapolatedBoostTicks > PSConstants.BoostTicks)
            {
                extrapolatedBoostTicks = PSConstants.BoostTicks;
            }
            // Only a lower bound applies here, because each timed action uses its own maximum in
            // CheckActionDurations.
            int extrapolatedActionDurationTicks = (int)((float)m_actionDurationTicks + ((float)m_actionDurationTicks - previousState.m_actionDurationTicks) * t);
            if (extrapolatedActionDurationTicks < 0)
            {
                extrapolatedActionDurationTicks = 0;
            }
            uint extrapolatedTime = (uint)((float)m_timeTick + ((float)m_timeTick - (float)previousState.m_timeTick) * t);

            // The copy keeps this state's actions, targets and scores; only the projected fields
            // are replaced below.
            PSCharacterState extrapolatedState = new PSCharacterState(this);
            extrapolatedState.m_timeTick = extrapolatedTime;
            extrapolatedState.m_position.X = extrapolatedPosition.X;
            extrapolatedState.m_position.Y = extrapolatedPosition.Y;
            extrapolatedState.m_position.Z = extrapolatedPosition.Z;
            extrapolatedState.m_velocity.X = extrapolatedVelocity.X;
            extrapolatedState.m_velocity.Y = extrapolatedVelocity.Y;
            extrapolatedState.m_velocity.Z = extrapolatedVelocity.Z;
            extrapolatedState.m_rotation.X = extrapolatedRotation.X;
            extrapolatedState.m_rotation.Y = extrapolatedRotation.Y;
            extrapolatedState.m_rotation.Z = extrapolatedRotation.Z;
            extrapolatedState.m_rotation.W = extrapolatedRotation.W;
            extrapolatedState.m_chargeTicks = extrapolatedChargeTicks;
            extrapolatedState.m_actionDurationTicks = extrapolatedActionDurationTicks;
            extrapolatedState.m_blockTicks = extrapolatedBlockTicks;
            extrapolatedState.m_boostTicks = extrapolatedBoostTicks;
            extrapolatedState.LastExtrapolationAmount = t;
            // Runs the timed-action checks once over the predicted interval, converted from ticks
            // with PSConstants.TickSpan, so a jump, dash or landing can start or end inside the
            // prediction.
            extrapolatedState.CheckActionDurations((float)((extrapolatedTime - this.m_timeTick) * PSConstants.TickSpan));
            return extrapolatedState;
        }

        /// <summary>
        /// Returns a new predicted state that is extrapolated using the interpolation
        /// and extrapolation of this state.
        /// </summary>
        public void Extrapolate(PSCharacterState previousState, float t, ref PSCharacterState extrapolatedState)
        {
            Vector3 extrapolatedPosition = m_position + (m_position - previousState.m_position) * t;
            Vector3 extrapolatedVelocity = m_velocity + (m_velocity - previousState.m_velocity) * t;
            Quaternion extrapolatedRotation = Quaternion.Slerp(previousState.m_rotation, m_rotation, 1.0f + t);
            // Same projection and clamping as the returning overload, written into the caller's
            // existing object.
            uint extrapolatedChargeTicks = (uint)((float)m_chargeTicks + ((float)m_chargeTicks - previousState.m_chargeTicks) * t);
            if (extrapolatedChargeTicks > m_owner.MaxChargeTicks)
            {
                extrapolatedChargeTicks = (uint)m_owner.MaxChargeTicks;
            }
            int extrapolatedBlockTicks = (int)((float)m_blockTicks + ((float)m_blockTicks - previousState.m_blockTicks) * t);
            if (extrapolatedBlockTicks < 0)
            {
                extrapolatedBlockTicks = 0;
            }
            else if (extrapolatedBlockTicks > m_owner.ShieldDurationTicks)
            {
                extrapolatedBlockTicks = m_owner.ShieldDurationTicks;
            }
            int extrapolatedBoostTicks = (int)((float)m_boostTicks + ((float)m_boostTicks - previousState.m_boostTicks) * t);
            if (extrapolatedBoostTicks < 0)
            {
                extrapolatedBoostTicks = 0;
            }
            else if (extrapolatedBoostTicks > PSConstants.BoostTicks)
            {
                extrapolatedBoostTicks = PSConstants.BoostTicks;
            }
            int extrapolatedActionDurationTicks = (int)((float)m_actionDurationTicks + ((float)m_actionDurationTicks - previousState.m_actionDurationTicks) * t);
            if (extrapolatedActionDurationTicks < 0)
            {
                extrapolatedActionDurationTicks = 0;
            }
            uint extrapolatedTime = (uint)((float)m_timeTick + ((float)m_timeTick - (float)previousState.m_timeTick) * t);

            // Copy first so that fields not projected here keep this state's values in the
            // destination.
            CopyTo(ref extrapolatedState);
            extrapolatedState.m_timeTick = extrapolatedTime;
            extrapolatedState.m_position.X = extrapolatedPosition.X;
            extrapolatedState.m_position.Y = extrapolatedPosition.Y;
            extrapolatedState.m_position.Z = extrapolatedPosition.Z;
            extrapolatedState.m_velocity.X = extrapolatedVelocity.X;
            extrapolatedState.m_velocity.Y = extrapolatedVelocity.Y;
            extrapolatedState.m_velocity.Z = extrapolatedVelocity.Z;
            extrapolatedState.m_rotation.X = extrapolatedRotation.X;
            extrapolatedState.m_rotation.Y = extrapolatedRotation.Y;
            extrapolatedState.m_rotation.Z = extrapolatedRotation.Z;
            extrapolatedState.m_rotation.W = extrapolatedRotation.W;
            extrapolatedState.m_chargeTicks = extrapolatedChargeTicks;
            extrapolatedState.m_actionDurationTicks = extrapolatedActionDurationTicks;
            extrapolatedState.m_blockTicks = extrapolatedBlockTicks;
            extrapolatedState.m_boostTicks = extrapolatedBoostTicks;
            extrapolatedState.LastExtrapolationAmount = t;
            extrapolatedState.CheckActionDurations((float)((extrapolatedTime - this.m_timeTick) * PSConstants.TickSpan));
        }

        /// <summary>
        /// Advances the physics of this state by the specified number of simulation
        /// ticks.
        /// </summary>
        public void Advance(uint numTicks)
        {
            // One simulation tick is one sixtieth of a second by default.
            float timeStep = 0.0166666675f;
            uint numSteps = numTicks;
            uint ticksPerStep = 1;
            // never run more than four physics steps, stretch the time step instead
            if (numSteps > 4)
            {
                // With 10 ticks the step grows to 10/60/4, about 0.0417 seconds, four steps run,
                // and ticksPerStep is 10/4 = 2 by integer division.
                timeStep = (float)numSteps * timeStep / 4.0f;
                numSteps = 4;
                ticksPerStep = numTicks / 4;
            }
            // Computed before the loop because ticksPerStep can undercount: in the 10-tick case
            // the loop adds 8, and the final assignment restores the exact +10.
            uint finalTick = m_timeTick + numTicks;

            for (int i = 0; i < numSteps; i++)
            {
                // A dead character only advances its clock; physics, timers and collisions are
                // skipped for that step.
                if (IsActive(ActionStates.Dead))
                {
                    m_timeTick += ticksPerStep;
                    continue;
                }
                Vector3 oldPosition = m_position;
                Vector3 oldVelocity = m_velocity;
                // update the gravity direction for more realistic spaceship control
                GravityDirection = PhysicsController.GetGravityDirection(m_position + 0.1f * Up, -Up, Level.Instance.GravityShapes);
                // align the character towards the surface normal at a fixed rate.
                PhysicsController.GetAlignment(-GravityDirection, "up", ref m_rotation, 2.4f, timeStep);
                // Alignment turns the character toward the surface normal at rate 2.4;
                // renormalising keeps accumulated rounding from distorting Up, Forward and Right.
                Global.SafeNormalise(ref m_rotation);
                #region Actions
                // update the block duration, speed is unimportant, as it only is reasonable on non-prediction state
                if ((m_actions & ActionStates.Block) != 0)
                {
                    if (m_blockTicks < m_owner.ShieldDurationTicks)
                    {
                        // Moves in steps of two, so it can pass ShieldDurationTicks by one for a
                        // step before the else branch clamps it.
                        m_blockTicks += 2;
                    }
                    else
                    {
                        m_blockTicks = m_owner.ShieldDurationTicks;
                    }
                }
                else
                {
                    if (m_blockTicks > 0)
                    {
                        m_blockTicks -= m_owner.ShieldRechargeRateTicks;
                    }
                    else
                    {
                        m_blockTicks = 0;
                    }
                }
                if ((m_actions & ActionStates.Boost) == 0)
                {
                    // Boost reserve only refills while on the ground and not boosting, one tick
                    // per step.
                    if (!IsAirborne && m_boostTicks < PSConstants.BoostTicks)
                    {
                        m_boostTicks++;
                    }
                }
                else
                {
                    // Draining stops below zero, and once the reserve is at or below zero the
                    // Boost flag is cleared in the same step.
                    if (m_boostTicks >= 0)
                    {
                        m_boostTicks--;
                    }
                    if (m_boostTicks <= 0)
                    {
                        m_actions &= ~ActionStates.Boost;
                    }
                }
                // While detonating or charging a detonation, gravity, input, damping, suction and
                // position integration are all skipped; only the timers and collision code below
                // still run.
                if ((m_actions & (ActionStates.Detonate | ActionStates.DetonateCharge)) == 0)
                {
                    // since floating point operations are not fully deterministic, we need to reduce potential mispredictions
                    // by stopping all particles from moving when not involved in a collision.
                    if (NetManager.Instance.IsHosting && ((m_actions & (ActionStates.Cling | ActionStates.Fall | ActionStates.Jump)) == 0) && (float)(ScreenManager.TotalTicks - CurrentGame.GameScreen.Server.Players[m_owner.PlayerIndex].LastCollisionTick) > 10.0f * m_owner.ReducedScale)
                    {
                        // On the host, a grounded character not clinging that has gone longer than
                        // 10 ticks times ReducedScale since its last recorded collision is
                        // switched to Fall.
                        m_actions |= ActionStates.Fall;
                    }
                    // accelerate gravity, but not when boosting or attacking
                    if ((m_actions & (ActionStates.Boost | ActionStates.Attack)) == 0)
                    {
                        // Gravity adds 90 units per second squared; at the default 1/60 step that
                        // is 1.5 units per second per step.
                        m_velocity += GravityDirection * (90.0f * timeStep);
                    }
                    // Timed actions are checked after gravity but before input, so a jump or dash
                    // start can reset velocity before input acceleration is added.
                    CheckActionDurations(timeStep);
                    // damp movement input to reflect slower production time
                    float decay = 1.0f;
                    if ((m_actions & (ActionStates.Cling | ActionStates.Repelled | ActionStates.Block | ActionStates.AttackFlourish | ActionStates.Attack)) != 0)
                    {
                        // No input steering while clinging, repelled, blocking or attacking;
                        // airborne control is 0.4 of ground control.
                        decay = 0.0f;
                    }
                    else
                    {
                        if (IsAirborne)
                        {
                            decay = 0.4f;
                        }
                    }
                    if (m_lockTarget != 255)
                    {
                        // A lock target raises control by 30 percent, so an airborne locked
                        // character gets 0.4 × 1.3 = 0.52.
                        decay *= 1.3f;
                    }
                    // move in input directions
                    m_velocity += m_movementInput.X * Right * m_owner.MovementAcceleration * timeStep * decay;
                    m_velocity += m_movementInput.Y * Forward * m_owner.MovementAcceleration * timeStep * decay;
                    // dampen movement on ground and in the air
                    if ((IsAirborne || IsActive(ActionStates.Repelled)) && !IsActive(ActionStates.Attack))
                    {
                        // Airborne or repelled characters lose 0.6 of their velocity per second;
                        // grounded ones lose 2.5 per second, and attacks skip damping entirely.
                        m_velocity -= m_velocity * (0.6f * timeStep);
                    }
                    else
                    {
                        if ((m_actions & ActionStates.Attack) == 0)
                        {
                            m_velocity -= m_velocity * (2.5f * timeStep);
                            // terminate forces on movement when velocity becomes small
                            if (m_velocity.LengthSquared() < 5.0f && m_movementInput == Vector2.Zero)
                            {
                                // When ground speed squared falls below 5 with no input, velocity
                                // is replaced by half a step of gravity, 0.75 units per second
                                // along gravity at the default step.
                                m_velocity = GravityDirection * (90.0f * timeStep) * 0.5f;
                            }
                        }
                    }
                    // Suction is added after damping so its pull is not reduced in the same step.
                    ApplySuctionEffects(timeStep);
                    if (IsActive(ActionStates.Cling))
                    {
                        // Clinging cancels all velocity after every force above, although the
                        // averaged step below still uses the velocity from before this step.
                        m_velocity = Vector3.Zero;
                    }
                    // Averages the velocity before and after this step, so a constant acceleration
                    // is integrated without the bias of using either end alone.
                    m_position += (oldVelocity + m_velocity) * timeStep / 2.0f;
                }
                if ((m_actions & (ActionStates.Slam | ActionStates.Landing | ActionStates.DetonateCharge | ActionStates.Detonate | ActionStates.Repelled | ActionStates.AttackFlourish | ActionStates.Attack | ActionStates.Dash | ActionStates.Jump)) != 0)
                {
                    // Counted after CheckActionDurations, so an action seen at duration zero above
                    // runs its start logic once before the counter moves to one.
                    m_actionDurationTicks++;
                }
                #endregion
                // only the host or the local player use the complicated collision handler.
                if (NetManager.Instance.IsHosting || m_owner.PlayerIndex == CurrentGame.GameScreen.LocalPlayerIndex)
                {
                    // The owner's simulation state and shapes are refreshed from this step first
                    // so collision tests use this state's position and rotation.
                    m_owner.simulationState = ToEntityState();
                    m_owner.UpdateSimulationShapes();
                    // May rewrite position, velocity, rotation, actions and contact mesh part
                    // through the ref arguments, which is why the rotation is renormalised
                    // afterwards.
                    PlayerCollisionSystem.TestWorldCollisions(oldPosition, oldVelocity, ref m_position, ref m_velocity, ref m_rotation, ref m_actions, ref m_contactMeshPart, m_owner, 1, timeStep);
                    Global.SafeNormalise(ref m_rotation);
                }
                #region charge and scale updates
                if ((m_actions & ActionStates.Charging) != 0)
                {
                    m_chargeTicks++;
                }
                else
                {
                    if (!IsActive(ActionStates.Dash) && !IsActive(ActionStates.Attack))
                    {
                        // Dash and attack read the charge when they start, so it is kept until
                        // they end.
                        m_chargeTicks = 0;
                    }
                }
                #endregion
                #region terminate movement on landing if not commanded
                if (((m_actions & ActionStates.Landing) != 0) && (m_actions & (ActionStates.Dash | ActionStates.Attack | ActionStates.Repelled)) == 0 && m_movementInput == Vector2.Zero)
                {
                    // Applied after collision so a landing with no input or active dash, attack or
                    // repel ends the step at rest.
                    m_velocity = Vector3.Zero;
                }
                #endregion
                // Adds ticksPerStep per step; the assignment after the loop corrects any remainder
                // from integer division.
                m_timeTick += ticksPerStep;
            }
            m_timeTick = finalTick;
        }

        /// <summary>
        /// Starts the timed actions and terminates them once they have run
        /// their course.
        /// </summary>
        private void CheckActionDurations(float tickSpan)
        {
            // Only the first active action in the order Slam, Jump, Dash, Attack, AttackFlourish,
            // Repelled, Landing is handled, because each branch returns.
            if ((m_actions & ActionStates.Slam) != 0)
            {
                if (m_actionDurationTicks == 0)
                {
                    // A slam starting from rest cancels existing motion, then pulls along gravity
                    // at three times normal gravity each call.
                    m_velocity = Vector3.Zero;
                }
                m_velocity += GravityDirection * (90.0f * tickSpan) * 3.0f;
                if (!IsAirborne || ((m_actions & ActionStates.Landing) != 0))
                {
                    // XOR clears the flag here because the branch already knows it is set; the
                    // slam ends on ground contact or when Landing is set.
                    m_actions ^= ActionStates.Slam;
                }
                return;
            }
            if ((m_actions & ActionStates.Jump) != 0)
            {
                // A jump lasts 24 ticks. After that it hands over to Fall, which
                // keeps IsAirborne true.
                if (m_actionDurationTicks > PSConstants.JumpMaxTicks)
                {
                    // Clears Jump and sets Fall in the same call, so IsAirborne stays true across
                    // the hand-over.
                    m_actions ^= ActionStates.Jump;
                    m_actions |= ActionStates.Fall;
                    return;
                }
                if (m_actionDurationTicks == 0)
                {
                    if ((m_actions & ActionStates.SlowedDown) == 0)
                    {
                        m_velocity = Vector3.Zero;
                    }
                    // The launch direction averages Up with the input directions and is
                    // normalised, so full forward input tilts the jump about halfway toward
                    // Forward.
                    m_velocity += PSConstants.InitialJumpVelocity * Global.SafeNormalise((Up + (Forward * m_movementInput.Y) + (Right * m_movementInput.X)) / 2.0f);
                }
                else
                {
                    // The continuing lift shrinks with time: at duration 5 the factor is 2 and the
                    // push is 100 × tickSpan, at 10 it is 3 and about 67 × tickSpan.
                    float velocityUpFactor = ((float)m_actionDurationTicks / 5.0f) + 1.0f;
                    m_velocity += Up * (200.0f * tickSpan * (1.0f / velocityUpFactor));
                }
                return;
            }
            if ((m_actions & ActionStates.Dash) != 0)
            {
                // start the dash, pay for it with your charge.
                if (m_actionDurationTicks == 0)
                {
                    if (m_chargeTicks < 10)
                    {
                        // Every dash is charged at least 10 ticks, so even an uncharged dash gets
                        // a small push.
                        m_chargeTicks = 10;
                    }
                    m_velocity += (m_owner.DashVelocity * TicksToCharge(m_owner.ReducedScale)) * m_jumpDirection;
                }
                else if (m_actionDurationTicks > PSConstants.DashMaxTicks)
                {
                    // An expired dash becomes a fall and drops any lock target.
                    m_actions ^= ActionStates.Dash;
                    m_actions |= ActionStates.Fall;
                    m_lockTarget = 255;
                }
                return;
            }
            if ((m_actions & ActionStates.Attack) != 0)
            {
                if (m_actionDurationTicks == 0)
                {
                    // With the PowerAttack power-up the charge jumps to the owner's maximum scaled
                    // by ReducedScale before the attack vector is computed from it.
                    m_chargeTicks = this.m_activePowerUp == PowerUpType.PowerAttack ? (uint)(m_owner.MaxChargeTicks * m_owner.ReducedScale) : m_chargeTicks;
                    m_velocity = GetBestAttackVector();
                    // Turns the character so its forward axis faces the attack velocity.
                    m_rotation = PhysicsController.GetRotationDifference(m_velocity, "forward", m_rotation) * m_rotation;
                }
                else
                {
                    // Only the host ends an attack; other machines keep the flag until a host
                    // state replaces it.
                    if (NetManager.Instance.IsHosting && m_actionDurationTicks > PSConstants.AttackMaxTicks)
                    {
                        m_actions ^= ActionStates.Attack;
                        m_lockTarget = 255;
                        m_rotation = m_owner.DummyRotation;
                    }
                }
                return;
            }
            if ((m_actions & ActionStates.AttackFlourish) != 0)
            {
                if (m_actionDurationTicks == 0)
                {
                    // A flourish starts with a fixed upward launch of 75 units per second, and
                    // like Attack only the host clears it.
                    m_velocity = Up * 75.0f;
                }
                if (NetManager.Instance.IsHosting && m_actionDurationTicks > PSConstants.FlourishMaxTicks)
                {
                    m_actions ^= ActionStates.AttackFlourish;
                    m_rotation = m_owner.DummyRotation;
                }
                return;
            }
            if ((m_actions & ActionStates.Repelled) != 0)
            {
                if (NetManager.Instance.IsHosting && m_actionDurationTicks > m_owner.RepelMaxTicks)
                {
                    m_actions ^= ActionStates.Repelled;
                }
                return;
            }
            // end the landing state after a few ticks
            if ((m_actions & ActionStates.Landing) != 0)
            {
                // Landing lasts until the duration counter passes 4.
                if (m_actionDurationTicks > 4)
                {
                    m_actions ^= ActionStates.Landing;
                }
            }
        }

        private void ApplySuctionEffects(float tickSpan)
        {
            // The Unlock power-up makes this character immune to every pull below.
            if (ActivePowerUp == PowerUpType.Unlock)
            {
                return;
            }
            for (byte i = 0; i < CurrentGame.GameScreen.Characters.Length; i++)
            {
                PSCharacter cube = CurrentGame.GameScreen.Characters[i];
                // Only other active characters that have the offensive mega perk and are detonating
                // pull this character.
                if (cube.IsActive && cube.PlayerIndex != m_owner.PlayerIndex)
                {
                    if (cube.m_perkSystem.HasPerk("MegaPerkOffensive"))
                    {
                        if ((cube.CurrentState.Actions & ActionStates.Detonate) != 0)
                        {
                            // The radius grows with the detonating character's unbanked score
                            // through PSScoring.GetScale, and the squared comparison avoids a
                            // square root.
                            float suctionRadius = 30.0f * PSScoring.GetScale(cube.CurrentState.UnbankedScore);
                            if ((cube.CurrentState.Position - m_position).LengthSquared() < suctionRadius * suctionRadius)
                            {
                                float force = 100.0f;
                                // The pull scale uses LastUnbankedScore while the radius uses the
                                // current UnbankedScore.
                                m_velocity += Global.SafeNormalise(cube.CurrentState.Position - m_position) * PSScoring.GetScale(cube.LastUnbankedScore) * force * tickSpan;
                            }
                        }
                    }
                }
            }
            for (byte i = 0; i < Level.Instance.ZoneObjects.Count; i++)
            {
                // Zone objects of type 2 pull only characters on a different team from the zone's
                // owner, and only while the position is inside the zone.
                if (Level.Instance.ZoneObjects[i].ObjectType == 2 && CurrentGame.GameScreen.Characters[Level.Instance.ZoneObjects[i].Owner].TeamID != m_owner.TeamID && Level.Instance.ZoneObjects[i].IsWithinZone(m_position))
                {
                    float force = 5.0f;
                    // The zone pull is 5 × 100 = 500 units per second squared toward the zone's
                    // position.
                    m_velocity += Global.SafeNormalise(Level.Instance.ZoneObjects[i].actualState.Position - m_position) * force * 100.0f * tickSpan;
                }
            }
        }

        //
        // Methods
        //

        /// <summary>
        /// Applies this interpolated state to the character for rendering purposes.
        /// </summary>
        public void Apply(PSCharacter character)
        {
            // Converted before the charge reset below, although the entity state carries no
            // charge.
            Entity.EntityState es = ToEntityState();
            if (!IsActive(ActionStates.Charging) && !IsActive(ActionStates.Dash) && !IsActive(ActionStates.Attack))
            {
                // Outside charging, dashing or attacking, this state's own charge is reset to 10
                // before the character takes it as its current state.
                m_chargeTicks = 10;
            }
            // The character receives this object itself, so later changes to this state show up
            // through the character's current state.
            character.SetCurrentState(this);
            character.simulationState.CopyFrom(es);
            character.UpdateSimulationShapes();
            character.SetActualState(ScreenManager.ElapsedTime, ref es);
        }

        /// <summary>
        /// Copies only rotation, position and velocity; actions, timers and up, forward and right
        /// from the entity state are not read.
        /// </summary>
        public void CopyValuesFromEntityState(Entity.EntityState es)
        {
            m_rotation = es.Rotation;
            m_position = es.Position;
            m_velocity = es.Velocity;
        }

        public Entity.EntityState ToEntityState()
        {
            // Up, Forward and Right are computed from the current rotation, so the entity state
            // matches this snapshot's orientation.
            return new Entity.EntityState()
            {
                Position = m_position,
                Rotation = m_rotation,
                Up = Up,
                Forward = Forward,
                Right = Right,
                Velocity = m_velocity,
            };
        }

        /// <summary>
        /// Encodes all relevant information required for the serverside
        /// simulation (or not, for proxy cubes).
        /// </summary>
        public void Encode(NetBuffer buffer, bool proxyOnly)
        {
            // Every field written here is read back by Decode in the same order; changing one side
            // without the other breaks the stream.
            buffer.WriteVariableUInt32(m_timeTick);
            if (proxyOnly)
            {
                // position
                buffer.WriteHalfPrecision(m_position);
                // velocity
                buffer.WriteHalfPrecision(m_velocity);
                // target
                buffer.Write(m_potentialTarget);
                // world collision type
                buffer.WriteVariableInt32(m_contactMeshPart);
                // amount of precision needed to not be annoying far away
                buffer.WriteRotation(m_rotation, 12);
            }
            else
            {
                // The full form sends exact positions and velocities, 16-bit rotation, charge and
                // boost, but omits the potential target and contact mesh part.
                buffer.WriteVariableUInt32(m_changeTick);
                buffer.Write(m_position);
                buffer.Write(m_velocity);
                buffer.WriteRotation(m_rotation, 16);
                buffer.WriteVariableUInt32(m_chargeTicks);
                // Boost ticks are written as unsigned and cast back to int by Decode.
                buffer.WriteVariableUInt32((uint)m_boostTicks);
            }
            // These fields go out in both forms and are read by Decode after either branch.
            buffer.WriteVariableInt32(m_blockTicks);
            buffer.WriteVariableInt32(m_actionDurationTicks);
            buffer.WriteVariableUInt32((uint)m_actions);
            buffer.Write(m_lockTarget);
            buffer.Write((byte)m_activePowerUp);
            buffer.Write(m_unbankedScore);
            buffer.Write(m_bankedScore);
        }

        /// <summary>
        /// Creates a new simulation state with the encoded parameters.
        /// </summary>
        public static PSCharacterState Decode(PSCharacter owner, NetBuffer buffer, bool proxyOnly)
        {
            // Fields not read from the buffer keep the parameterless constructor's defaults, such
            // as a full boost reserve for proxies and a potential target of 255 for full states.
            PSCharacterState state = new PSCharacterState();
            state.m_owner = owner;
            state.m_timeTick = buffer.ReadVariableUInt32();
            if (proxyOnly)
            {
                // set decoded parameters
                state.m_position = buffer.ReadHalfPrecisionVector3();
                state.m_velocity = buffer.ReadHalfPrecisionVector3();
                state.m_potentialTarget = buffer.ReadByte();
                state.m_contactMeshPart = buffer.ReadVariableInt32();
                state.m_rotation = buffer.ReadRotation(12);
                // don't bother to set the state's change time.
                state.m_changeTick = 0;
                // don't bother with credited properties
                state.m_jumpDirection = Vector3.Zero;
                // Proxy states do not carry charge, so a fixed 10 ticks is assumed.
                state.m_chargeTicks = 10;
            }
            else
            {
                state.m_changeTick = buffer.ReadVariableUInt32();
                // set decoded parameters
                state.m_position = buffer.ReadVector3();
                state.m_velocity = buffer.ReadVector3();
                state.m_rotation = buffer.ReadRotation(16);
                state.m_chargeTicks = buffer.ReadVariableUInt32();
                // The full form does not carry the contact mesh part, so it comes from the owner.
                state.m_contactMeshPart = owner.contactMeshPart;
                state.m_boostTicks = (int)buffer.ReadVariableUInt32();
            }
            // proxy-only properties
            state.m_blockTicks = buffer.ReadVariableInt32();
            state.m_actionDurationTicks = buffer.ReadVariableInt32();
            state.m_actions = (ActionStates)buffer.ReadVariableUInt32();
            state.m_lockTarget = buffer.ReadByte();
            state.m_activePowerUp = (PowerUpType)buffer.ReadByte();
            state.m_unbankedScore = buffer.ReadFloat();
            state.m_bankedScore = buffer.ReadFloat();
            return state;
        }

        /// <summary>
        /// Calculates the needed unit vector for the character to collide with the target
        /// </summary>
        /// <returns></returns>
        private Vector3 GetBestAttackVector()
        {
            // Returns a zero vector when there is no lock target or the index is outside the
            // character list, which stops the attack in place.
            if (m_lockTarget == 255 || m_lockTarget >= CurrentGame.GameScreen.Characters.Length)
            {
                return Vector3.Zero;
            }
            // all this code does is calculate the earliest time the character can collide with their target
            // by predicting their position and slowly increasing the prediction time to reduce search space
            // this will hit in cases where the player is not moving, or not in a pattern.
            // but it will miss (predict poorly) if the player tries to avoid it or is moving in a pattern
            float impulse = 100.0f * TicksToCharge(m_owner.ReducedScale);
            // The attacker's reach per tick is the impulse times one tick's duration.
            float distancePerTick = (float)(impulse * PSConstants.TickSpan);
            float distance;
            // count for cumulative estimations
            byte numEstimations = 0;
            // the movement of the target
            Vector3 estimatedPosition;
            estimatedPosition.X = CurrentGame.GameScreen.Characters[m_lockTarget].CurrentState.Position.X;
            estimatedPosition.Y = CurrentGame.GameScreen.Characters[m_lockTarget].CurrentState.Position.Y;
            estimatedPosition.Z = CurrentGame.GameScreen.Characters[m_lockTarget].CurrentState.Position.Z;
            // The target's velocity is scaled to one sixtieth so adding it once moves the estimate
            // forward one tick.
            Vector3 targetVelocity = CurrentGame.GameScreen.Characters[m_lockTarget].CurrentState.Velocity * (1.0f / 60.0f);
            Vector3 destination;
            Vector3 directionSum = Vector3.Zero;
            // predicts forwards through ticks, stops iterating if we cannot hit the target at a certain tick
            for (byte ticks = 1; ticks < 30; ticks++)
            {
                estimatedPosition += targetVelocity;
                distance = (estimatedPosition - m_owner.OuterCollisionSphere.actualState.Position).Length();
                // Distance left after travelling ticks × distancePerTick; the hit test squares it,
                // so both a small shortfall and a small overshoot count as reachable.
                distance -= distancePerTick * ticks;
                // Ticks whose leftover distance squared falls under half the owner's squared
                // combat radius count as hits.
                if (((distance * distance) < (m_owner.SquaredCombatRadius / 2)))
                {
                    numEstimations++;
                    directionSum += Global.SafeNormalise(estimatedPosition - m_owner.OuterCollisionSphere.actualState.Position);
                }
                else
                {
                    if (directionSum != Vector3.Zero)
                    {
                        // Stops at the first miss after a run of hits, so only the earliest window
                        // of reachable ticks is averaged.
                        break;
                    }
                }
            }
            if (numEstimations > 0)
            {
                // Averaging unit directions gives a vector of length at most one, so the result
                // has length at most impulse.
                destination = (directionSum / (float)numEstimations) * impulse;
            }
            else
            {
                // With no hit, the attack aims at where the target is predicted to be after the
                // last of the 29 ticks.
                destination = Global.SafeNormalise(estimatedPosition - m_owner.OuterCollisionSphere.actualState.Position) * impulse;
            }
            return destination;
        }

        /// <summary>
        /// Returns the result of the charge ticks charge.
        /// </summary>
        public float TicksToCharge(float scale)
        {
            // At or above the scaled maximum the result is the scale itself, otherwise it is the
            // charge in seconds over MaxChargeTime.
            if ((float)m_chargeTicks >= m_owner.MaxChargeTicks * scale)
            {
                return scale;
            }
            // For example, 30 ticks with a MaxChargeTime of 2 gives 30 / 60 / 2 = 0.25, without
            // applying the scale.
            return (float)m_chargeTicks * (1.0f / 60.0f) / m_owner.MaxChargeTime;
        }

        /// <summary>
        /// The same as TicksToCharge() except with a user defined value for charges.  Returns in [0, 1].
        /// </summary>
        public float TicksToChargePercentage(uint chargeTicks, float scale)
        {
            if ((float)chargeTicks >= (uint)m_owner.MaxChargeTicks * scale)
            {
                return 1.0f;
            }
            // Divides by the scaled maximum time as well, so a charge just below the scaled
            // maximum approaches 1.
            return (float)chargeTicks * (1.0f / 60.0f) / (m_owner.MaxChargeTime * scale);
        }

        /// <summary>
        /// Returns the shield charge when the shield is decaying.
        /// </summary>
        public float ShieldTicksToCharge()
        {
            float duration = (float)m_owner.ShieldDurationTicks * (1.0f / 60.0f);
            // Cubic falloff: with block ticks at half the shield duration and a TickSpan of one
            // sixtieth, the ratio is 0.125 and the result 0.875; zero block ticks give 1.
            return 1.0f - (float)Math.Pow((float)m_blockTicks * PSConstants.TickSpan, 3.0) / (duration * duration * duration);
        }

        /// <summary>
        /// Returns the visual explosion size at this point in the explosion's lifetime.
        /// </summary>
        public float ExplosionSize()
        {
            // [0, 1]
            if (m_actionDurationTicks >= 90.0)
            {
                // From 90 ticks on the size stays at the full value.
                p = 1.0f;
            }
            else
            {
                p = (float)m_actionDurationTicks / 90.0f;
                // A base-1000 logarithm rises fast then levels off: 9 ticks gives 0.1, log 0.1 is
                // -1/3, plus one is about 0.667, and times 7 about 4.67.
                p = (float)Math.Log(p, 1000.0) + 1.0f;
                // At zero ticks the logarithm is negative infinity, which this clamps to zero.
                p = Math.Max(p, 0.0f);
            }
            p *= 7.0f;
            if (m_activePowerUp == PowerUpType.DoubleExplosion)
            {
                p *= 2.0f;
            }
            return p;
        }

        /// <summary>
        /// Returns the visual explosion alpha intencity at this point in the explosion's lifetime.
        /// </summary>
        public float ExplosionAlpha()
        {
            if (m_actionDurationTicks >= 90.0)
            {
                p = 0.0f;
            }
            else
            {
                p = (float)m_actionDurationTicks / 90.0f;
                // Falls quadratically from 50 at zero ticks to 12.5 at 45 ticks and reaches zero
                // at 90.
                p = (1.0f - p) * (1.0f - p) * 50.0f;
            }
            return p;
        }

        /// <summary>
        /// Returns the intensity of the visual charge particle effect.
        /// </summary>
        public float DetonationChargeAlpha()
        {
            // goes from 0 to 4
            if (m_actionDurationTicks >= m_owner.DetonateChargeTicks)
            {
                p = 4.0f;
            }
            else
            {
                // Quadratic rise: halfway through the owner's DetonateChargeTicks the value is
                // 0.25 × 4 = 1.
                p = (float)m_actionDurationTicks / (float)m_owner.DetonateChargeTicks;
                p = p * p * 4.0f;
            }
            return p;
        }
    }
}
