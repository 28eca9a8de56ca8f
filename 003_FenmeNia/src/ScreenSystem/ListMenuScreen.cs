/*
 * Runs a vertical menu screen that draws its titles and enabled items each frame. On each input
 * frame, back goes to BackScreen, up or down steps the highlight with a repeat delay while held,
 * and a mouse change highlights the enabled item under the cursor. Every enabled item then handles
 * its own input. Subclasses fill menuItems and menuTitles and override BackScreen, and
 * UnloadContent empties both lists.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;

namespace FenmeNia.ScreenSystem
{
    /// <summary>
    /// A menu of UIObjects under titles. Up/down (or the mouse) move the highlight over the
    /// enabled items, back calls BackScreen, and every enabled item handles its own input.
    /// </summary>
    public class ListMenuScreen : GameScreen
    {
        /// <summary>
        /// Seconds between repeated steps while a direction stays held; one value shared by all
        /// menus.
        /// </summary>
        public static float menuScrollDelay = 0.2f;

        public List<UIObject> menuItems = new List<UIObject>();
        public List<TextObject> menuTitles = new List<TextObject>();
        public Vector2 startPos;
        public int selectedItem;
        protected float delayCount;

        public ListMenuScreen(bool hasFocus)
            : base(hasFocus)
        {
            m_visibleMouse = true;
        }

        public override void LoadContent()
        {
            // Vector2.Zero counts as unset and gets 10% of the screen size, so 1280x720 gives
            // (128, 72).
            if (startPos == Vector2.Zero)
                startPos = new Vector2(ScreenManager.ScreenWidth, ScreenManager.ScreenHeight) * 0.1f;
            base.LoadContent();
        }

        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
            menuItems.Clear();
            menuTitles.Clear();
            selectedItem = 0;
        }

        public virtual void BackScreen()
        {
        }

        /// <summary>
        /// Moves the highlight to the previous (direction true) or next enabled item; a held input
        /// repeats every menuScrollDelay seconds.
        /// </summary>
        protected virtual void ScrollMenuItems(bool direction)
        {
            // A fresh press (isInputReceived clear) moves at once. While the flag stays set, frame
            // times add up and the move waits until they reach menuScrollDelay, which is about 12
            // frames at 60 fps for 0.2 s.
            if (InputState.isInputReceived && (delayCount += ScreenManager.ElapsedTime) < menuScrollDelay)
                return;
            delayCount = 0f;
            InputState.isInputReceived = true;
            // Stepping by Count - 1 modulo Count is a step back, so with 5 items, stepping from 0
            // gives 4. The loop skips disabled items, and with none enabled it returns to where it
            // began after Count steps.
            int move = direction ? menuItems.Count - 1 : 1;
            for (int n = 0; n < menuItems.Count; n++)
            {
                selectedItem = (selectedItem + move) % menuItems.Count;
                if (menuItems[selectedItem].IsEnabled)
                    break;
            }
            Select(selectedItem);
            if (Global.devData.soundEffects.active)
                ScreenManager.soundBank.PlayCue("fe_down");
        }

        void Select(int index)
        {
            foreach (UIObject item in menuItems)
                item.IsHighlighted = false;
            selectedItem = index;
            menuItems[index].IsHighlighted = true;
        }

        public override void HandleInput()
        {
            InputState.SetIsInputReceived();
            if (InputState.MenuBack(0))
            {
                BackScreen();
                return;
            }
            if (menuItems.Count > 0)
            {
                // The list may have shrunk since the last frame, so the index is pulled into range
                // before anything indexes with it.
                selectedItem = MathHelper.Clamp(selectedItem, 0, menuItems.Count - 1);
                if (InputState.MenuUp(0) || InputState.keyState.IsKeyDown(Keys.Up))
                    ScrollMenuItems(true);
                else if (InputState.MenuDown(0) || InputState.keyState.IsKeyDown(Keys.Down))
                    ScrollMenuItems(false);
                else if (InputState.MouseStateChanged)
                {
                    for (int i = 0; i < menuItems.Count; i++)
                        if (menuItems[i].IsEnabled && !menuItems[i].IsHighlighted && menuItems[i].IsMouseWithinRegion(menuItems[i].Region))
                            Select(i);
                }
            }
            // A handler may change the menu, so the items of this frame are walked from a copy.
            foreach (UIObject item in menuItems.ToArray())
                if (item.IsEnabled)
                    item.HandleInput();
        }

        public override void Draw2D()
        {
            foreach (TextObject title in menuTitles)
                title.Draw();
            foreach (UIObject item in menuItems)
                if (item.IsEnabled)
                    item.Draw();
        }
    }
}
