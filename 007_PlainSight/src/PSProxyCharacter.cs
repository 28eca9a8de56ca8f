using Lidgren.Dynamics;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Another player's character as a client sees it: the host's states go on a proxy stack and
    /// are shown interpolationSeconds in the past, between the two states around that time.
    /// </summary>
    public class PSProxyCharacter : IPSNetworkedCharacter
    {
        private PSCharacter m_character;
        private ProxyStack<PSCharacterState> m_stack;
        private float m_interpolationSeconds;

        public PSCharacter Character
        {
            get { return m_character; }
        }

        public PSCharacterState CurrentFrameState { get; set; }

        public PSProxyCharacter(PSCharacter character, float interpolationSeconds)
        {
            m_character = character;
            m_interpolationSeconds = interpolationSeconds;
            m_stack = new ProxyStack<PSCharacterState>(new PSCharacterState(character), 64, PSConstants.TickSpan);
        }

        /// <summary>
        /// Like PSSelfCharacter.AddServerCorrection, the host's tick is replaced by the local tick
        /// of arrival, so the stack holds a single time base.
        /// </summary>
        public void AddProxyUpdate(PSCharacterState state)
        {
            state.TimeTick = ScreenManager.TotalTicks;
            m_stack.Add(state);
        }

        /// <summary>
        /// Without allowExtrapolation, a time past the newest state gives that newest state.
        /// </summary>
        public PSCharacterState GetCurrentState(double now, bool allowExtrapolation)
        {
            bool extrapolated;
            PSCharacterState state = m_stack.GetState(now - m_interpolationSeconds, out extrapolated);
            if (extrapolated && !allowExtrapolation)
                return m_stack.GetLatestReceivedState().Clone();
            return state;
        }

        public void Unload()
        {
            m_stack = null;
            m_character = null;
        }
    }
}
