/*
 * Drives one attachable model part that shrinks from full size to nothing during a charge, scaled
 * on top of the caller's world matrix. Update runs a three-state machine: a new part moves from
 * Starting to Charging on its first call, shrinks by elapsed time times Speed while charging, and
 * parks in Ending once its size reaches zero. CanStart reports whether the part is in Ending, and
 * Start restarts the shrink at size 1 directly in Charging.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;
using FenmeNia;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    public class ChargePart
    {
        private Attachable m_part;
        public Attachable Part
        {
            get { return m_part; }
            set { m_part = value; }
        }
        private CPState m_state;
        public CPState State
        {
            get { return m_state; }
            set { m_state = value; }
        }
        private float m_size = 1;
        public float Size
        {
            get { return m_size; }
            set { m_size = value; }
        }
        private float m_speed = 1.5f;
        public float Speed
        {
            get { return m_speed; }
            set { m_speed = value; }
        }

        public Vector4 Colour { get; set; }

        public ChargePart(Attachable part)
        {
            m_part = part;
        }

        public void Update(float elapsedTime, Matrix currentWorld, float chargeSize, Vector4 colour)
        {
            switch (m_state)
            {
                case CPState.Starting:
                    m_state = CPState.Charging;
                    break;
                case CPState.Charging:
                    // With Speed 1.5 and 0.25 s steps, size goes 1, 0.625, 0.25, -0.125; the next
                    // call clamps it to 0, returns false and switches to Ending, so the whole
                    // shrink lasts about 0.67 s.
                    if (!DecreaseSize(elapsedTime, m_speed))
                        m_state = CPState.Ending;

                    // The final scale is the part's own size times the caller's chargeSize, so
                    // chargeSize 2 at size 0.5 gives a scale of 1.
                    SetAttachableWorld(currentWorld, m_size * chargeSize);
                    break;
                case CPState.Ending:
                    break;
            }
        }

        private bool DecreaseSize(float elapsedTime, float speed)
        {
            if (m_size > 0)
            {
                m_size -= elapsedTime * speed;
                return true;
            }
            else
            {
                m_size = 0;
                return false;
            }
        }

        private void SetAttachableWorld(Matrix currentWorld, float scale)
        {
            // Scale is applied first, in the part's local space, before the caller's world
            // transform.
            m_part.CurrentWorld = Matrix.CreateScale(scale) * currentWorld;
        }

        public bool CanStart()
        {
            if (m_state == CPState.Ending)
                return true;
            else
                return false;
        }

        public void Start()
        {
            m_size = 1;
            m_state = CPState.Charging;
        }

        public void Draw(ref Effect effect)
        {
            EffectParameterManager.SetParameter(ref effect, (int)EffectParameterName.Transparency, 1.0f);
            m_part.DrawBatched(ref effect, Vector4.One, false);
        }

        #region Subclasses

        public enum CPState
        {
            Starting,
            Charging,
            Ending
        }

        #endregion
    }
}
