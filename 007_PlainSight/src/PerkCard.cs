/*
 * Draws a perk card at half the texture's size and slides it between two positions over 0.2 time
 * units. LerpFn starts a move, and Update must then be called every frame to advance it by
 * ScreenManager.ElapsedTime until it snaps to the end. m_cardTexture must be assigned before Draw
 * is called.
 */
using FenmeNia;
using FenmeNia.Graphics;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace PlainSight
{
    class PerkCard
    {
        /// <summary>
        /// Top-left corner where Draw places the card.
        /// </summary>
        public Vector2 m_position;
        Vector2 m_startPos;
        Vector2 m_endPos;

        public Texture2D m_cardTexture;
        public int m_perkId;
        
        public bool m_chosen;

        /// <summary>
        /// Slide duration, in the same units as ScreenManager.ElapsedTime.
        /// </summary>
        private float m_lerpTime;
        private float m_lerpProgress;
        private bool m_moving;

        public PerkCard()
        {
            m_chosen = false;
            m_lerpTime = 0.2f;
            m_moving = false;
        }

        public void Update()
        {
            if (m_moving)
            {
                m_lerpProgress += ScreenManager.ElapsedTime;

                // Gives the fraction of the slide completed; for example, 0.1 of progress out of
                // 0.2 gives 0.5, which places the card halfway.
                float dt = m_lerpProgress / m_lerpTime;

                // Once progress reaches the duration, the card snaps to the end, so an
                // overshooting frame never places it past m_endPos.
                if (m_lerpProgress >= m_lerpTime)
                {
                    m_position = m_endPos;
                    m_moving = false;
                }
                else
                {
                    m_position = Vector2.Lerp(m_startPos, m_endPos, dt);
                }
            }
        }

        public void Draw(Rectangle region)
        {
            float aspectRatio = 1;
            float aspectRatio2 = 1;

            // A 256x128 texture is drawn as 128x64, with its top-left corner at m_position.
            ScreenManager.SpriteBatch.Draw(m_cardTexture,
                new Rectangle((int)(m_position.X), (int)(m_position.Y),
                    (int)((float)m_cardTexture.Width * 0.5f * aspectRatio2), (int)((float)m_cardTexture.Height * 0.5f * aspectRatio)),
                Color.White);
        }

        public void LerpFn(Vector2 start, Vector2 end)
        {
            // Requests made while a slide is running are ignored, and no move starts if the card
            // is already at end. Because the slide begins at start rather than at the current
            // position, the card can jump to start first.
            if (!m_moving)
            {
                if (end != m_position)
                {
                    m_moving = true;
                    m_lerpProgress = 0;
                    m_startPos = start;
                    m_endPos = end;
                }
            }
        }
    }
}
