/*
 * Holds the client's view of a networked game. Self is its own character, and Others has one slot
 * per possible player, sized from the game's maximum player count. It also keeps the interpolation
 * delay given at construction. Unload releases every character and drops both references.
 */
using Lidgren.Dynamics;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Represents gamedata available on the client including the dynamics stack, its clock
    /// its players and their choices
    /// </summary>
    public class PSClient
    {
        private uint m_nextTick;

        private float m_interpolationSeconds;

        public PSSelfCharacter Self;

        public PSProxyCharacter[] Others;
        public float InterpolationSeconds
        {
            get { return m_interpolationSeconds; }
        }

        public PSClient(float interpolationSeconds)
        {
            m_interpolationSeconds = interpolationSeconds;
            // The array is indexed by player index, so a slot stays null until a proxy is assigned
            // to it.
            Others = new PSProxyCharacter[(int)NetManager.Instance.GameInfo.MaxPlayers];
            m_nextTick = ScreenManager.TotalTicks;
        }

        public void Reset()
        {
            Self.Reset();
        }

        public void RemoveOther(int playerIndex)
        {
            Others[playerIndex].Unload();
            // Clearing the slot after unloading lets Unload skip it later.
            Others[playerIndex] = null;
        }

        public void HandleStatusChanged(NetConnection conn, NetBuffer buffer)
        {
        }

        public void Unload()
        {
            if (Self != null)
            {
                Self.Unload();
                Self = null;
            }
            if (Others != null) 
            {
                for (int i=0; i<Others.Length; i++)
                {
                    if (Others[i] != null)
                    {
                        Others[i].Unload();
                        Others[i]=null;
                    }
                }
                // Self and Others are both null after this, so Reset and RemoveOther need them to
                // be set again first.
                Others = null;
            }
        }
    }
}
