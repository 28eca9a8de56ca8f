/*
 * Builds a graphics settings tab. It edits option objects made from the toggles and switcher in
 * Global.devData, and SaveChanges writes their values back. The constructor wraps each stored
 * setting. LoadContentToConstraints lays out the controls row by row inside the given region and
 * builds a resolution index over either the standard or the widescreen display-mode list. Flipping
 * widescreen rebuilds that index and its selector against the other list. Draw2D reads the
 * selected mode from whichever list is active to print its size and refresh rate. When opened in
 * game, the widescreen, resolution and quality controls are grayed out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

using FenmeNia;

using FenmeNia.ScreenSystem;
using FenmeNia.Graphics;
using FenmeNia.IO;
using FenmeNia.Graphics.UI;

namespace PlainSight
{
    public class GraphicsOptionsTab : FenmeNia.ScreenSystem.TabScreen
    {
        #region Field region

        /// <summary>
        /// Position into Global.displayModes or Global.displayModesWide, chosen by the widescreen
        /// flag; replaced with a new object whenever widescreen is toggled.
        /// </summary>
        CollectionIndex resolutionIndex;
        ToggleOption fullScreen;
        ToggleOption wideScreen;
        ToggleOption antiAliasing;
        ToggleOption vsync;
        ToggleOption bloom;
        ToggleOption ui;
        ToggleOption hints;
        SwitcherOption gfxQuality;

        SwitcherObject m_gfxSwitcher;

        /// <summary>
        /// Added last to menuItems, which ToggleWidescreen relies on when it swaps in a rebuilt
        /// selector.
        /// </summary>
        IndexSelectorObject resolutionSelector;
        #endregion

        #region Constructor region

        bool m_inGame;

        public GraphicsOptionsTab(ContentManager content, bool inGame)
            : base(content)
        {
            BlockUpdate = false;
            m_inGame = inGame;
            fullScreen = new ToggleOption(Global.devData.fullScreen);
            wideScreen = new ToggleOption(Global.devData.wideScreen);
            antiAliasing = new ToggleOption(Global.devData.antiAliasing);
            vsync = new ToggleOption(Global.devData.vsync);
            bloom = new ToggleOption(Global.devData.bloom);
            ui = new ToggleOption(Global.devData.displayUI);
            gfxQuality = new SwitcherOption(Global.devData.gfxQuality);

            hints = new ToggleOption(Global.devData.hints);
        }

        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();
            // Starts at the saved resolution's position in the list matching the stored widescreen
            // flag, with the maximum set to that list's count minus one.
            resolutionIndex = new CollectionIndex(Global.devData.wideScreen.active ? FindIndex(Global.displayModesWide, Global.devData.currentResolution) : FindIndex(Global.displayModes, Global.devData.currentResolution), Global.devData.wideScreen.active ? Global.displayModesWide.Count - 1 : Global.displayModes.Count - 1);

            Vector2 position = new Vector2(region.Left + 10, region.Top + 40);
            menuItems.Add(new ToggleObject(fullScreen, position));
            // Moves to a second column: the first item's width plus one and a half line spacings.
            // The matching subtraction returns to the left column before the next row.
            position.X += (menuItems[0].Region.Width + ScreenManager.TextFont.LineSpacing * 1.5f);
            menuItems.Add(new ToggleObject(wideScreen, position));
            ((ToggleObject)menuItems[menuItems.Count - 1]).triggerFired += new EventHandler(ToggleWidescreen);
            position.X -= (menuItems[0].Region.Width + ScreenManager.TextFont.LineSpacing * 1.5f);
            position.Y += ScreenManager.TextFont.LineSpacing;

            menuItems.Add(new ToggleObject(bloom, position));
            position.X += (menuItems[0].Region.Width + ScreenManager.TextFont.LineSpacing * 1.5f);
            menuItems.Add(new ToggleObject(vsync, position));
            position.X -= (menuItems[0].Region.Width + ScreenManager.TextFont.LineSpacing * 1.5f);
            position.Y += ScreenManager.TextFont.LineSpacing;

            menuItems.Add(new ToggleObject(ui, position));
            position.X += (menuItems[0].Region.Width + ScreenManager.TextFont.LineSpacing * 1.5f);
            position.X -= (menuItems[0].Region.Width + ScreenManager.TextFont.LineSpacing * 1.5f);
            position.Y += ScreenManager.TextFont.LineSpacing;
            position.Y += ScreenManager.TextFont.LineSpacing;
            m_gfxSwitcher = new SwitcherObject(gfxQuality, position);
            menuItems.Add(m_gfxSwitcher);
            position.Y += ScreenManager.TextFont.LineSpacing;
            // The selector sits right of the localized "Resolution: " label. Its width fits the
            // sample "0000 x 0000 00Hz" plus two arrow images, and its height is the larger of
            // that text's height and the arrow's.
            resolutionSelector = new IndexSelectorObject(resolutionIndex, new Rectangle((int)position.X + (int)ScreenManager.TextFont.MeasureString(Global.m_UIText["Resolution"] + ": ").X, (int)position.Y, (int)ScreenManager.TextFont.MeasureString("0000 x 0000 00Hz").X + ScreenManager.SelectorArrow[0].Width * 2, (int)Math.Max(ScreenManager.TextFont.MeasureString("0000 x 0000 00Hz").Y, ScreenManager.SelectorArrow[0].Height)),false);
            menuItems.Add(resolutionSelector);

            // Blocks the settings tied to the display mode while a game is running.
            if (m_inGame)
            {
                wideScreen.isGrayedOut = true;
                resolutionSelector.IsGrayedOut = true;
                m_gfxSwitcher.IsGrayedOut = true;
            }
        }

        #endregion

        #region Method region

        void Confirm(object sender, EventArgs e)
        {
            ParentScreenManager.ChangeDisplay();
            DevMenuState.SaveVariables();
        }

        /// <summary>
        /// Linear search using ==. Returns 0 when the resolution is absent or the list is empty, so
        /// an unmatched saved mode shows as the first entry.
        /// </summary>
        int FindIndex(List<Resolution> resolutions, Resolution resolution)
        {
            for (int i = 0; i < resolutions.Count; i++)
                if (resolutions[i] == resolution)
                    return i;
            return 0;
        }

        void ToggleWidescreen(object sender, EventArgs e)
        {
            // Keeps the old index so the choice carries over, clamped to the new list's maximum.
            int temp = resolutionIndex.index;
            resolutionIndex = new CollectionIndex(0, wideScreen.active ? Global.displayModesWide.Count - 1 : Global.displayModes.Count - 1);
            // Example: index 7 in a ten-mode list, switching to a four-mode wide list, gives a
            // maximum of 3, so the index becomes 3.
            resolutionIndex.index = Math.Min(temp, resolutionIndex.maxIndex);
            Vector2 pos = resolutionSelector.Position;
            // The selector is rebuilt at the same position so it points at the new index object.
            resolutionSelector = new IndexSelectorObject(resolutionIndex, new Rectangle((int)pos.X, (int)pos.Y,
            (int)ScreenManager.TextFont.MeasureString("0000 x 0000 00Hz").X + ScreenManager.SelectorArrow[0].Width * 2, (int)Math.Max(ScreenManager.TextFont.MeasureString("0000 x 0000 00Hz").Y, ScreenManager.SelectorArrow[0].Height)),false);
            // Overwrites the last menu item, which holds only as long as the selector stays last.
            menuItems[menuItems.Count - 1] = resolutionSelector;
        }
        #endregion

        #region Update and Draw

        public override void Draw3D()
        {
        }

        public override void Draw2D()
        {
            base.Draw2D();

            // Uses the tab's unsaved widescreen toggle, so the text follows the list that
            // resolutionIndex was built over.
            string width = wideScreen.active ? Global.displayModesWide[resolutionIndex.index].Width.ToString() : Global.displayModes[resolutionIndex.index].Width.ToString();
            string height = wideScreen.active ? Global.displayModesWide[resolutionIndex.index].Height.ToString() : Global.displayModes[resolutionIndex.index].Height.ToString();
            string refreshRate = wideScreen.active ? Global.displayModesWide[resolutionIndex.index].RefreshRate.ToString() : Global.displayModes[resolutionIndex.index].RefreshRate.ToString();
            string currentResText = width + " x " + height + " " + refreshRate + "Hz";
            Color color = Color.White;

            if (resolutionSelector.IsGrayedOut)
                color = Color.Gray;

            // The label's x position is the selector's x minus the width of "Resolution: ".
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, Global.m_UIText["Resolution"] + ": ",
                new Vector2(resolutionSelector.Position.X - ScreenManager.TextFont.MeasureString("Resolution: ").X, resolutionSelector.Position.Y), color, Color.Black);

            // Centers the mode text in the selector region, offsetting x by (region width − text
            // width) / 2 and y likewise.
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, currentResText,
                new Vector2(resolutionSelector.Position.X + (resolutionSelector.Region.Width - ScreenManager.TextFont.MeasureString(currentResText).X) / 2, resolutionSelector.Position.Y +
                (resolutionSelector.Region.Height - ScreenManager.TextFont.MeasureString(currentResText).Y) / 2), color, Color.Black);
        }
        #endregion

        /// <summary>
        /// Copies the tab's choices into Global.devData. Anti-aliasing and hints are written as
        /// false whatever their toggles hold.
        /// </summary>
        public override void SaveChanges()
        {
            // Graphics
            Global.devData.fullScreen.active = fullScreen.active;
            Global.devData.wideScreen.active = wideScreen.active;
            Global.devData.antiAliasing.active = false;
            Global.devData.vsync.active = vsync.active;
            Global.devData.bloom.active = bloom.active;
            Global.devData.displayUI.active = ui.active;
            Global.devData.hints.active = false;
            Global.devData.gfxQuality.active = gfxQuality.active;

            // Stores the mode at the current index from the list matching the chosen widescreen
            // setting.
            Global.devData.currentResolution = (wideScreen.active ? Global.displayModesWide[resolutionIndex.index] : Global.displayModes[resolutionIndex.index]);
        }
    }
}
