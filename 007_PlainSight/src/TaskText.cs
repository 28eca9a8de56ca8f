/*
 * Holds one line of tutorial task text and animates it through a fade state machine. Enter starts
 * a fade-in from Off, Update moves the alpha in Colour.W each frame by elapsed time, and Exit
 * starts a fade-out. Highlight, which needs the constructor's flag, drains green and blue so the
 * text turns red and then fades out. Setting Body word-wraps the text to the screen width with the
 * title font and records the wrapped size in region.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    public class TaskText
    {
        public Vector4 Colour;
        private Rectangle region;
        string body;

        public string Body
        {
            get
            {
                return body;
            }
            set
            {
                body = value;
                // The wrap rewrites body with inserted newlines, so text must go through this
                // setter for region to match it.
                WrapString();
            }
        }
        
        public TTState State;
        bool highlights;
        public bool Highlights
        {
            get { return highlights; }
        }
        /// <summary>
        /// Alpha change per second: a full fade from 0 to 1 takes about 1 / 1.7 ≈ 0.59 seconds.
        /// </summary>
        private const float fadeSpd = 1.7f;
        public bool Ending;

        public UILayer.TextAlignment Alignment{get;set;}

        public TaskText(bool highlights)
        {
            Colour = new Vector4(1f, 1f, 1f, 0f);
            body = "";
            region = new Rectangle();
            State = TTState.Off;
            this.highlights = highlights;
            Ending = false;
            Alignment = UILayer.TextAlignment.Top;
        }
        public void Update()
        {
            // An empty body forces Off from any state, including mid-fade.
            if (Body == "")
                State = TTState.Off;
            switch (State)
            {
                case TTState.FadeIn:
                    // Alpha can overshoot for one frame. For example, with W = 0.98 and 0.016 s
                    // elapsed, W becomes about 1.007, and the next Update clamps it to 1 and
                    // switches to Normal.
                    if (Colour.W < 1)
                        Colour.W = (Colour.W + fadeSpd *
                        FenmeNia.ScreenSystem.ScreenManager.ElapsedTime);
                    else
                    {
                        Colour.W = 1;
                        State = TTState.Normal;
                    }
                    break;
                case TTState.FadeOut:
                    if (Colour.W > 0)
                        Colour.W = (Colour.W - fadeSpd *
                        FenmeNia.ScreenSystem.ScreenManager.ElapsedTime);
                    else
                    {
                        Colour.W = 0;
                        State = TTState.Off;
                    }
                    break;
                case TTState.Normal:
                    Colour.W = 1f;
                    break;
                case TTState.Off:
                    Colour.W = 0f;
                    break;
                // Green and blue fall from 1 at fadeSpd while alpha stays full, leaving pure red
                // after about 0.59 s. Exit then starts the fade-out.
                case TTState.Highlight:
                    if (Colour.Y > 0)
                    {
                        Colour.Y = (Colour.Y - fadeSpd *
                        FenmeNia.ScreenSystem.ScreenManager.ElapsedTime);
                        Colour.Z = (Colour.Z - fadeSpd *
                        FenmeNia.ScreenSystem.ScreenManager.ElapsedTime);
                        Colour.W = 1f;
                    }
                    else
                    {
                        Exit();
                    }
                    break;
            }
        }
        public void Enter()
        {
            if (State == TTState.Off)
            {
                // Resetting the whole colour clears any red tint left by an earlier highlight.
                Colour = new Vector4(1f, 1f, 1f, 0f);
                State = TTState.FadeIn;
            }
        }
        public void Exit()
        {
            // Calls made during FadeIn or Off are ignored, so a line still fading in will not
            // start fading out.
            if (State == TTState.Normal || State == TTState.Highlight)
            {
                State = TTState.FadeOut;
            }
        }
        internal void Highlight()
        {
            // A highlight starts only once the text is fully visible in Normal.
            if(Highlights && State == TTState.Normal)
                State = TTState.Highlight;
        }

        public void Draw()
        {
        }

        private void WrapString()
        {
            // Splitting on single spaces turns each extra space into an empty word of zero width.
            string[] words = body.Split(' ');
            body = "";
            region.Height = FenmeNia.ScreenSystem.ScreenManager.TitleFont.LineSpacing;
            int width = 0; //biggest width
            int current_width = 0;
            int word_width = 0;
            int space_width = (int)FenmeNia.ScreenSystem.ScreenManager.TitleFont.MeasureString(" ").X;

            foreach (string word in words)
            {
                word_width = (int)FenmeNia.ScreenSystem.ScreenManager.TitleFont.MeasureString(word).X;
                if (current_width > 0)
                {
                    // A word moves to a new line when the line plus a space plus the word would
                    // exceed the screen width. For example, with a screen of 800, a line of 700, a
                    // space of 10 and a word of 120, 830 > 800, so the word starts a new line with
                    // a width of 120. A single word wider than the screen is never split.
                    if (current_width+space_width+word_width > FenmeNia.ScreenSystem.ScreenManager.ScreenWidth)
                    {
                        region.Height += FenmeNia.ScreenSystem.ScreenManager.TitleFont.LineSpacing;
                        body += "\n";
                        current_width = word_width;
                    }
                    else
                    {
                        body += " ";
                        current_width += space_width + word_width;
                    }
                    body += word;
                    if (current_width > width)
                        width = current_width;
                }
                else
                {
                    // The first word only starts the running width and gets no leading space.
                    current_width = word_width;
                    body += word;
                }
            }
            // The width is that of the widest wrapped line measured.
            region.Width = width;
        }

        public enum TTState
        {
            FadeIn,
            Normal,
            FadeOut,
            Off,
            Highlight
        }
    }
}
