/*
 * Holds the locally owned character's prediction: a stack seeded with its initial state and a
 * change that carries no input. Local inputs enter through AddChange, and server states through
 * AddServerCorrection, which on clients first moves the server tick onto the local tick count.
 * GetCurrentState reads the stack half a round trip ahead of now.
 */
#region Using Statements
using System.Collections.Generic;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using Microsoft.Xna.Framework;
using Lidgren.Dynamics;
using Lidgren.Network;
using FenmeNia;
using FenmeNia.ScreenSystem;
#endregion

namespace PlainSight
{
    /// <summary>
    /// Stuff the owner of this character should know about
    /// </summary>
    public class PSSelfCharacter : IPSNetworkedCharacter
    {
        private PSCharacter m_character;

        private PredictionStack<PSCharacterState> m_stack;
        public PredictionStack<PSCharacterState> Stack
        {
            get { return m_stack; }
        }

        // Coordinate tick mappings with the server
        private long m_serverTickDifference = -999;
        public PSCharacter Character
        {
            get { return m_character; }
        }

        /// <summary>
        /// Local ticks minus server ticks from the latest correction. It is only set on non-hosting
        /// peers and keeps its starting value until the first correction arrives.
        /// </summary>
        public float ServerTickDifference
        {
            get { return m_serverTickDifference; }
        }

        // This is the rendering frame the character is in
        public PSCharacterState CurrentFrameState { get; set; }

        public PSCharacterState GetCurrentState(double now)
        {
            // Looks ahead by half the host round trip. For example, a round trip of 0.1 seconds
            // asks for the state at now + 0.05.
            double timeInFuture = now + (NetManager.Instance.HostConnection.AverageRoundtripTime * 0.5f);
            return m_stack.GetState(timeInFuture, now);
        }

        public PSSelfCharacter(PSCharacter character)
        {
            m_character = character;
            PSCharacterStateChange noChangeAction = new PSCharacterStateChange(PSTime.NowTick, false, Vector3.Zero, Vector2.Zero, 0.0f, Quaternion.Identity, Vector3.Zero, 0xFF, 0xFF, ActionStates.None);

            m_stack = new PredictionStack<PSCharacterState>(new PSCharacterState(character), noChangeAction, 64, PSConstants.TickSpan, 0.1);
        }

        public void Reset()
        {
            m_stack.ClearChanges();

            m_character.Reset();
        }

        public void AddServerCorrection(PSCharacterState state)
        {
            double now = ScreenManager.TotalTime;
            
            if (!NetManager.Instance.IsHosting)
            {
                uint localTicks = ScreenManager.TotalTicks;
                uint serverTicks = state.TimeTick;

                // For example, a local tick of 1000 and a server tick of 940 give a difference of
                // 60, so the state is stored at local tick 1000, the tick it was received on.
                long tickDifference = (long)localTicks - (long)serverTicks;
                
                // keep track of these
                m_serverTickDifference = tickDifference;

                // give it a localer tick
                state.TimeTick = (uint)((int)serverTicks + m_serverTickDifference);
            }

            // Corrections are stored with the local receive time, while AddChange passes only the
            // change.
            m_stack.Add(state, now);
        }

        public void AddChange(PSCharacterStateChange change)
        {
            m_stack.Add(change);
        }

        public void Unload()
        {
            if (m_stack != null)
            {
                m_stack = null;
            }
            if (m_character != null)
            {
                m_character = null;
            }
        }
    }
}
