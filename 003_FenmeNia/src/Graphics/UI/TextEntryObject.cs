using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// An input box editing a StringOption. While it has input focus (given by a click inside it,
    /// taken by a click outside) newly pressed keys allowed by its InputType are added up to the
    /// option's maxLength, Backspace deletes and Enter fires triggerFired.
    /// </summary>
    public class TextEntryObject : UIObject
    {
        public enum TitlePosition
        {
            Above,
            Left,
            Right,
        }

        StringOption m_option;
        bool m_isPassword;
        bool m_showTitle;
        InputType m_inputType;
        TitlePosition m_titlePosition;
        int m_titleSpacing;
        Rectangle m_box;
        bool m_hasInputFocus;

        /// <summary>
        /// A titleSpacing of -1 means the width of one space is used.
        /// </summary>
        public TextEntryObject(StringOption option, Vector2 position, int width, bool isPassword, bool showTitle, InputType inputType, TitlePosition titlePosition)
            : this(option, position, width, isPassword, showTitle, inputType, titlePosition, -1)
        {
        }

        public TextEntryObject(StringOption option, Vector2 position, int width, bool isPassword, bool showTitle, InputType inputType, TitlePosition titlePosition, int titleSpacing)
            : base(new Rectangle((int)position.X, (int)position.Y, width, ScreenManager.InputBox[1].Height))
        {
            m_option = option;
            m_isPassword = isPassword;
            m_showTitle = showTitle;
            m_inputType = inputType;
            m_titlePosition = titlePosition;
            m_titleSpacing = titleSpacing;
            // m_box is the drawn box. When the title sits above, region grows by one line so a
            // click on the title also gives focus, while the box moves down one line.
            m_box = region;
            if (showTitle && titlePosition == TitlePosition.Above)
            {
                m_box.Y += ScreenManager.TextFont.LineSpacing;
                region.Height += ScreenManager.TextFont.LineSpacing;
            }
        }

        public string CurrentString
        {
            get { return m_option.heldString; }
            set { m_option.heldString = value; }
        }

        public bool HasInputFocus
        {
            get { return m_hasInputFocus; }
            set { m_hasInputFocus = value; }
        }

        public override void HandleInput()
        {
            if (isGrayedOut)
                return;
            // Focus changes only on a left release: inside the region gives focus, anywhere else
            // takes it away.
            if (Input.MouseLeft.TestSingleRelease())
                m_hasInputFocus = IsMouseWithinRegion(region);
            if (!m_hasInputFocus)
                return;
            // Backspace acts only on the press edge, so holding it removes one character.
            if (InputState.keyState.IsKeyDown(Keys.Back) && InputState.oldkeyState.IsKeyUp(Keys.Back) && CurrentString.Length > 0)
                CurrentString = CurrentString.Substring(0, CurrentString.Length - 1);
            // Characters beyond maxLength are dropped as they arrive. A string already longer than
            // maxLength gains nothing but is not shortened.
            foreach (char c in InputState.FindNewKeys(m_inputType))
                if (CurrentString.Length < m_option.maxLength)
                    CurrentString += c;
            // Enter fires with whatever string is held, including an empty one.
            if (Input.Return.TestSinglePress())
                FireTrigger();
        }

        public override void Draw()
        {
            Color colour = isGrayedOut ? Color.Gray : Color.White;
            int cap = ScreenManager.InputBox[0].Width;
            // The box is drawn in three parts. The caps keep their texture width and the middle
            // stretches: a width of 200 with 8-pixel caps gives a 184-pixel middle.
            ScreenManager.SpriteBatch.Draw(ScreenManager.InputBox[0], new Rectangle(m_box.X, m_box.Y, cap, m_box.Height), colour);
            ScreenManager.SpriteBatch.Draw(ScreenManager.InputBox[1], new Rectangle(m_box.X + cap, m_box.Y, m_box.Width - cap * 2, m_box.Height), colour);
            ScreenManager.SpriteBatch.Draw(ScreenManager.InputBox[2], new Rectangle(m_box.Right - cap, m_box.Y, cap, m_box.Height), colour);

            // A password shows one asterisk per character, and the trailing underscore marks
            // focus.
            string text = m_isPassword ? new string('*', CurrentString.Length) : CurrentString;
            if (m_hasInputFocus)
                text += "_";
            // The text is centred vertically using integer division: a box height of 30 and a line
            // spacing of 20 give an offset of 5.
            float textY = m_box.Y + (m_box.Height - ScreenManager.TextFont.LineSpacing) / 2;
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, text, new Vector2(m_box.X + cap, textY), colour, Color.Black);

            if (m_showTitle)
            {
                int spacing = m_titleSpacing < 0 ? (int)ScreenManager.TextFont.MeasureString(" ").X : m_titleSpacing;
                Vector2 titlePos = new Vector2(region.X, region.Y);
                // A Left title ends spacing pixels before the region. Above uses the region's top,
                // which is one line above m_box.
                if (m_titlePosition == TitlePosition.Left)
                    titlePos = new Vector2(region.X - ScreenManager.TextFont.MeasureString(m_option.name).X - spacing, textY);
                else if (m_titlePosition == TitlePosition.Right)
                    titlePos = new Vector2(region.Right + spacing, textY);
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, m_option.name, titlePos, isHighlighted && !isGrayedOut ? selectedColour : colour, Color.Black);
            }
        }
    }
}
