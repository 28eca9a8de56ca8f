using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;


namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// Stores text displayed in the UI that the user cannot interact with.
    /// </summary>
    public class TextObject : UIObject
    {
        //The text displayed for this object
        string m_text;

        //The font used to display this text
        SpriteFont m_font;

        //If this element of the UI can be highlighted
        bool m_isHighlightable;

        //The colour of text
        Color m_interiorColour;

        //The position the text will be printed at
        Vector2 m_textPosition;

        /// <summary>
        /// Text displayed in the UI
        /// </summary>
        public string Text
        {
            get
            {
                return m_text;
            }
        }


        /// <summary>
        /// Constructor for TextObject using a provided rectangle. 
        /// WrapText will wrap the text to fit in the provided rectangle if true
        /// </summary>
        public TextObject(string text, Rectangle region, bool wrapText = false)
            : base(region)
        {
            m_text = text;
            m_font = ScreenManager.TextFont;
            m_interiorColour = Color.White;
            m_isHighlightable = false;
            // Wrapped text starts at the region's top-left, and formatText may then centre it if
            // it fits on one line.
            if (wrapText)
            {
                m_textPosition = new Vector2(region.X, region.Y);
                formatText(region.Width, region.Height);
            }
            else
            {
                // Unwrapped text is centred horizontally. For example, left 100, width 200 and
                // text width 120 give x = 140. Text wider than the region starts left of it.
                m_textPosition = new Vector2(Region.Left + (Region.Width - m_font.MeasureString(text).X) / 2, region.Top);
            }
        }

        /// <summary>
        /// Overloaded constructor for TextObject taking a specified font and controlling whether the text can be highlighted
        /// WrapText will wrap the text to fit in the provided rectangle if true
        /// </summary>
        public TextObject(string text, Rectangle region, SpriteFont font, bool isHighlightable = false, bool wrapText = false)
            : base(region)
        {
            m_text = text;
            m_interiorColour = Color.White;
            m_isHighlightable = isHighlightable;
            m_font = font;
            if (wrapText)
            {
                m_textPosition = new Vector2(region.X, region.Y);
                formatText(region.Width, region.Height);
            }
            else
            {
                m_textPosition = new Vector2(Region.Left + (Region.Width - font.MeasureString(text).X) / 2, region.Top);
            }
        }

        /// <summary>
        /// Overloaded constructor for TextObject taking a specified position, font and whether the text can be highlighted
        /// </summary>
        public TextObject(string text, Vector2 position, SpriteFont font, bool isHighlightable = false)
            : base(new Rectangle((int)position.X, (int)position.Y, (int)font.MeasureString(text).X, (int)font.MeasureString(text).Y))
        {
            m_text = text;
            m_font = font;
            m_interiorColour = Color.White;
            m_isHighlightable = isHighlightable;
            // The region is sized to the text, so the centring offset is zero and the text sits at
            // the given position.
            m_textPosition = new Vector2(Region.Left + (Region.Width - font.MeasureString(text).X) / 2, region.Top);
        }

        /// <summary>
        /// Overloaded constructor for TextObject taking a position, font and interior colour. Text not highlightable.
        /// </summary>
        public TextObject(string text, Vector2 position, SpriteFont font, Color interiorColour)
            : base(new Rectangle((int)position.X, (int)position.Y, (int)font.MeasureString(text).X, (int)font.MeasureString(text).Y))
        {
            m_text = text;
            m_font = font;
            m_interiorColour = interiorColour;
            m_isHighlightable = false;
            m_textPosition = new Vector2(Region.Left + (Region.Width - font.MeasureString(text).X) / 2, region.Top);
        }

        /// <summary>
        /// draw the text to the screen
        /// </summary>
        public override void Draw()
        {
            // A highlightable object's colour is reset on every draw, replacing any colour set
            // before.
            if (m_isHighlightable)
            {
                if (IsHighlighted)
                {
                    m_interiorColour = selectedColour;
                }
                else
                {
                    m_interiorColour = Color.White;
                }
            }

            ScreenManager.DrawOutlinedString(m_font, m_text, m_textPosition, m_interiorColour, Color.Black);
        }

        /// <summary>
        /// left click behaviour is none
        /// </summary>
        public override void OnLeftPressed()
        {

        }

        /// <summary>
        /// on right press is none
        /// </summary>
        public override void OnRightPressed()
        {

        }

        /// <summary>
        /// handle no input
        /// </summary>
        public override void HandleInput()
        {
        }

        /// <summary>
        /// reformat text to fit inside provided rectangle
        /// </summary>
        private void formatText(int width, int height)
        {
            string text = m_text;
            string[] words;
            char[] charSeparators = new char[] { ' ' };

            // Only spaces split words, so a line break is honoured only when it stands alone
            // between spaces.
            words = text.Split(charSeparators);
            m_text = "";

            // The height given to the region is replaced by one line per printed line.
            region.Height = m_font.LineSpacing;
            
            // Iterate through the words.

            int lengthToNextBreak = 0;
            int wordLength = 0;
            int spaceLength = (int)m_font.MeasureString(" ").X;

            foreach (string word in words)
            {
                wordLength = (int)m_font.MeasureString(word).X;

                // After a break the next word starts a line, so no space is added before it.
                if (word == "\n")
                {
                    // Found a line break - continue on.
                    region.Height += m_font.LineSpacing;
                    m_text += word;
                    lengthToNextBreak = 0;
                    continue;
                }

                if (lengthToNextBreak > 0)
                {
                    // Not the start of a line, so need to decide if we add a space and the word,
                    // or put it on a new line.
                    if ((lengthToNextBreak + spaceLength + wordLength) > width)
                    {
                        // On a new line.
                        region.Height += m_font.LineSpacing;
                        m_text += "\n";
                        // A word wider than the width still goes on one line and overflows the
                        // region.
                        lengthToNextBreak = wordLength;
                    }
                    else
                    {
                        // Adding a space.
                        m_text += " ";
                        lengthToNextBreak += spaceLength + wordLength;
                    }
                    m_text += word;
                }
                else
                {
                    // Starting a new line, so we don't have to decide.
                    lengthToNextBreak = wordLength;
                    m_text += word;
                }
            }
            // Only single-line text is centred; wrapped text stays left-aligned.
            if (region.Height == m_font.LineSpacing)
            {
                m_textPosition = new Vector2(Region.Left + (Region.Width - m_font.MeasureString(m_text).X) / 2, region.Top);
            }
        }

    }
}
