using Microsoft.Xna.Framework;
using System.Collections.Generic;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework.Graphics;

namespace FenmeNia.Graphics.UI
{
    public class ChatLine
    {
        List<ChatWord> words;
        float lineLength;
        Color shadow;
        float age;

        public List<ChatWord> Words
        {
            get { return words; }
        }

        public float LineLength
        {
            get { return lineLength; }
        }

        /// <summary>
        /// Constructs the line object to print an entire line of character.
        /// </summary>
        public ChatLine()
        {
            words = new List<ChatWord>();
            lineLength = 0;
            // A dark grey shadow at alpha 180, which matches the starting alpha used by Fade.
            shadow = new Color(40, 40, 40, 180);
            age = 0;
        }

        /// <summary>
        /// Adds a ChatWord object to the line.
        /// </summary>
        /// <param name="word">The word to add.</param>
        public void AddWord(ChatWord word)
        {
            words.Add(word);
            lineLength += word.Length;
        }

        /// <summary>
        /// Draws all ChatWord objects in the line to the screen.
        /// </summary>
        /// <param name="position">Where to start drawing the line.</param>
        public void Draw(Vector2 position)
        {
            Vector2 currentWordPos = position;
            for (int i = 0; i < words.Count; i++)
            {
                ScreenManager.DrawShadowedString(ScreenManager.ButtonFont, words[i].Word, currentWordPos, words[i].Colour, shadow);

                currentWordPos.X += words[i].Length;
            }
        }

        /// <summary>
        /// Fades the ChatWords in the line. Recommended to fade all lines
        /// at once, unless you only want lines at a specific point to fade (debugging).
        /// </summary>
        /// <param name="elapsedTime">The time since the last update.</param>
        /// <returns>True once the line is old enough to be removed.</returns>
        public bool Fade(float elapsedTime)
        {
            age += elapsedTime;
            if (age < 10)
            {
                // Alpha falls as a quartic from 180: at 5 seconds 180 - 0.018*625 = 168.75, and at
                // 10 seconds it would reach 0, so lines stay bright then fade quickly near the
                // end.
                shadow.A = (byte)(-0.018 * age * age * age * age + 180);
                for (int i = 0; i < words.Count; i++)
                {
                    // Words share the shadow's alpha, which also overwrites any alpha the caller
                    // gave the colour.
                    words[i].Colour.A = shadow.A;
                }
                return false;
            }
            // The line reports it is expired once 10 seconds have accumulated; the caller removes
            // it.
            return true;
        }
    }
}
