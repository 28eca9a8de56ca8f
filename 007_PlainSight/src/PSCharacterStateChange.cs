using System.Linq;
using System.Text;

using Lidgren.Network;
using Lidgren.Dynamics;
using Lidgren.Network.Xna;

using Microsoft.Xna.Framework;

using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    /// <summary>
    /// This class implements a character specific state change containing information on how to
    /// change a character to the next logical state.
    /// </summary>
    /// <remarks>
    /// <para>This class implements a
    /// <a href="Lidgren.Dynamics.IStateChange.html">Lidgren.Dynamics.IStateChange</a> interface for
    /// character states on how to change a character to the next state (of type
    /// <a href="PSCharacterState.html">PSCharacterState</a>
    /// in this case).</para>
    /// </remarks>
    public sealed class PSCharacterStateChange : IStateChange<PSCharacterState>
    {
        // Actions that reset the action duration when newly activated.
        private const uint ACTION_DURATION_RESET_MASK = 28385;

        /// <summary>
        /// Stamped on the target state whenever Apply runs, even if no change flags are active.
        /// Reset moves it to the current engine tick.
        /// </summary>
        private uint m_changeTick;
        /// <summary>
        /// Bit flags selecting which fields Apply touches and which Encode writes. Encode sends
        /// them as a single byte, so only the low 8 bits of a flag value reach the wire.
        /// </summary>
        private PSCharacterStateChangeTypes m_changeTypes;

        private bool m_isAbsoluteVelocity;
        private Vector3 m_velocityChange;
        private Vector2 m_movementInput;
        private float m_rotationInput;
        private Quaternion m_rotationChange;

        private ActionStates m_actions;
        private Vector3 m_jumpDirection;
        private byte m_lockedOn;
        private byte m_potentialTarget;

        /// <summary>
        /// The tick that this change was created on.
        /// </summary>
        public uint ChangeTick 
        {
            get { return m_changeTick; }
            set { m_changeTick = value; }
        }

        /// <summary>
        /// Specifies whether a velocity change should be considered absolute or an increment.
        /// </summary>
        public bool IsAbsoluteVelocity
        {
            get { return m_isAbsoluteVelocity; }
            set { m_isAbsoluteVelocity = value; }
        }

        /// <summary>
        /// The velocity change (if any) to add or assign to the character state.
        /// </summary>
        public Vector3 VelocityChange
        {
            get { return m_velocityChange; }
            set { m_velocityChange = value; }   
        }

        /// <summary>
        /// The movement input vector (if any) to assign to the character state.
        /// </summary>
        public Vector2 MovementInput
        {
            get { return m_movementInput; }
            set { m_movementInput = value; }    
        }

        /// <summary>
        /// The rotation input value to assign to the character state.
        /// </summary>
        public float RotationInput
        {
            get { return m_rotationInput; }
            set { m_rotationInput = value; }    
        }

        /// <summary>
        /// The rotation change (if any) to add or assign to the character state.
        /// </summary>
        public Quaternion RotationChange
        {
            get { return m_rotationChange; }
            set { m_rotationChange = value; }    
        }

        /// <summary>
        /// The actions (if any) to assign to the character state.
        /// </summary>
        public ActionStates Actions
        {
            get { return m_actions; }
            set { m_actions = value; }    
        }

        /// <summary>
        /// The jump direction (if any) to assign to the character state.
        /// </summary>
        public Vector3 JumpDirection
        {
            get { return m_jumpDirection; }
            set { m_jumpDirection = value; }    
        }

        /// <summary>
        /// The direction that the character is locked onto (if any) to assign to the character state.
        /// </summary>
        public byte LockedOn
        {
            get { return m_lockedOn; }
            set { m_lockedOn = value; }    
        }

        /// <summary>
        /// The potential direction that the character could be locked onto (if any) to assign to the character state.
        /// </summary>
        public byte PotentialLockOn
        {
            get { return m_potentialTarget; }
            set { m_potentialTarget = value; }    
        }

        /// <summary>
        /// Determines which of the different types of changes are to be applied to the character state.
        /// </summary>
        public PSCharacterStateChangeTypes ActiveChanges
        {
            get { return m_changeTypes; }
            set { m_changeTypes = value; }    
        }

        /// <summary>
        /// Activates a change to be made when the state change is applied.
        /// </summary>
        /// <param name="type">The type of change to be made.</param>
        public void ActivateChange(PSCharacterStateChangeTypes type)
        {
            m_changeTypes |= type;
        }

        /// <summary>
        /// Used only by Decode. The identity rotation makes a decoded change without the Rotation
        /// flag leave the target rotation unchanged if that flag is later activated.
        /// </summary>
        private PSCharacterStateChange() 
        {
            this.m_rotationChange = Quaternion.Identity;
        }

        /// <summary>
        /// Creates a new character state change from the given values.
        /// </summary>
        /// <param name="changeTick">The tick corresponding to the new state.</param>
        /// <param name="isAbsoluteVelocity">True if to treat the velocity value as absolute, false if a relative change.</param>
        /// <param name="velocity">The velocity of the character.</param>
        /// <param name="input">The movement input state of the character.</param>
        /// <param name="rotationInput">The additional rotation input state of the character.</param>
        /// <param name="rotation">The change in rotation state of the character.</param>
        /// <param name="jumpDirection">The jumping direction (if jumping).</param>
        /// <param name="lockedOn">The direction in which the character is currently locked onto (in direction terms).</param>
        /// <param name="potentialTarget">The direction in which the character could lock onto if it locked on.</param>
        /// <param name="actions">The actions that the character is currently performing.</param>
        public PSCharacterStateChange(uint changeTick,
                                    bool isAbsoluteVelocity,
                                    Vector3 velocity,
                                    Vector2 input,
                                    float rotationInput,
                                    Quaternion rotation,
                                    Vector3 jumpDirection,
                                    byte lockedOn,
                                    byte potentialTarget,
                                    ActionStates actions)
        {
            this.m_changeTick = changeTick;
            this.m_isAbsoluteVelocity = isAbsoluteVelocity;
            this.m_velocityChange = velocity;
            this.m_movementInput = input;
            this.m_rotationInput = rotationInput;
            this.m_rotationChange = rotation;
            this.m_jumpDirection = jumpDirection;
            this.m_lockedOn = lockedOn;
            this.m_potentialTarget = potentialTarget;
            this.m_actions = actions;
        }

        #region IStateEncoding Members

        /// <summary>
        /// Clones the state change object. Each IStateChangeEncoding significant state property is duplicated completely.
        /// </summary>
        /// <returns>A new IStateChangeEncoding instance which is a mirror-copy of this object.</returns>
        public IStateChange<PSCharacterState> Clone()
        {
            // The constructor doesn't set the change types, so they are copied separately below.
            // Otherwise the clone would apply and encode nothing.
            PSCharacterStateChange newStateChange = new PSCharacterStateChange(this.m_changeTick,
                                                                            this.m_isAbsoluteVelocity,
                                                                            this.m_velocityChange,
                                                                            this.m_movementInput,
                                                                            this.m_rotationInput,
                                                                            this.m_rotationChange,
                                                                            this.m_jumpDirection,
                                                                            this.m_lockedOn,
                                                                            this.m_potentialTarget,
                                                                            this.m_actions);
            newStateChange.m_changeTypes = this.m_changeTypes;
            return newStateChange;
        }

        /// <summary>
        /// Copies the state change changing this object to match the IStateChangeEncoding source value.
        /// </summary>
        /// <param name="sourceChange">The IStateChangeEncoding mirror-detail to copy.</param>
        public void CopyFrom(IStateChange<PSCharacterState> sourceChange)
        {
            // The source must be a PSCharacterStateChange. Any other IStateChange type gives null
            // here, and the next line throws.
            PSCharacterStateChange nEncoding = sourceChange as PSCharacterStateChange;

            this.m_changeTick = nEncoding.m_changeTick;
            this.m_changeTypes = nEncoding.m_changeTypes;
            this.m_isAbsoluteVelocity = nEncoding.m_isAbsoluteVelocity;
            this.m_velocityChange.X = nEncoding.m_velocityChange.X;
            this.m_velocityChange.Y = nEncoding.m_velocityChange.Y;
            this.m_velocityChange.Z = nEncoding.m_velocityChange.Z;
            this.m_movementInput.X = nEncoding.m_movementInput.X;
            this.m_movementInput.Y = nEncoding.m_movementInput.Y;
            this.m_rotationInput = nEncoding.m_rotationInput;
            this.m_rotationChange.X = nEncoding.m_rotationChange.X;
            this.m_rotationChange.Y = nEncoding.m_rotationChange.Y;
            this.m_rotationChange.Z = nEncoding.m_rotationChange.Z;
            this.m_rotationChange.W = nEncoding.m_rotationChange.W;
            this.m_jumpDirection.X = nEncoding.m_jumpDirection.X;
            this.m_jumpDirection.Y = nEncoding.m_jumpDirection.Y;
            this.m_jumpDirection.Z = nEncoding.m_jumpDirection.Z;
            this.m_lockedOn = nEncoding.m_lockedOn;
            this.m_potentialTarget = nEncoding.m_potentialTarget;
            this.m_actions = nEncoding.m_actions;
        }

        /// <summary>
        /// Applies the active changes of this state change to the given state object.
        /// </summary>
        /// <param name="toState">The state object to apply this change to.</param>
        public void Apply(PSCharacterState toState)
        {
            // Order for change specified does not matter.
            toState.ChangeTick = this.m_changeTick;
            // With IsAbsoluteVelocity, 0 replaces the velocity outright. Otherwise it is added to
            // the current velocity, so an applied increment must not be applied twice.
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.Velocity) == PSCharacterStateChangeTypes.Velocity)
            {
                if (this.m_isAbsoluteVelocity)
                    toState.Velocity = this.m_velocityChange;
                else
                    toState.Velocity += this.m_velocityChange;
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.MovementInput) == PSCharacterStateChangeTypes.MovementInput)
                toState.MovementInput = this.m_movementInput;
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.Rotation) == PSCharacterStateChangeTypes.Rotation)
            {
                // The change is multiplied on the left, so it is applied after the existing
                // rotation. Quaternion products don't commute, so swapping the operands gives a
                // different result.
                toState.Rotation = this.m_rotationChange * toState.Rotation;
                // Normalising after every step keeps float drift from building up across repeated
                // increments. The SafeNormalise helper handles the degenerate case.
                toState.Rotation = Global.SafeNormalise(toState.Rotation);
            }

            // The three steps below compare the incoming actions against toState.Actions before it
            // is overwritten. The assignment must stay last in this block.
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.Actions) == PSCharacterStateChangeTypes.Actions)
            {
                // This is for charging
                if (!toState.IsActive(ActionStates.Charging)
                    && ( this.m_actions & ActionStates.Charging) == ActionStates.Charging)
                {
                    // A charge counter starts only on the tick Charging turns on. If it is
                    // already active, the counter keeps running instead of restarting at 10.
                    toState.ChargeTicks = 10;
                }
                // This resets the action duration when changing actions to make sure player doesn't cancel early
                if ((((uint)this.m_actions ^ (uint)toState.Actions) & (uint)this.m_actions & ACTION_DURATION_RESET_MASK) != 0)
                {
                    toState.ActionDurationTicks = 0;
                }
                // Make sure you can't cancel the cooldown
                if (!toState.IsActive(ActionStates.Detonate)
                    && !toState.IsActive(ActionStates.AttackFlourish))
                {
                    // While either cooldown is active, incoming actions are dropped entirely, so
                    // the cooldown flags stay until something else clears them. The charge and
                    // duration resets above still run in that case.
                    toState.Actions = this.m_actions;
                }
            }
            
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.JumpDirection) == PSCharacterStateChangeTypes.JumpDirection)
            {
                toState.JumpDirection = this.m_jumpDirection;
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.LockedOn) == PSCharacterStateChangeTypes.LockedOn)
            {
                toState.LockTarget = this.m_lockedOn;
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.PotentialTarget) == PSCharacterStateChangeTypes.PotentialTarget)
            {
                toState.PotentialTarget = this.m_potentialTarget;
            }
        }

        /// <summary>
        /// Resets the state change to the default state removing all changes.
        /// </summary>
        public void Reset()
        {
            // Reset keeps field values and only clears the flags. Stale values remain but are
            // never applied or encoded until their flag is activated again.
            this.m_changeTick = ScreenManager.TotalTicks;
            this.m_changeTypes = PSCharacterStateChangeTypes.None;
        }

        #region Encoding Methods

        /// <summary>
        /// Encodes the state change to a net buffer for sending over a network.
        /// </summary>
        /// <param name="buffer">The net buffer to write the state change to.</param>
        public void Encode(NetBuffer buffer)
        {
            // The wire order must match Decode field by field: tick, the flag byte, then each
            // flagged field in this order. Actions comes last here, even though Apply handles it
            // earlier.
            buffer.WriteVariableUInt32(m_changeTick);
            // Only one byte of change types is sent. Any flag above bit 7 would be lost and
            // desynchronise the reader.
            buffer.Write((byte)this.m_changeTypes);
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.Velocity) == PSCharacterStateChangeTypes.Velocity)
            {
                buffer.Write(this.m_isAbsoluteVelocity ? (byte)1 : (byte)0);
                // Half precision cuts bandwidth but rounds each component to about three
                // significant digits, so the receiver's velocity differs slightly from the
                // sender's.
                buffer.WriteHalfPrecision(this.m_velocityChange);
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.MovementInput) == PSCharacterStateChangeTypes.MovementInput)
            {
                buffer.WriteHalfPrecision(this.m_movementInput);
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.Rotation) == PSCharacterStateChangeTypes.Rotation)
            {
                // The 20 passed here is the bit count for the rotation encoding and must equal the
                // value passed to ReadRotation in Decode.
                buffer.WriteRotation(this.m_rotationChange, 20);
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.JumpDirection) == PSCharacterStateChangeTypes.JumpDirection)
            {
                buffer.WriteHalfPrecision(this.m_jumpDirection);
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.LockedOn) == PSCharacterStateChangeTypes.LockedOn)
            {
                buffer.Write(this.m_lockedOn);
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.PotentialTarget) == PSCharacterStateChangeTypes.PotentialTarget)
            {
                buffer.Write(this.m_potentialTarget);
            }
            if ((this.m_changeTypes & PSCharacterStateChangeTypes.Actions) == PSCharacterStateChangeTypes.Actions)
            {
                // Actions are written at full 32-bit width, unlike the compressed vectors, so
                // every action flag arrives exactly.
                buffer.Write((uint)this.m_actions);
            }
        }

        /// <summary>
        /// Decodes the values from a net buffer to create a new state change instance.
        /// </summary>
        /// <param name="buffer">The net buffer to read values from.</param>
        /// <returns>A new character state change with values as read from the buffer.</returns>
        public static PSCharacterStateChange Decode(NetBuffer buffer)
        {
            uint changeTick = buffer.ReadVariableUInt32();
            // The flags are read first and control which fields follow. Fields whose flags are
            // absent keep their defaults: zero vectors and bytes, an identity rotation.
            PSCharacterStateChangeTypes changeTypes = (PSCharacterStateChangeTypes)buffer.ReadByte();
            PSCharacterStateChange newStateChange = new PSCharacterStateChange();
            newStateChange.m_changeTick = changeTick;
            newStateChange.ActiveChanges = changeTypes;
            if ((changeTypes & PSCharacterStateChangeTypes.Velocity) == PSCharacterStateChangeTypes.Velocity)
            {
                // Any byte other than 1 reads as a relative velocity. Encode only ever writes 0 or
                // 1.
                newStateChange.IsAbsoluteVelocity = buffer.ReadByte() == 1 ? true : false;
                newStateChange.VelocityChange = buffer.ReadHalfPrecisionVector3();
            }
            if ((changeTypes & PSCharacterStateChangeTypes.MovementInput) == PSCharacterStateChangeTypes.MovementInput)
            {
                newStateChange.MovementInput = buffer.ReadHalfPrecisionVector2();
            }
            if ((changeTypes & PSCharacterStateChangeTypes.Rotation) == PSCharacterStateChangeTypes.Rotation)
            {
                newStateChange.RotationChange = buffer.ReadRotation(20);
            }
            if ((changeTypes & PSCharacterStateChangeTypes.JumpDirection) == PSCharacterStateChangeTypes.JumpDirection)
            {
                newStateChange.JumpDirection = buffer.ReadHalfPrecisionVector3();
            }
            if ((changeTypes & PSCharacterStateChangeTypes.LockedOn) == PSCharacterStateChangeTypes.LockedOn)
            {
                newStateChange.LockedOn = buffer.ReadByte();
            }
            if ((changeTypes & PSCharacterStateChangeTypes.PotentialTarget) == PSCharacterStateChangeTypes.PotentialTarget)
            {
                newStateChange.PotentialLockOn = buffer.ReadByte();
            }
            if ((changeTypes & PSCharacterStateChangeTypes.Actions) == PSCharacterStateChangeTypes.Actions)
            {
                newStateChange.Actions = (ActionStates)buffer.ReadUInt32();
            }
            return newStateChange;

        }

        #endregion
        
        #endregion
    }
}
