/*
 * Lets the player step through PSConstants.g_leaderboards with an arrow selector and asks Steam
 * for the chosen board's global entries. The request goes out once when the tab is laid out and
 * again each time the selector fires. The selector draws only its arrows, so Draw2D writes the
 * current board name inside its region.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// Picks the leaderboard LeaderboardTab shows and asks Steam for its top entries.
    /// </summary>
    public class LeaderboardOptionsTab : TabScreen
    {
        /// <summary>
        /// Static, so the chosen index outlives the tab and a reopened tab starts on the last board
        /// picked.
        /// </summary>
        public static CollectionIndex leaderboardNames = new CollectionIndex(0, PSConstants.g_leaderboards.Length - 1);
        IndexSelectorObject m_selector;

        public LeaderboardOptionsTab(ContentManager content)
            : base(content)
        {
        }

        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();
            // The selector's width is the measured width of this sample text plus room for two
            // arrows.
            int width = (int)ScreenManager.TextFont.MeasureString(" Ninja! Ninja! Botzilla! Victories ").X + ScreenManager.SelectorArrow[0].Width * 2;
            m_selector = new IndexSelectorObject(leaderboardNames, new Rectangle(region.Center.X - width / 2, region.Top + 10, width, Math.Max(ScreenManager.TextFont.LineSpacing, ScreenManager.SelectorArrow[0].Height)), false);
            m_selector.triggerFired += Download;
            menuItems.Add(m_selector);
            Download(this, EventArgs.Empty);
        }

        void Download(object sender, EventArgs e)
        {
            // Cleared before every request, whichever board the request targets.
            LeaderboardTab.NoResults = false;
            CSteamAchievements.SteamDownloadLeaderboardEntries(PSConstants.g_leaderboards[leaderboardNames.index], ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal);
        }

        public override void Draw2D()
        {
            base.Draw2D();
            string name = PSConstants.g_leaderboards[leaderboardNames.index];
            Vector2 size = ScreenManager.TextFont.MeasureString(name);
            Rectangle r = m_selector.Region;
            // Centred: a 200-wide region and an 80-wide name put the text at r.X + 60.
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, name, new Vector2(r.X + (r.Width - size.X) / 2, r.Y + (r.Height - size.Y) / 2), Color.White, Color.Black);
        }

        public override void SaveChanges()
        {
        }
    }
}
