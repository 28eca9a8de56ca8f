/*
 * Breaks text into lines that fit a pixel width in a sprite font, and draws them left-aligned or
 * centred in that width, with an optional message-box backdrop. Wrap runs inside each constructor,
 * using the scale set at that moment. It records the widest line in m_width, which GetWidth and
 * GetAlignedX use. Setting FontScale later changes drawing and height but does not wrap the text
 * again.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    public class WrappedText
    {
        Vector2 m_pos;
        /// <summary>
        /// The maximum width of the block in pixels.
        /// </summary>
        int m_maxWidth;
        /// <summary>
        /// The actual width of the block in pixels.
        /// </summary>
        int m_width;
        public float FontScale
        {
            get { return m_scale; }
            set { m_scale = value; }
        }
        /// <summary>
        /// Defaults to 1. The scale-taking constructor sets it before calling Wrap, so wrapping
        /// allows for the scale.
        /// </summary>
        float m_scale = 1;
        List<string> m_text;
        public Vector2 Position
        {
            get { return m_pos; }
            set { m_pos = value; }
        }
        SpriteFont m_font;
        bool m_drawBackdrop;
        Alignment m_alignment;

        public WrappedText(SpriteFont font, string descriptionText, Vector2 pos, int maxWidth, bool drawBackdrop, Alignment alignment)
        {
            m_drawBackdrop = drawBackdrop;
            m_font = font;
            m_pos = pos;
            m_maxWidth = maxWidth;
            m_text = Wrap(descriptionText, maxWidth);
            m_alignment = alignment;
        }
        public WrappedText(SpriteFont font, string descriptionText, Vector2 pos, int maxWidth, float scale, bool drawBackdrop, Alignment alignment)
        {
            m_drawBackdrop = drawBackdrop;
            m_font = font;
            m_pos = pos;
            m_scale = scale;
            m_maxWidth = maxWidth;
            m_text = Wrap(descriptionText, maxWidth);
            m_alignment = alignment;
        }
        public WrappedText(SpriteFont font,string descriptionText, string noPlayers, string modes, Vector2 pos, int maxWidth, bool drawBackdrop, Alignment alignment)
        {
            m_drawBackdrop = drawBackdrop;
            m_font = font;
            m_pos = pos;
            m_maxWidth = maxWidth;
            // Only modes is wrapped. The noPlayers line and a blank line are put in front
            // afterwards, so they are not counted in m_width.
            m_text = Wrap(modes, maxWidth);
            m_text.Insert(0,noPlayers);
            m_text.Insert(1, "");
            m_alignment = alignment;
        }
        private List<string> Wrap(string text, int maxWidth)
        {
            List<string> lines = new List<string>();

            // A null text gives a single line holding one space. It returns before m_width is set,
            // so the width stays as it was, 0 for a new object.
            if(text == null)
            {
                lines.Add(" ");
                return lines;
            }
            // Splits on single spaces, so two spaces in a row produce an empty word.
            string[] words = text.Split(' ');

            string actual = "";
            int countWidth = 0;

            for (int i = 0; i < words.Length; i++)
            {
                string p = words[i];
                // The test uses the scaled width of the line plus the word, without a trailing
                // space, and must be strictly below maxWidth. Every stored line ends with a space.
                if (m_font.MeasureString(actual + p).X * m_scale < maxWidth)
                {
                    actual = actual + p + " ";   // add the word and continue appending
                }
                else
                {
                    // This width is unscaled, while the fit test above is scaled, so m_width is in
                    // unscaled pixels. If the very first word does not fit, an empty line is
                    // stored, and the word starts the next line even though it is still too wide.
                    if ((int)m_font.MeasureString(actual).X > countWidth)
                    {
                        countWidth = (int)m_font.MeasureString(actual).X;
                    }
                    lines.Add(actual);
                    actual = p + " ";    // start a new line with the current word
                }
                // The last word always closes the wrap, whichever branch took it.
                if (i == (words.Length - 1))
                {
                    lines.Add(actual);  // add whatever we have left
                    actual = "";
                }

            }
            // A second pass over all lines, including the last one, which the loop above never
            // measured.
            for (int i = 0; i < lines.Count; i++)
            {
                if (countWidth < (int)m_font.MeasureString(lines[i]).X)
                {
                    countWidth = (int)m_font.MeasureString(lines[i]).X;
                }
            }
            m_width = countWidth;
            return lines;
        }
        public void Draw()
        {
            if (m_drawBackdrop)
            {
                // The backdrop height uses the unscaled LineSpacing, and its width is maxWidth
                // plus a small fraction of the screen width.
                ScreenManager.DrawMessageBox(new Rectangle((int)(Position.X - ScreenManager.ScreenWidth * 0.005f), (int)(Position.Y - ScreenManager.ScreenWidth * 0.0005f), (int)(m_maxWidth + ScreenManager.ScreenWidth * 0.0005f), m_font.LineSpacing * m_text.Count), 1);
            }
            float offset = Position.Y;
            foreach (string line in m_text)
            {
                switch (m_alignment)
                {
                    // Any value other than Left or Centre draws nothing, but the vertical offset
                    // still advances.
                    default:
                        break;
                    case Alignment.Left:
                        ScreenManager.SpriteBatch.DrawString(m_font, line, new Vector2(Position.X, offset), Color.White, 0, Vector2.Zero, m_scale, SpriteEffects.None, 0);
                        break;
                    case Alignment.Centre:
                        // Each line is centred in maxWidth by its own unscaled measured width,
                        // including its trailing space.
                        ScreenManager.SpriteBatch.DrawString(m_font, line, new Vector2(Position.X + (m_maxWidth / 2) - (m_font.MeasureString(line).X / 2), offset), Color.White, 0, Vector2.Zero, m_scale, SpriteEffects.None, 0);
                        break;
                }
                // Line spacing is scaled with the text.
                offset += m_font.LineSpacing * m_scale;
            }
        }
        public int GetAlignedX()
        {
            int retVal = 0;
            switch (m_alignment)
            {
                default:
                    break;
                case Alignment.Left:
                    retVal = (int)m_pos.X;
                    break;
                case Alignment.Centre:
                    // Centres the widest line in maxWidth using integer division. For example,
                    // pos.X 100, maxWidth 300 and width 201 give 100 + 150 - 100 = 150.
                    retVal = (int)(m_pos.X + (m_maxWidth / 2)) - (m_width / 2);
                    break;
            }
            return retVal;
        }
        public int GetHeight()
        {
            // The line count times the scaled line spacing, truncated to an int. Unlike the
            // backdrop, this height follows the current scale.
            return (int)(m_text.Count * m_font.LineSpacing * m_scale);
        }
        public int GetWidth()
        {
            return m_width;
        }
        public int GetMaxWidth()
        {
            return m_maxWidth;
        }
        public enum Alignment
        {
            Left,
            Centre,
        };
    }
}
