/*
 * Builds an options menu with a graphics tab on page 0 and a sound tab on page 1, sharing one
 * region. Buttons switch the page, open the key map, save, go back and, during a match, leave it.
 * The in-game flag is passed to both tabs and to the key map screen.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.IO;

namespace PlainSight
{
    /// <summary>
    /// Graphics and sound tabs and the way to the key map. Save writes the tabs back, applies the
    /// display and stores the settings; in a match the screen also leaves the match.
    /// </summary>
    public class OptionsScreen : TabMenuScreen
    {
        bool m_inGame;

        public OptionsScreen(bool inGame)
        {
            m_inGame = inGame;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            LayOut(Global.m_UIText["Options"]);
            AddTab(new GraphicsOptionsTab(ContentManager, m_inGame), m_region, 0);
            AddTab(new SoundOptionsTab(ContentManager, m_inGame), m_region, 1);

            Vector2 position = m_topButtons;
            AddButton(Global.m_UIText["Graphics"], ref position, delegate { ShowPage(0); });
            AddButton(Global.m_UIText["Sound"], ref position, delegate { ShowPage(1); });
            AddButton(Global.m_UIText["KeyMapping"], ref position, KeyMap);
            position = m_bottomButtons;
            AddButton(Global.m_UIText["Save"], ref position, Save);
            AddButton(Global.m_UIText["Back"], ref position, Back);
            if (m_inGame)
                AddButton(Global.m_UIText["LeaveGame"], ref position, delegate { GameplayScreen.Instance.Quit(false); });
            // Only the graphics tab is laid out now; the sound tab loads when it is first shown,
            // and only loaded tabs are saved.
            ShowPage(0);
        }

        public void Save(object sender, EventArgs e)
        {
            SaveTabs();
            ParentScreenManager.ChangeDisplay();
            DevMenuState.SaveVariables();
            BackScreen();
        }

        void KeyMap(object sender, EventArgs e)
        {
            // This screen is removed before the key map screen is added, so the key map takes its
            // place.
            ParentScreenManager.RemoveScreen(this, true);
            ParentScreenManager.AddScreen(new KeyMapScreen(m_inGame));
        }

        public override void BackScreen()
        {
            // In a match only this screen is removed, leaving what lies under it; from the menus,
            // Back goes to a new main menu.
            if (m_inGame)
                ParentScreenManager.RemoveScreen(this, true);
            else
                base.BackScreen();
        }
    }
}
