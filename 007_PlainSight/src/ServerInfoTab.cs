/*
 * Shows a tab of server details. Four labels are laid out once, each Update copies the current
 * values from NetManager's game info, and Draw2D writes each value just right of its label. The
 * values are plain strings kept between updates, so the tab draws whatever was last read.
 */
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FenmeNia.Graphics.UI;
using Microsoft.Xna.Framework.Graphics;

namespace PlainSight
{
    public class ServerInfoTab : TabScreen
    {
        private string m_serverName = "", m_gameMode = "", m_currentMap = "", m_players = "";

        public ServerInfoTab(ContentManager content) : base(content) { }
        
        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();

            // Labels start 10 pixels in from the region's top-left corner, and each following
            // label goes directly below the previous one, lowered by that label's height.
            Vector2 textPos = new Vector2(region.Left + 10, region.Top + 10);
            menuTitles.Add(new TextObject("Server Name: ", textPos, ScreenManager.TextFont, false));
            textPos.Y += menuTitles[menuTitles.Count - 1].Region.Height;
            menuTitles.Add(new TextObject("Game Mode: ", textPos, ScreenManager.TextFont, false));
            textPos.Y += menuTitles[menuTitles.Count - 1].Region.Height;
            menuTitles.Add(new TextObject("Current Map: ", textPos, ScreenManager.TextFont, false));
            textPos.Y += menuTitles[menuTitles.Count - 1].Region.Height;
            menuTitles.Add(new TextObject("Players: ", textPos, ScreenManager.TextFont, false));
        }

        public override void Update()
        {
            base.Update();
            // If GameInfo is missing, the last values are kept, and they stay empty until the first
            // update that finds it.
            if (NetManager.Instance.GameInfo != null)
            {
                m_serverName = NetManager.Instance.GameInfo.ServerName;
                // The rule-set number indexes PSConstants.g_ruleSets to get the display name.
                m_gameMode = PSConstants.g_ruleSets[(int)NetManager.Instance.GameInfo.RuleSetType];
                m_currentMap = NetManager.Instance.GameInfo.CurrentMapName;
                // Formatted as current over maximum; for example, 3 and 8 give "3 / 8".
                m_players = NetManager.Instance.GameInfo.NumberOfPlayers + " / " + NetManager.Instance.GameInfo.MaxPlayers;
            }
        }

        public override void Draw2D()
        {
            base.Draw2D();

			// Indexes 0 to 3 assume the four labels are the first entries in menuTitles, in the
			// order they were added.
			ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, m_serverName, new Vector2(menuTitles[0].Region.Right, menuTitles[0].Region.Top), Color.White);
            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, m_gameMode, new Vector2(menuTitles[1].Region.Right, menuTitles[1].Region.Top), Color.White);
            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, m_currentMap, new Vector2(menuTitles[2].Region.Right, menuTitles[2].Region.Top), Color.White);
            ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, m_players, new Vector2(menuTitles[3].Region.Right, menuTitles[3].Region.Top), Color.White);
        }

        /// <summary>
        /// Saving does nothing; the tab only displays values.
        /// </summary>
        public override void SaveChanges() { }
    }
}
