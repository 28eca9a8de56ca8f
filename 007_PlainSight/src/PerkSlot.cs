/*
 * Clickable perk slot that holds a perk id, three purchase and use flags, a name, a position and a
 * texture. Draw renders the base clickable element and then measures the id as text.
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
    class PerkSlot : ClickableScreenElement
    {
        /// <summary>
        /// Starts at -1, and Reset returns it to that value.
        /// </summary>
        public int m_perkId = -1;
        public bool m_mustBuy;
        public bool m_cantBuy;
        public bool m_cantUse;
        public string m_perkName;
        public Vector2 m_position;
        public Texture2D m_slotTexture;

        public PerkSlot(Vector2 position, int width, int height) : base(position, width, height)
        {
            // The position is kept here as well as being passed to the base element.
            m_position = position;
        }

        public void Reset()
        {
            m_perkId = -1;
        }
        
        public override void Draw()
        {
            base.Draw();

            string text = m_perkId.ToString();

            Vector2 measure = ScreenManager.HudFont.MeasureString(text);
        }
    }
}
