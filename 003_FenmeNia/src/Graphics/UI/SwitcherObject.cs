/*
 * A menu control that shows a title followed by two tick-box choices, and keeps the held
 * SwitcherOption's active flag in step with which one the player picks. The position constructor
 * sizes the control from measured text and tick-box widths, then lays out two tick-box image
 * rectangles and two wider click rectangles. HandleInput sets the flag each update from a mouse
 * release or from menu keys. Draw reads the flag back to choose the tick-box frames and which
 * option name gets the selected colour.
 */
using System;
using System.Linq;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.IO;
using Microsoft.Xna.Framework.Graphics;
using AdvancedModelSystem;

namespace FenmeNia.Graphics.UI
{
    public class SwitcherObject : UIObject
    {
        /// <summary>
        /// Click area for the first choice, which sets active to true: its tick box plus the active
        /// name with three trailing spaces.
        /// </summary>
        Rectangle switcherRegion1;
        Rectangle switcherRegion2;

        /// <summary>
        /// Rectangles the tick-box textures are drawn into; the rectangle constructor leaves both
        /// at zero size.
        /// </summary>
        Rectangle switcherImageRegion1;
        Rectangle switcherImageRegion2;

        SwitcherOption switcher;

        public SwitcherObject(SwitcherOption toggle, Rectangle region)
            : base(region)
        {
            this.switcher = toggle;
            // Both click regions are the same rectangle here, so in HandleInput the second-region
            // test always matches first and a click always sets active to false.
            switcherRegion1 = switcherRegion2 = region;
        }

        /// <summary>
        /// Width is title + two tick boxes + inactive name + active name with three spaces. With
        /// widths 100, 20, 40 and 60 that is 100 + 40 + 40 + 60 = 240. Height is the larger of the
        /// tick-box height and the text height.
        /// </summary>
        public SwitcherObject(SwitcherOption switcher, Vector2 position)
            : base(new Rectangle((int)position.X,
                (int)position.Y,
                (int)ScreenManager.TextFont.MeasureString(switcher.title).X
                + ScreenManager.TickBox[0].Width * 2
                + (int)ScreenManager.TextFont.MeasureString(switcher.inactiveName).X
                + (int)ScreenManager.TextFont.MeasureString(switcher.activeName + "   ").X,
                Math.Max(ScreenManager.TickBox[0].Height, (int)ScreenManager.TextFont.MeasureString(switcher.title + switcher.activeName + switcher.inactiveName).Y)))
        {
            this.switcher = switcher;
            // The grayed-out state is copied from the option only here.
            this.isGrayedOut = switcher.isGrayedOut;

            // The first tick box starts right after the title and is centred vertically: with
            // height 24 and tick height 20 the offset is 2.
            switcherImageRegion1 = new Rectangle(
                region.X + (int)ScreenManager.TextFont.MeasureString(switcher.title).X,
                region.Y + (region.Height - ScreenManager.TickBox[0].Height) / 2,
                ScreenManager.TickBox[0].Width,
                ScreenManager.TickBox[0].Height);

            switcherRegion1 = new Rectangle(switcherImageRegion1.X,
                switcherImageRegion1.Y,
                switcherImageRegion1.Width + (int)ScreenManager.TextFont.MeasureString(switcher.activeName + "   ").X,
                switcherImageRegion1.Height);

            // The second box is placed back from the right edge by the inactive-name width plus
            // one tick width, so that name ends at region.Right. In the example this gives
            // X+240-40-20 = X+180, and the first box's text spans X+120 to X+180.
            switcherImageRegion2 = new Rectangle(
                region.Right - (int)ScreenManager.TextFont.MeasureString(switcher.inactiveName).X - ScreenManager.TickBox[0].Width,
                switcherImageRegion1.Y,
                switcherImageRegion1.Width,
                switcherImageRegion1.Height);

            switcherRegion2 = new Rectangle(switcherImageRegion2.X,
                switcherImageRegion2.Y,
                switcherImageRegion2.Width + (int)ScreenManager.TextFont.MeasureString(switcher.inactiveName).X,
                switcherImageRegion2.Height);
        }

