/*
 * Builds the main menu as a column of entries between a top cap and a bottom cap. A panel to the
 * right of the widest entry holds the perk page and the leaderboard page. Entries that open a
 * screen replace the menu with it, while the perk and leaderboard entries toggle their page. The
 * panel's left edge depends on the entries, so the entries must be added before the tabs.
 */
using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// The hub under the logo. Most entries open their own screen; the persistent perks (page 0)
    /// and the leaderboards (page 1) open beside the menu.
    /// </summary>
    public class MainMenuScreen : TabMenuScreen
    {
        Vector2 m_top, m_bottom;
        int m_right;

        public MainMenuScreen()
        {
            logo = true;
            beams = true;
            fadeLeft = true;
            fadeCentre = true;
        }

        public override void LoadContent()
        {
            base.LoadContent();
            // The first entry starts one cap height below the menu offset, never above the
            // screen's top edge, leaving room for the top cap drawn at m_top.
            Vector2 position = new Vector2(mainMenuOffset.X, Math.Max(0, mainMenuOffset.Y + ScreenManager.MainMenu[2].Height));
            m_top = position - new Vector2(0, ScreenManager.MainMenu[2].Height);
            AddEntry(Global.m_UIText["JoinGame"], ref position, delegate { Open(new JoinGameScreen()); });
            AddEntry(Global.m_UIText["HostGame"], ref position, delegate { Open(new CreateGameScreen()); });
            AddEntry(Global.m_UIText["Tutorial"], ref position, delegate { Open(new TutorialScreen(false)); });
            AddEntry(Global.m_UIText["Character"], ref position, delegate { Open(new CharacterScreen()); });
            // Choosing the open page's entry again closes it (page -1).
            AddEntry(Global.m_UIText["PersistentPerks"], ref position, delegate { ShowPage(m_page == 0 ? -1 : 0); });
            AddEntry(Global.m_UIText["Options"], ref position, delegate { Open(new OptionsScreen(false)); });
            AddEntry(Global.m_UIText["Leaderboards"], ref position, delegate { ShowPage(m_page == 1 ? -1 : 1); });
            AddEntry(Global.m_UIText["Credits"], ref position, delegate { Open(new CreditsScreen()); });
            AddEntry(Global.m_UIText["Quit"], ref position, Quit);
            m_bottom = position;

            // m_right now holds the right edge of the widest entry; the panel starts 40 pixels
            // past it and ends 40 pixels from the screen's right edge.
            int left = m_right + 40;
            Rectangle panel = new Rectangle(left, ScreenManager.ScreenHeight / 6, ScreenManager.ScreenWidth - left - 40, ScreenManager.ScreenHeight * 2 / 3);
            // The leaderboard selector strip is as tall as the text or the arrows, whichever is
            // taller, plus 20; the list takes the rest of the panel below a 10-pixel gap.
            int strip = Math.Max(ScreenManager.TextFont.LineSpacing, ScreenManager.SelectorArrow[0].Height) + 20;
            AddTab(new PickPPerkScreen(ParentScreenManager, ContentManager), panel, 0);
            AddTab(new LeaderboardOptionsTab(ContentManager), new Rectangle(panel.X, panel.Y, panel.Width, strip), 1);
            AddTab(new LeaderboardTab(ParentScreenManager, ContentManager), new Rectangle(panel.X, panel.Y + strip + 10, panel.Width, panel.Height - strip - 10), 1);
        }

        void AddEntry(string text, ref Vector2 position, EventHandler handler)
        {
            // The bar is stretched when the text needs more room than its art.
            Vector2 size = ScreenManager.ButtonFont.MeasureString(text);
            // For example, art 300 wide and text 350 wide give a 370-wide entry; the height is
            // likewise the larger of the art height and the text height.
            TriggerObject entry = new TriggerObject(text, new Rectangle((int)position.X, (int)position.Y,
                Math.Max(ScreenManager.MainMenu[0].Width, (int)size.X + 20), Math.Max(ScreenManager.MainMenu[0].Height, (int)size.Y)), ButtonTypes.MainMenu);
            entry.triggerFired += handler;
            menuItems.Add(entry);
            // Entries stack with no gap, each starting where the last one ended.
            position.Y += entry.Region.Height;
            m_right = Math.Max(m_right, entry.Region.Right);
        }

        void Open(GameScreen screen)
        {
            ParentScreenManager.RemoveScreensToCount(1, true);
            ParentScreenManager.AddScreen(screen);
        }

        void Quit(object sender, EventArgs e)
        {
            NetManager.Instance.HardExit();
            ParentScreenManager.Game.Exit();
        }

        /// <summary>
        /// Back closes the open page.
        /// </summary>
        public override void BackScreen()
        {
            ShowPage(-1);
        }

        public override void Draw2D()
        {
            // The caps are drawn before base.Draw2D, so the entries are drawn over them.
            ScreenManager.SpriteBatch.Draw(ScreenManager.MainMenu[2], m_top, Color.White);
            ScreenManager.SpriteBatch.Draw(ScreenManager.MainMenu[3], m_bottom, Color.White);
            base.Draw2D();
        }
    }
}
