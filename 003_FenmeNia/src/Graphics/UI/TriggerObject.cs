using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// A button: Normal draws the three-part button textures, MainMenu the main menu bar, None the
    /// text alone. Fires triggerFired on a left click released over it, or on select while
    /// highlighted.
    /// </summary>
    public class TriggerObject : UIObject
    {
        string m_text;
        ButtonTypes m_type;

        public TriggerObject(string text, Rectangle region, ButtonTypes type)
            : base(region)
        {
            m_text = text;
            m_type = type;
        }

        /// <summary>
        /// The size follows the type. Normal gets both caps plus the text width at the middle
        /// texture's height, MainMenu the bar texture's size, and None just fits the text.
        /// </summary>
        public TriggerObject(string text, Vector2 position, ButtonTypes type)
            : base(new Rectangle((int)position.X, (int)position.Y, 0, 0))
        {
            m_text = text;
            m_type = type;
            Vector2 size = ScreenManager.ButtonFont.MeasureString(text);
            if (type == ButtonTypes.MainMenu)
                region.Size = new Point(ScreenManager.MainMenu[0].Width, ScreenManager.MainMenu[0].Height);
            else if (type == ButtonTypes.Normal)
                region.Size = new Point(ScreenManager.ButtonDefault[0].Width * 2 + (int)size.X, ScreenManager.ButtonDefault[1].Height);
            else
                region.Size = new Point((int)size.X, (int)size.Y);
        }

        public override void HandleInput()
        {
            if (isGrayedOut)
                return;
            // A release frame never reads the select key, and a release outside the region does
            // nothing.
            if (Input.MouseLeft.TestSingleRelease())
            {
                if (IsMouseWithinRegion(region))
                    FireTrigger();
            }
            else if (isHighlighted && InputState.MenuSelect(0) && CheckRepeatAction())
            {
                FireTrigger();
            }
        }

        public override void Draw()
        {
            bool hover = !isGrayedOut && (isHighlighted || IsMouseWithinRegion(region));
            // The pressed look needs the mouse over the button with its button held; keyboard
            // highlight alone shows only hover.
            bool pressed = hover && IsMouseWithinRegion(region) && Input.MouseLeft.TestDown();
            // Only None changes its text colour on hover, since the other types show hover through
            // their textures.
            Color textColour = isGrayedOut ? Color.Gray : (hover && m_type == ButtonTypes.None ? selectedColour : Color.White);
            if (m_type == ButtonTypes.MainMenu)
            {
                ScreenManager.SpriteBatch.Draw(ScreenManager.MainMenu[hover ? 1 : 0], region, Color.White);
            }
            else if (m_type == ButtonTypes.Normal)
            {
                Texture2D[] parts = pressed ? ScreenManager.ButtonClick : (hover ? ScreenManager.ButtonHover : ScreenManager.ButtonDefault);
                Color tint = isGrayedOut ? Color.Gray : Color.White;
                int capWidth = parts[0].Width;
                ScreenManager.SpriteBatch.Draw(parts[0], new Rectangle(region.X, region.Y, capWidth, region.Height), tint);
                // The middle part stretches to the width minus both caps, and the caps keep their
                // texture width.
                ScreenManager.SpriteBatch.Draw(parts[1], new Rectangle(region.X + capWidth, region.Y, region.Width - capWidth * 2, region.Height), tint);
                ScreenManager.SpriteBatch.Draw(parts[2], new Rectangle(region.Right - capWidth, region.Y, capWidth, region.Height), tint);
            }
            Vector2 size = ScreenManager.ButtonFont.MeasureString(m_text);
            // The text is centred and cast to int so it lands on whole pixels.
            ScreenManager.DrawOutlinedString(ScreenManager.ButtonFont, m_text,
                new Vector2((int)(region.X + (region.Width - size.X) / 2), (int)(region.Y + (region.Height - size.Y) / 2)), textColour, Color.Black);
        }
    }
}
