using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Text;
using System.Collections.Generic;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    /// <summary>
    /// Defines a string and it's colour for rendering by the ChatBox class
    /// </summary>
    public class ChatWord
    {
        private string word;
        public Color Colour;
        private float length;

        /// <summary>
        /// Returns the word string - readonly.
        /// </summary>
        public string Word
        {
            get { return word; }
        }

        /// <summary>
        /// Returns the length of the word string - readonly.
        /// </summary>
        public float Length
        {
            get { return length; }
        }

        /// <summary>
        /// Constructs a new chatword object, parses the string, removing
        /// non-compatible characters, and defines its colour.
        /// </summary>
        /// <param name="chatWord">The string to define.</param>
        /// <param name="colour">The colour of the string.</param>
        public ChatWord(string chatWord, Color colour)
        {
            StringBuilder sb = new StringBuilder(chatWord.Length);
            foreach (char chr in chatWord)
            {
                // Characters the font cannot draw are dropped so that MeasureString and drawing do
                // not throw on them.
                if (ScreenManager.ButtonFont.Characters.Contains(chr))
                    sb.Append(chr);
            }
            this.word = sb.ToString();
            this.Colour = colour;
            // The width is cached in pixels once, so later changes to the font would leave it
            // stale.
            this.length = ScreenManager.ButtonFont.MeasureString(this.word).X;
        }

        /// <summary>
        /// Parses a string into individual words, returns them in a List.
        /// </summary>
        /// <param name="parsableString">The string to parse.</param>
        /// <param name="colour">The colour to define every word as.</param>
        /// <returns>A List containing the parsed words.</returns>
        public static List<ChatWord> ParseIntoWords(string parsableString, Color colour)
        {
            List<ChatWord> newChatWords = new List<ChatWord>();
            // Consecutive spaces give empty entries, each becoming a lone-space word that still
            // takes up width.
            string[] splitString = parsableString.Split(' ');

            for (short newStringIndex = 0; newStringIndex < splitString.Length; newStringIndex++)
                newChatWords.Add(new ChatWord(splitString[newStringIndex] + " ", colour));

            return newChatWords;
        }

        /// <summary>
        /// Parses a string into indiviual words, then inserts those words into the wordList
        /// </summary>
        /// <param name="parsableString">String to parse.</param>
        /// <param name="colour">Colour to set words</param>
        /// <param name="wordList">list to insert parsed words into</param>
        public static void ParseWordsAndAddToList(string parsableString, Color colour, ref List<ChatWord> wordList)
        {
            string[] splitString = parsableString.Split(' ');
            for (short newStringIndex = 0; newStringIndex < splitString.Length; newStringIndex++)
                wordList.Add(new ChatWord(splitString[newStringIndex] + " ", colour));
        }
    }
}