        public override void OnLeftPressed()
        {
            if (!IsGrayedOut)
                switcher.active = true;
        }

        public override void OnRightPressed()
        {
            if (!IsGrayedOut)
                switcher.active = false;
        }

        public override void HandleInput()
        {
            if (!IsGrayedOut)
            {
                // Keyboard and pad checks run whenever this test fails, including when
                // InputState.isInputAllowed is false.
                if (InputState.isInputAllowed && Input.MouseLeft.TestSingleRelease())
                {
                    // The second region is tested first, so where the regions overlap the click
                    // selects the second choice.
                    if (IsMouseWithinRegion(switcherRegion2))
                    {
                        OnRightPressed();
                    }
                    else if (IsMouseWithinRegion(switcherRegion1))
                    {
                        OnLeftPressed();
                    }
                }
                else
                {
                    if (isHighlighted)
                    {
                        // Select toggles the flag, while left and right set it outright; only the
                        // first matching branch runs.
                        if (InputState.MenuSelect())
                        {
                            switcher.active = !switcher.active;
                        }
                        else if (InputState.TestActionSinglePress("MenuLeft") || InputState.MenuLeft())
                        {
                            OnLeftPressed();
                        }
                        else if (InputState.TestActionSinglePress("MenuRight") || InputState.MenuRight())
                        {
                            OnRightPressed();
                        }
                    }
                }
            }
        }

        public override void Draw()
        {
            Color textColor = Color.White;
            Color selectedColor = UIObject.selectedColour;

            // Every hover branch below also requires !IsGrayedOut, so a grayed control shows no
            // hover frames.
            if (IsGrayedOut)
            {
                textColor = Color.Gray;
                selectedColor = Color.Gray;
            }

            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, this.switcher.title, new Vector2(region.X, region.Y + 2), textColor, Color.Black);

            // TickBox[2] is always drawn on the chosen option. TickBox[1] is drawn on the unchosen
            // one when it is hovered or highlighted, and TickBox[0] otherwise.
            if (switcher.active)
            {
                if (!IsGrayedOut && IsMouseWithinRegion(switcherRegion1))
                {
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[2], switcherImageRegion1, textColor);
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[0], switcherImageRegion2, textColor);
                }
                else if (!IsGrayedOut && (IsMouseWithinRegion(switcherRegion2) || IsHighlighted))
                {
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[2], switcherImageRegion1, textColor);
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[1], switcherImageRegion2, textColor);
                }
                else
                {
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[2], switcherImageRegion1, textColor);
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[0], switcherImageRegion2, textColor);
                }

                // The chosen name uses selectedColor and the other name uses textColor. Each name
                // sits at its tick box's right edge, at the same Y offset of 2 as the title.
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, this.switcher.activeName,
                    new Vector2((float)switcherImageRegion1.Right, (float)region.Y + 2), selectedColor, Color.Black);
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, this.switcher.inactiveName,
                    new Vector2((float)switcherImageRegion2.Right, (float)region.Y + 2), textColor, Color.Black);
            }
            else
            {
                // Keyboard highlight puts the hover frame on the unchosen option: on the first box
                // here, and on the second box in the active branch.
                if (!IsGrayedOut && (IsMouseWithinRegion(switcherRegion1) || IsHighlighted))
                {
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[1], switcherImageRegion1, textColor);
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[2], switcherImageRegion2, textColor);
                }
                else if (!IsGrayedOut && IsMouseWithinRegion(switcherRegion2))
                {
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[0], switcherImageRegion1, textColor);
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[2], switcherImageRegion2, textColor);
                }
                else
                {
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[0], switcherImageRegion1, textColor);
                    ScreenManager.SpriteBatch.Draw(ScreenManager.TickBox[2], switcherImageRegion2, textColor);
                }

                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, this.switcher.activeName,
                    new Vector2((float)switcherImageRegion1.Right, (float)region.Y + 2), textColor, Color.Black);
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, this.switcher.inactiveName,
                    new Vector2((float)switcherImageRegion2.Right, (float)region.Y + 2), selectedColor, Color.Black);
            }
        }
    }
}
