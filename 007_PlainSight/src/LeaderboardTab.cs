/*
 * Shows one page of up to ten leaderboard entries as a three-column table of rank, Steam name and
 * score. LoadContentToConstraints lays out the headers and ten blank rows, and Update rebuilds
 * every row each frame from m_leaderboardEntries. ReceivedEntries fills those entries when
 * CSteamAchievements raises leaderboardEntriesDownloaded. It may also set the static NoResults
 * flag, which makes Update show an empty-board message in place of the searching message.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;

namespace PlainSight
{
    public class LeaderboardTab : TabScreen
    {
        /// <summary>
        /// The values index m_columns and each row's text array, and kMaxColTypes sizes those
        /// arrays, so it must stay last and any new column goes before it.
        /// </summary>
        private enum ColumnTypes  // THE ORDER MATTERS
            {
                  kRank
                , kSteamName
                , kScore
                , kMaxColTypes
            }

        /// <summary>
        /// Header text objects; their regions also fix each row's column layout and the shaded
        /// bands drawn behind the table.
        /// </summary>
        TextObject[] m_columns;
        /// <summary>
        /// Ten row objects, one per entry slot; row i is also stored in menuItems at index 3 + i.
        /// </summary>
        TableRowObject[] m_rows;

        /// <summary>
        /// Static, so it is shared by every instance; set by ReceivedEntries when the first
        /// downloaded slot is empty and read by Update.
        /// </summary>
        public static bool NoResults;

        private float[] m_columnScreenPercentage;
        /// <summary>
        /// Pixel height from the header bottom down to the button row, used as the height of the
        /// column bands in DrawRectangles.
        /// </summary>
        private int spaceForTables;
        private LeaderboardEntry_t[] m_leaderboardEntries;

        public LeaderboardTab(ScreenManager parentScreenManager, ContentManager content)
            : base(content)
        {
            m_columnScreenPercentage = new float[(int)ColumnTypes.kMaxColTypes];

            m_columns = new TextObject[(int)ColumnTypes.kMaxColTypes];
            // Ten slots to match the ten rows; a slot counts as empty while its m_steamIDUser is
            // zero.
            m_leaderboardEntries = new LeaderboardEntry_t[10];
            m_rows = new TableRowObject[10];

            // ReceivedEntries refills the slots each time CSteamAchievements raises this static
            // event.
            CSteamAchievements.leaderboardEntriesDownloaded += new EventHandler(ReceivedEntries);      
        }

        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();

            // The three fractions sum to 1, splitting the region width minus 40 pixels of margin.
            m_columnScreenPercentage[(int)ColumnTypes.kRank]          = 0.2f;
            m_columnScreenPercentage[(int)ColumnTypes.kSteamName]     = 0.5f;
            m_columnScreenPercentage[(int)ColumnTypes.kScore]         = 0.3f;

            Vector2 pos = new Vector2(region.Left + 10, region.Top + 10);

            // Placeholder title at index 0; Update replaces it with the selected leaderboard's
            // name.
            menuTitles.Add(new TextObject("", pos, ScreenManager.HudFont));
            pos.Y += ScreenManager.HudFont.LineSpacing;

            Rectangle region1;

            int width;

            // Columns are placed right to left from region.Right - 20. For an 840-wide region the
            // usable 800 gives score 240, name 400 and rank 160, so rank starts at region.Left +
            // 20.
            width = (int)((region.Width - 40) * m_columnScreenPercentage[(int)ColumnTypes.kScore]);
            pos.X = region.Right - width - 20;
            region1 = new Rectangle((int)pos.X, (int)pos.Y, width, (int)ScreenManager.TextFont.MeasureString("0").Y);
            m_columns[(int)ColumnTypes.kScore] = new TextObject("Score", region1);

            width = (int)((region.Width - 40) * m_columnScreenPercentage[(int)ColumnTypes.kSteamName]);
            pos.X = pos.X - width;
            region1 = new Rectangle((int)pos.X, (int)pos.Y, width,(int)ScreenManager.TextFont.MeasureString("0").Y);
            m_columns[(int)ColumnTypes.kSteamName] = new TextObject("Steam Name", region1);

            width = (int)((region.Width - 40) * m_columnScreenPercentage[(int)ColumnTypes.kRank]);
            pos.X = pos.X - width;
            region1 = new Rectangle((int)pos.X, (int)pos.Y, width,(int)ScreenManager.TextFont.MeasureString("0").Y);
            m_columns[(int)ColumnTypes.kRank] = new TextObject("Rank", region1);

            // The headers are added here, before the rows, because Update writes row i into
            // menuItems[3 + i].
            menuItems.Add(m_columns[(int)ColumnTypes.kRank]);
            menuItems.Add(m_columns[(int)ColumnTypes.kSteamName]);
            menuItems.Add(m_columns[(int)ColumnTypes.kScore]);

            // Leaves room for one default button plus a 10-pixel margin at the bottom.
            pos.Y = region.Bottom - ScreenManager.ButtonDefault[0].Height - 10;
            spaceForTables = (int)pos.Y - m_columns[(int)ColumnTypes.kScore].Region.Bottom;

            // Rows start blank; Update fills them once entries arrive.
            String[] itemArray = { "", "", "" };
            for (int i = 0; i < m_rows.Length; i++)
            {
                m_rows[i] = new TableRowObject(m_columns, itemArray, i, m_rows.Length, ScreenManager.ButtonFont);
                menuItems.Add(m_rows[i]);
            }
        }

        public override void Update() 
        {
            base.Update();

            // Rebuilds the title only when the selected leaderboard's name differs from the one
            // shown.
            if (menuTitles[0].Text != PSConstants.g_leaderboards[LeaderboardOptionsTab.leaderboardNames.index])
            {
                menuTitles[0] = new TextObject(PSConstants.g_leaderboards[LeaderboardOptionsTab.leaderboardNames.index], menuTitles[0].Position, ScreenManager.HudFont);
            }

            String[] itemArray = { "", "", "" };

            bool found=false;

            // Every slot is rebuilt each frame, filled or blank according to its Steam ID, so rows
            // also clear when the entries are reset.
            for (int i = 0; i < m_leaderboardEntries.Length; i++)
            {
                if (m_leaderboardEntries[i].m_steamIDUser != 0)
                {
                    found = true;
                    itemArray[(int)ColumnTypes.kRank] = m_leaderboardEntries[i].m_nGlobalRank.ToString();
                    // The name is looked up from the Steam ID and passed through CleanText before
                    // display.
                    itemArray[(int)ColumnTypes.kSteamName] = FenmeNia.BEText.CleanText(CSteamAchievements.GetFriendName(m_leaderboardEntries[i].m_steamIDUser));
                    itemArray[(int)ColumnTypes.kScore] = m_leaderboardEntries[i].m_nScore.ToString();

                    m_rows[i] = new TableRowObject(m_columns, itemArray, i, m_rows.Length, ScreenManager.ButtonFont);
                    menuItems[3 + i] = m_rows[i];
                }
                else
                {
                    itemArray[(int)ColumnTypes.kRank] = "";
                    itemArray[(int)ColumnTypes.kSteamName] = "";
                    itemArray[(int)ColumnTypes.kScore] = "";

                    m_rows[i] = new TableRowObject(m_columns, itemArray, i, m_rows.Length, ScreenManager.ButtonFont);
                    menuItems[3 + i] = m_rows[i];
                }
            }

            // This runs after the loop and overwrites row 0. NoResults takes priority and shows
            // the empty-board text; otherwise, when no slot is filled, the searching text is
            // shown.
            if (NoResults)
            {
                itemArray[(int)ColumnTypes.kRank] = "";
                itemArray[(int)ColumnTypes.kSteamName] = Global.m_UIText["LeaderboardEmpty"];
                itemArray[(int)ColumnTypes.kScore] = "" ;

                m_rows[0] = new TableRowObject(m_columns, itemArray, 0, 10, ScreenManager.ButtonFont);
                menuItems[3] = m_rows[0];
            }
            else if (found == false)
            {
                itemArray[(int)ColumnTypes.kRank] = "";
                itemArray[(int)ColumnTypes.kSteamName] = Global.m_UIText["LeaderboardSearch"];
                itemArray[(int)ColumnTypes.kScore] = "";

                m_rows[0] = new TableRowObject(m_columns, itemArray, 0, 10, ScreenManager.ButtonFont);
                menuItems[3] = m_rows[0];
            }
        }

        public override void SaveChanges() { }

        public override void DrawRectangles(Rectangle screenRegion)
        {
            base.DrawRectangles(screenRegion);
            // Rank and score bands share the darker shade and the name band uses the lighter one,
            // all at alpha 200, giving alternating column stripes.
            Color topHeaderColor = new Color((byte)40, (byte)40, (byte)40, (byte)200);
            Color altHeaderColor = new Color((byte)60, (byte)60, (byte)60, (byte)200);

            Rectangle topRect = m_columns[(int)ColumnTypes.kRank].Region;
            // Each band starts at its header's top and is spaceForTables tall.
            ScreenManager.DrawRectangle(new Rectangle(topRect.Left, m_columns[(int)ColumnTypes.kRank].Region.Top, m_columns[(int)ColumnTypes.kRank].Region.Width, spaceForTables), topHeaderColor);

            topRect = m_columns[(int)ColumnTypes.kSteamName].Region;
            ScreenManager.DrawRectangle(new Rectangle(topRect.Left, m_columns[(int)ColumnTypes.kSteamName].Region.Top, m_columns[(int)ColumnTypes.kSteamName].Region.Width, spaceForTables), altHeaderColor);

            topRect = m_columns[(int)ColumnTypes.kScore].Region;
            ScreenManager.DrawRectangle(new Rectangle(topRect.Left, m_columns[(int)ColumnTypes.kScore].Region.Top, m_columns[(int)ColumnTypes.kScore].Region.Width, spaceForTables), topHeaderColor);

        }

        public void ReceivedEntries(object sender, EventArgs e)
        {
            // Each Steam ID is zeroed before the populate call, so a slot the call does not fill
            // reads as empty in Update.
            for (int i = 0; i < m_leaderboardEntries.Length; i++)
            {
                m_leaderboardEntries[i].m_steamIDUser = 0;
                CSteamAchievements.PopulateLeaderboardEntry(ref m_leaderboardEntries[i],i);
            }

            // Only the first slot is checked: if it is empty, the board is treated as having no
            // results.
            if (m_leaderboardEntries[0].m_steamIDUser == 0)
            {
                NoResults = true;
            }
        }
    }
}
