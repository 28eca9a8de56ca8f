/*
 * Shows a license agreement that the player must accept before the game goes on. Text from a
 * per-language file is word-wrapped to the width between the two buttons and stored as rows. The
 * rows are shown a page at a time in a fixed block of slots at the front of menuItems. topRow
 * holds the first shown row: ScrollMenuItems pages it with MoveUp and MoveDown, and Update copies
 * rows from that index into the slots each frame. Accepting saves the choice and hands over to the
 * background and splash screens, while cancelling goes back and exits the game.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// End User License Agreement screen.
    /// </summary>
    public class EULA : BaseListMenuScreen
    {
        #region Fields

        TriggerObject accept, cancel;
        TableRowObject[] rows;
        /// <summary>
        /// Index of the first file row shown; it is shared with the scroll selector and is kept
        /// between 0 and rows.Length - visibleRowCount by the paging methods.
        /// </summary>
        CollectionIndex topRow;
        /// <summary>
        /// The first visibleRowCount entries of menuItems are the text slots, so the selector and
        /// buttons sit at the indexes from this count upward.
        /// </summary>
        int visibleRowCount;

        #endregion

        #region Constructor

        public EULA() : base(true)
        {
            logo = false;
            fadeCentre = false;
            fadeLeft = true;
        }

        #endregion

        #region Methods

        /// <summary>
        /// Loads graphics content.
        /// </summary>
        public override void LoadContent()
        {
            int width, height;
            Vector2 adjustForBackImage;

            //find the resolution and set hud locations and adjust text size based on that.
            if (ScreenManager.ScreenHeight < 800)
            {
                // Screens under 800 pixels high use the 1280x800 layout and its back-image offset;
                // taller screens use the 1920x1200 layout.
                width = 1280;
                height = 800;
                adjustForBackImage = new Vector2(233f, 253f);
            }
            else
            {
                width = 1920;
                height = 1200;
                adjustForBackImage = new Vector2(350f, 380f);
            }

            // Centres the layout on screen, with X clamped to at least -220. For a 1024x768
            // screen: X = max(-220, -128) + 233 = 105 and Y = -16 + 253 = 237.
            startPos = new Vector2(MathHelper.Max(-220f, (ScreenManager.ScreenWidth - width) / 2), (ScreenManager.ScreenHeight - height) / 2) + adjustForBackImage;

            base.LoadContent();

            Vector2 startPosLower = startPos;

            startPosLower.X = startPos.X;
            // Puts the buttons two text lines above the bottom of the screen.
            startPosLower.Y = ScreenManager.ScreenHeight - ScreenManager.TextFont.LineSpacing * 2;

            //setup buttons
            accept = new TriggerObject("I Accept", startPosLower, ButtonTypes.Normal);
            accept.triggerFired += new EventHandler(Accept);
            
            // Places cancel so that its right edge mirrors accept's left margin. Its width is
            // estimated as two default button images plus the measured label.
            startPosLower.X = ScreenManager.ScreenWidth - startPos.X - ((ScreenManager.ButtonDefault[0].Width * 2) + (int)ScreenManager.ButtonFont.MeasureString(Global.m_UIText["Cancel"]).X);
            cancel = new TriggerObject(Global.m_UIText["Cancel"], startPosLower, ButtonTypes.Normal);
            cancel.triggerFired += new EventHandler(Cancel);

            //size of text area
            int parentWidth = cancel.Region.Right - accept.Region.Left;

            // The title spans the full text width, from accept's left edge to cancel's right edge.
            TextObject title = new TextObject("End User License Agreement", new Rectangle((int)startPos.X, ScreenManager.TitleFont.LineSpacing, parentWidth, (int)ScreenManager.TitleFont.MeasureString("End User License Agreement").Y), ScreenManager.TitleFont);
            menuTitles.Add(title);

            // Row height is the measured height of "M".
            int lineSpace = (int)ScreenManager.TextFont.MeasureString("M").Y;
            int parentHeight = accept.Region.Top - title.Region.Bottom;

            // Integer division drops any partial row: a 500-pixel area with 24-pixel rows gives 20
            // slots.
            visibleRowCount = parentHeight / lineSpace;

            //load in text
            string[] file = File.ReadAllLines("Content/Text/" + BEText.GetLanguage() + "/eula.txt", Encoding.UTF8);

            //cut into lines and display
            List<string> finalLines = new List<string>();

            //wrap lines if they are too long
            string currentLine = "";
            // Greedy word wrap. Every source line ends a row, and an empty source line becomes a
            // single blank row.
            foreach (string fullLine in file)
            {
                string[] words = fullLine.Split(' ');

                for (int x = 0; x < words.Length; x++)
                {
                    string word = words[x];

                    // Only the text without the next trailing space is measured. A word wider than
                    // the area by itself is still placed whole at the start of a new row, so words
                    // are never split.
                    if (ScreenManager.TextFont.MeasureString(currentLine + word).X < parentWidth)
                    {
                        currentLine += word + " ";
                    }
                    else
                    {
                        finalLines.Add(currentLine);
                        currentLine = word + " ";
                    }

                    // The last word of a source line flushes the pending text, so paragraphs do
                    // not run together.
                    if (x == words.Length - 1)
                    {
                        //end of words reached
                        finalLines.Add(currentLine);
                        currentLine = "";
                    }
                }
            }

            //add finished rows
            rows = new TableRowObject[finalLines.Count];

            for (int i = 0; i < finalLines.Count; i++)
            {
                // RowNumber starts as the file index, and Update later reassigns it to the slot
                // the row occupies.
                rows[i] = new TableRowObject(new UIObject[] { title }, new string[] { finalLines[i] }, i, visibleRowCount, false, ScreenManager.TextFont);
            }

            //show initial
            for (int i = 0; i < visibleRowCount; i++)
            {
                // A file shorter than the visible area gets empty slots, as Update fills them.
                menuItems.Add(i < rows.Length ? rows[i] : new TextObject("", new Rectangle(0, 0, 0, 0), false));
                // Slots start disabled; Update enables the ones holding real rows.
                menuItems[i].IsEnabled = false;
            }

            //show scroll
            topRow = new CollectionIndex(0, rows.Length - visibleRowCount);
            // The scroll indicator sits at the title's right edge, has the height of the text area
            // and reads topRow.
            menuItems.Add(new IndexSelectorObject(topRow, new Rectangle(title.Region.Right, title.Region.Bottom, ScreenManager.SelectorArrow[0].Height, parentHeight), true));

            //add clickable
            menuItems.Add(accept);
            // The buttons are added after the selector, so they are the last entries in menuItems.
            menuItems.Add(cancel);
        }

        /// <summary>
        /// Sets and saves the acceptance flag before switching screens. The new screens are added
        /// before this screen is removed.
        /// </summary>
        void Accept(object sender, EventArgs e)
        {
            if (Global.devData.soundEffects.active)
                ScreenManager.soundBank.PlayCue("fe_select");

            Global.devData.acceptedEULA = true;
            DevMenuState.SaveVariables();

            ParentScreenManager.AddScreen(new BackgroundScreen());
            ParentScreenManager.AddScreen(new SplashScreen());
            ParentScreenManager.RemoveScreen(this, true);
        }

        /// <summary>
        /// BackScreen is overridden below, so cancelling closes the game.
        /// </summary>
        void Cancel(object sender, EventArgs e)
        {
            BackScreen();
        }

        /// <summary>
        /// Pages up by a full screen and clamps to 0. With 20 visible rows, index 25 becomes 5, and
        /// index 15 becomes 0.
        /// </summary>
        private void MoveUp()
        {
            //we are not at the top of menu items already
            if (topRow.index != 0)
            {
                //could go up by one whole "row"
                if (topRow.index > visibleRowCount)
                {
                    topRow.index -= visibleRowCount;
                }
                //move to top
                else
                {
                    topRow.index = 0;
                }
            }
        }

        /// <summary>
        /// Move down in list to next activeRow
        /// </summary>
        private void MoveDown()
        {
            //not at bottom already
            if (topRow.index + visibleRowCount < rows.Length)
            {
                //can skip,
                if (topRow.index + visibleRowCount < rows.Length - visibleRowCount)
                {
                    topRow.index += visibleRowCount;
                }
                //go to bottom
                else
                {
                    topRow.index = rows.Length - visibleRowCount;
                }
            }
        }

        /// <summary>
        /// Exits the whole game after the base has closed this screen.
        /// </summary>
        public override void BackScreen()
        {
            base.BackScreen();
            ParentScreenManager.Game.Exit();
        }

        /// <summary>
        /// Updates the currently highlighted item.
        /// </summary>
        /// <param name="direction">Enumeration indicating the direction to scroll.</param>
        protected override void ScrollMenuItems(bool direction)
        {
            int move;

            // Here true means up. Adding Count - 1 modulo Count steps back one item, and adding 1
            // steps forward.
            if (direction)
                move = menuItems.Count - 1;
            else
                move = 1;

            // A fresh press acts at once; a held input repeats only after menuScrollDelay has
            // built up.
            if (!InputState.isInputReceived)
            {
                //enough rows
                if (!direction && (topRow.index < rows.Length - visibleRowCount))
                {
                    MoveDown();
                }
                else if (direction && topRow.index > 0)
                {
                    MoveUp();
                }
                else
                {
                    menuItems[selectedItem].IsHighlighted = false;

                    do
                    {
                        // Steps past disabled entries, such as empty slots, until it reaches an
                        // enabled item.
                        selectedItem = (selectedItem + move) % menuItems.Count;
                    }
                    while (!menuItems[selectedItem].IsEnabled);

                    menuItems[selectedItem].IsHighlighted = true;

                    if (Global.devData.soundEffects.active)
                        ScreenManager.soundBank.PlayCue("fe_down");
                }
                InputState.isInputReceived = true;
            }
            else
            {
                if ((delayCount += ScreenManager.ElapsedTime) >= ListMenuScreen.menuScrollDelay)
                {
                    //enough rows
                    if (!direction && topRow.index < rows.Length - visibleRowCount)
                    {
                        MoveDown();
                    }
                    else if (direction && topRow.index > 0)
                    {
                        MoveUp();
                    }
                    else
                    {
                        menuItems[selectedItem].IsHighlighted = false;

                        do
                        {
                            selectedItem = (selectedItem + move) % menuItems.Count;
                        }
                        while (!menuItems[selectedItem].IsEnabled);

                        menuItems[selectedItem].IsHighlighted = true;

                        delayCount = 0f;

                        if (Global.devData.soundEffects.active)
                            ScreenManager.soundBank.PlayCue("fe_down");
                    }
                    
                }
            }
        }

        /// <summary>
        /// Updates the items shown in the visible rows.
        /// </summary>
        public override void Update()
        {
            //let base do normal stuff
            base.Update();

            // The slot block is refilled every frame from topRow, so paging takes effect on the
            // next Update.
            for (int i = 0; i < visibleRowCount; i++)
            {
                if (topRow.index + i < rows.Length)
                {
                    // The row is renumbered to its slot so that it draws in that slot's position.
                    rows[topRow.index + i].RowNumber = i;
                    menuItems[i] = rows[topRow.index + i];
                    menuItems[i].IsEnabled = true;
                }
                else
                {
                    // Slots past the end of the text get an empty, disabled placeholder.
                    menuItems[i] = new TextObject("", new Rectangle(0, 0, 0, 0), false);
                    menuItems[i].IsEnabled = false;
                }
            }
        }

        public override void Draw3D()
        {
        }

        public override void Draw2D()
        {
            // Clears to black before the base draws the UI, because Draw3D draws nothing.
            GameScreen.GraphicsDevice.Clear(Color.Black);
            base.Draw2D();
        }

        #endregion
    }
}
