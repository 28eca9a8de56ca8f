/*
 * Shows a fixed credits list. LoadContent stacks headings and names as text items down the screen,
 * then adds one Back trigger near the bottom-left corner. Choosing Back, like any other call to
 * BackScreen, runs the base back handling and asks the parent screen manager to cut its screens
 * down to one. It then adds a new MainMenuScreen. The constructor sets static flags that every
 * BaseListMenuScreen shares, before any content loads.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;

namespace PlainSight
{
    public class CreditsScreen : BaseListMenuScreen
    {
        private TriggerObject back;

        /// <summary>
        /// logo, fadeCentre and fadeLeft are static on the base class, so these values stay in
        /// force for any list menu screen created later until something sets them again.
        /// </summary>
        public CreditsScreen()
            : base(true)
        {
            BaseListMenuScreen.logo = false;
            BaseListMenuScreen.fadeCentre = false;
            BaseListMenuScreen.fadeLeft = true;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // r walks down the screen. It starts one body-text line below the top and spans the
            // full width. Its Height is both the row height and the step added to Y after each
            // item, so Height must be set for the next item's font before that item is added.
            Rectangle r = new Rectangle(0, ScreenManager.TextFont.LineSpacing, ScreenManager.ScreenWidth, ScreenManager.HudFont.LineSpacing);
            menuItems.Add(new TextObject("Studio Nine", r, ScreenManager.HudFont, false, false));
            r.Y += r.Height;
            r.Height = ScreenManager.ButtonFont.LineSpacing;
            menuItems.Add(new TextObject("Alan Porter", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Mary Holt", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Peter Grant", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Simon Reed", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Tom Fielding", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Oliver Marsh", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Daniel Hart", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Henry Walker", r, ScreenManager.ButtonFont, false, false));
            // Tripling the step leaves a gap before the next heading. With a 20-pixel button line,
            // the heading starts 60 pixels below the last name's top, so 40 pixels stay empty.
            r.Y += r.Height * 3;

            // Headings use HudFont, so Height switches to its line spacing here and back to
            // ButtonFont before the names.
            r.Height = ScreenManager.HudFont.LineSpacing;
            menuItems.Add(new TextObject("Former Crew", r, ScreenManager.HudFont, false, false));
            r.Y += r.Height;

            r.Height = ScreenManager.ButtonFont.LineSpacing;
            menuItems.Add(new TextObject("Paul Dean", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Kevin Shaw", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Ian Moore", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Ryan Cole", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Mark Lewis", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height * 3;

            r.Height = ScreenManager.HudFont.LineSpacing;
            menuItems.Add(new TextObject("Others", r, ScreenManager.HudFont, false, false));
            r.Y += r.Height;

            r.Height = ScreenManager.ButtonFont.LineSpacing;
            menuItems.Add(new TextObject("Sound Crew", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Neil Burton", r, ScreenManager.ButtonFont, false, false));
            r.Y += r.Height;

            menuItems.Add(new TextObject("Victor Hale", r, ScreenManager.ButtonFont, false, false));


            // The Back trigger sits 5 pixels from the left edge and one and a half body-text lines
            // above the bottom.
            Vector2 drawPoint = new Vector2(5f, ScreenManager.ScreenHeight - ScreenManager.TextFont.LineSpacing*1.5f);
            back = new TriggerObject(Global.m_UIText["Back"], drawPoint, ButtonTypes.Normal);
            back.triggerFired += new EventHandler(Back);
            menuItems.Add(back);

        }

        private void Back(object sender, EventArgs e)
        {
            BackScreen();
        }

        /// <summary>
        /// The base handling runs first, then the screen count is cut to one, and only after that
        /// is the new main menu added.
        /// </summary>
        public override void BackScreen()
        {
            base.BackScreen();
            base.ParentScreenManager.RemoveScreensToCount(1, true);
            base.ParentScreenManager.AddScreen(new MainMenuScreen());
        }
    }
}
