/*
 * Hands out random, non-repeating bot names loaded from a UTF-8 text file for the current
 * language, one name per line, each returned with "BOT" appended. The first GetName loads the list
 * if needed, and each name picked is marked in a parallel array so it is not picked again.
 */
using System.IO;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;

namespace PlainSight
{
    public static class BotNamer
    {
        static string[] m_names;
        static bool[] used;

        /// <summary>
        /// Reads Content/Text/&lt;language&gt;/names.txt and creates a fresh, all-false used array
        /// of the same length, so every name becomes available again.
        /// </summary>
        public static void LoadNames()
        {
            string language = BEText.GetLanguage();
            m_names = File.ReadAllLines("Content/Text/" + language + "/names.txt", Encoding.UTF8);
            used = new bool[m_names.Length];
        }

        public static string GetName()
        {
            if( m_names == null ) LoadNames();

            // Picks random indices until it finds one whose used flag is still false.
            int index = FastRandom.Instance.Next(m_names.Length);
            while (used[index])
                index = FastRandom.Instance.Next(m_names.Length);

            used[index] = true;

            // A line "Rex" is returned as "RexBOT".
            return m_names[index]+"BOT";
        }

        public static void UnloadNames()
        {
            // With m_names null, the next GetName reloads the file, and that load replaces used
            // with a new all-false array.
            m_names = null;
            if(used!=null)
                used.Initialize();
        }
    }
}
