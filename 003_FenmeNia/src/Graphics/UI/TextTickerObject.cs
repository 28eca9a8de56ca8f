/*
 * Scrolls one line of white text leftwards from a strip starting at tickerTop, moving it one pixel
 * per Draw and wrapping it back to the right edge once it has fully left the screen; the input
 * handlers do nothing.
 */
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Graphics.UI
{
    public class TextTickerObject : UIObject
    {
        private string m_text;

        private Color m_interiorColour;

        private Vector2 m_textPosition;

        public string Text
        {
            get { return m_text; }
        }



        public TextTickerObject(string text, float tickerTop)
            : base(new Rectangle(0, (int)tickerTop, ScreenManager.ScreenWidth, ScreenManager.ScreenHeight))
        {
            m_text = text;

            m_interiorColour = Color.White;
            // region starts at x 0 and spans ScreenWidth, so the text begins just past the right
            // edge.
            m_textPosition = new Vector2(region.Right, region.Top);
        }

        public override void OnLeftPressed()
        {
        }
        public override void OnRightPressed()
        {
        }
        public override void HandleInput()
        {
        }

        public override void Draw()
        {
            m_textPosition.X--;
            // With ScreenWidth 800 and text 200 wide, the reset happens once X reaches -200,
            // sending it back to 800.
            if (m_textPosition.X + ScreenManager.TextFont.MeasureString(m_text).X <= 0)
                m_textPosition.X = ScreenManager.ScreenWidth;
        
            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, m_text, m_textPosition, m_interiorColour);
        }
    }
}
