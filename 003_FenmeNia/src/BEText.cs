using System;
using System.IO;
using System.Collections.Generic;
using System.Text;

namespace FenmeNia
{
    /// <summary>
    /// Localised strings loaded from "Content/Text/&lt;language&gt;/&lt;filename&gt;", one
    /// "key#text" entry per line.
    /// </summary>
    public class BEText
    {
        /// <summary>
        /// A missing key returns an empty string instead of throwing.
        /// </summary>
        public string this [string name]
        {
            get
            {
                string retVal = "";
                if (!dictionary.TryGetValue(name, out retVal))
                    retVal = "";
                return retVal;
            }
        }
        public static string GetLanguage()
        {
            return m_language;
        }
        /// <summary>
        /// Only affects BEText objects created afterwards, because text is read in the constructor.
        /// </summary>
        public static void SetLanguage(string lang)
        {
            m_language = lang;
        }
        /// <summary>
        /// Takes in a string from the file system 
        /// </summary>
        public BEText(string filename)
        {
            string[] list = File.ReadAllLines("Content/Text/" + m_language + "/" + filename, Encoding.UTF8);
            dictionary = new Dictionary<string, string>(list.Length);
            string[] temp = new string[2];
            string[] delim = { "#" };

            foreach (string i in list)
            {
                if (i != "")
                {
                    // Empty parts are dropped, so a line without text after '#' gives one part,
                    // and reading temp[1] then throws. A duplicate key also throws on Add.
                    temp = i.Split(delim, StringSplitOptions.RemoveEmptyEntries);
                    // Turns the two characters backslash and n written in the file into real
                    // newlines, after the cleaning, which would turn them into '?'.
                    temp[1] = CleanText(temp[1]);
                    temp[1] = temp[1].Replace("\\n", "\n");
                    dictionary.Add(temp[0], temp[1]);
                }
            }
        }
        /// <summary>
        /// Replaces control characters (below space) and characters above 255 with '?'.
        /// </summary>
        public static string CleanText(string textToClean)
        {
            StringBuilder builder = new StringBuilder(textToClean.Length);//size of the string we are working with

            for (int i = 0; i < textToClean.Length; i++)
            {
                if (textToClean[i] >= ' ' && textToClean[i] <= 255)
                {
                    builder.Append(textToClean[i]);
                }
                else
                {
                    builder.Append('?');
                }
            }
            return builder.ToString();
        }
        private Dictionary<string, string> dictionary;
        static string m_language = "E";
    }
}
