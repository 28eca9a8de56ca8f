/*
 * Keeps a capped list of coloured text lines for a chat display, wrapped by pixel width measured
 * with ScreenManager.ButtonFont. Both add methods split their input into ChatLine objects, then
 * drop the oldest lines beyond numberOfLines. Update ages every line and removes those whose Fade
 * reports them expired. Draw renders the lines newest first.
 */
using Microsoft.Xna.Framework;
using System;
using Microsoft.Xna.Framework.Graphics;
using System.Collections.Generic;
using FenmeNia.ScreenSystem;

namespace FenmeNia.Graphics.UI
{
    public class ChatBox
    {
        List<ChatLine> lines;
        private Vector2 position;
        private int numberOfLines;
        private int width;
        private bool scrollDown;

        public ChatBox(Vector2 position, int width, int numberOfLines, bool scrollDown)
        {
            this.position = position;
            this.width = width;
            this.numberOfLines = numberOfLines;
            lines = new List<ChatLine>();
            this.scrollDown = scrollDown;
        }

        public void AddString(string messageToAdd, Color colour)
        {

            ChatLine chatLine = new ChatLine();

            string[] splitWords = messageToAdd.Split(' ');

            for (int i = 0; i < splitWords.Length; i++)
            {
                string currentWord = splitWords[i];
                // The word fits only if the line stays strictly narrower than width. Otherwise the
                // line is stored and a new one starts with the word, indented by two spaces.
                if (chatLine.LineLength + ScreenManager.ButtonFont.MeasureString(currentWord).X < width)
                    chatLine.AddWord(new ChatWord(currentWord + " ", colour));
                else
                {
                    lines.Add(chatLine);
                    chatLine = new ChatLine();
                    chatLine.AddWord(new ChatWord("  " + currentWord + " ", colour));
                }
                // The last word flushes the open line. An empty message still splits into one
                // empty word, so it adds one line.
                if (i == splitWords.Length - 1)
                    lines.Add(chatLine);
            }

            // Oldest lines sit at the front, so with numberOfLines 5 and 7 lines, indices 0 and 1
            // are removed.
            int linesToDelete = lines.Count - numberOfLines;
            if (linesToDelete > 0)
                lines.RemoveRange(0, linesToDelete); 
        }

        public void AddChatWords(List<ChatWord> words)
        { 
            ChatLine chatLine = new ChatLine();

            for (int i = 0; i < words.Count; i++)
            {
                // This uses the word's premeasured Length, including any trailing space it
                // carries. An empty list adds no line.
                if (chatLine.LineLength + words[i].Length < width)
                    chatLine.AddWord(words[i]);
                else
                {
                    lines.Add(chatLine);
                    chatLine = new ChatLine();

                    chatLine.AddWord(new ChatWord("  " + words[i].Word, words[i].Colour));
                }
                if (i == words.Count - 1)
                    lines.Add(chatLine);
            }
            
            int linesToDelete = lines.Count - numberOfLines;
            if (linesToDelete > 0)
                lines.RemoveRange(0, linesToDelete); 
        }

        public void Draw()
        {
           Vector2 currentPosition = position;
            // The newest line is drawn at position, and each older one is one line spacing above
            // it, or below it when scrollDown is set.
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                lines[i].Draw(currentPosition);

                if (!scrollDown)
                    currentPosition.Y -= ScreenManager.ButtonFont.LineSpacing;
                else
                    currentPosition.Y += ScreenManager.ButtonFont.LineSpacing;
            }
        }

        public void Update()
        {
            //Cycle through all lines in the box (back to front), and fade them slightly, until a certain age, then remove
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                // The loop walks backwards so that RemoveAt never shifts a line that is still to
                // be visited.
                if (lines[i].Fade(ScreenManager.ElapsedTime))
                    lines.RemoveAt(i);
            }
        }
    }
}
