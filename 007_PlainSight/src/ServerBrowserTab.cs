/*
 * Server-browser tab: it lists network games in a sortable, filterable, paged table and lets the
 * player refresh the list, re-ping one game or join it. LoadContentToConstraints lays out five
 * header columns, blank row slots and the buttons, then starts a search with Refresh. Each Update
 * reads the game list from NetManager (local discovery or master server) through GameCountChanged
 * and ApplyFilters, which filters and sorts it and re-arms a staggered per-game refresh. Update
 * then rebuilds the visible rows of the current page into fixed menuItems slots. Header clicks
 * change the sort and re-run ApplyFilters; SelectGame records the chosen game, and Connect uses it
 * to switch screens.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;
using MasterServerCommon;

using Lidgren.Network;
using Lidgren.Network.Xna;

namespace PlainSight
{
    public class ServerBrowserTab : TabScreen
    {
        /// <summary>
        /// Values index the columns, comparers, m_columnScreenPercentage and per-row text arrays,
        /// so the order here decides which slot each column uses.
        /// </summary>
        private enum ColumnTypes
        {
            kGameName,
            kGameType,
            kMapName,
            kPlayerCount,
            kLatency,

            /// <summary>
            /// Not a real column: it is the count (5) used to size the per-column arrays.
            /// </summary>
            kMaxColTypes
        };
        /// <summary>
        /// Header triggers; clicking one fires the matching *Sort handler, and their Regions are
        /// the layout reference for rows and background strips.
        /// </summary>
        private TriggerObject[] columns;
        /// <summary>
        /// One entry per filtered game, indexed by its position in currentGames; only entries on
        /// the visible page are built each Update.
        /// </summary>
        private TableRowObject[] rows;

        // Sorting stuff
        private IComparer<PSNetGameInfo>[] comparers;
        /// <summary>
        /// Index into comparers (a ColumnTypes value) used every time currentGames is sorted.
        /// </summary>
        private byte sortingType;

        /// <summary>
        /// Index into currentGames of the first visible row, always page.value * visibleRowCount.
        /// </summary>
        private int topRowIndex;
        /// <summary>
        /// Absolute index into currentGames of the selected game, or -1 when nothing is selected.
        /// </summary>
        private int selectedRowIndex;
        /// <summary>
        /// Number of row slots that fit between the headers and the buttons; used as the page size.
        /// </summary>
        private int visibleRowCount;
        /// <summary>
        /// Pixel height between the header bottom and the button row, reused as the height of the
        /// column background strips.
        /// </summary>
        private int spaceforTables;

        /// <summary>
        /// Game count seen at the last GameCountChanged call; a difference triggers ApplyFilters.
        /// </summary>
        private int gameCount;

        // Buttons
        private TriggerObject quickRefresh;
        private TriggerObject refresh;
        private TriggerObject connect;

        // Pages
        private ValueOption<int> page;
        /// <summary>
        /// Page stepper bound to page; enabled only when more than one page exists.
        /// </summary>
        private ValueObject<int, IntCalculator> pageSelector;

        // Looking for server timer
        private float timeoutTimer;
        /// <summary>
        /// True from Refresh until either a game arrives or the 8-second timeout passes.
        /// </summary>
        private bool m_findingServers;
        /// <summary>
        /// Filtered, sorted list the table shows; it is the list obtained from NetManager in
        /// ApplyFilters, not a separate collection built here.
        /// </summary>
        private List<PSNetGameInfo> currentGames;
        /// <summary>
        /// Set by NoServersFound so an empty table shows "no games" instead of "looking for games".
        /// </summary>
        private bool noServersFound;
        /// <summary>
        /// Last seen value of the LAN setting, compared each Update to detect a toggle.
        /// </summary>
        private bool m_cancelRefreshTimer;

        /// <summary>
        /// One flag per currentGames position marking a game still waiting for its staggered
        /// refresh.
        /// </summary>
        private bool[] m_refreshAll;
        /// <summary>
        /// While true, Update sends pending per-game refreshes instead of applying the
        /// ping/full/empty filters.
        /// </summary>
        private bool m_flashrefresh;
        /// <summary>
        /// Countdown in ScreenManager.ElapsedTime units; a refresh is sent only once it drops below
        /// zero, so 0.15 spaces them out.
        /// </summary>
        private float m_timetillnextrefresh;

        // Column screen percentages
        float[] m_columnScreenPercentage;
        // Constructor
        public ServerBrowserTab(ScreenManager parent, ContentManager content)
            : base(content)
        {
            // Starts in staggered-refresh mode so the first filled list is refreshed before the
            // post-refresh filters run.
            m_flashrefresh = true;

            ParentScreenManager = parent;
            BlockUpdate = false;

            // Sized for the five columns; filled in LoadContentToConstraints.
            m_columnScreenPercentage = new float[5];

            m_cancelRefreshTimer = false;
            m_findingServers = false;
            this.menuTitles = new List<TextObject>();
            this.columns = new TriggerObject[(int)ColumnTypes.kMaxColTypes];
            // Default sort is by player count.
            this.sortingType = (byte)ColumnTypes.kPlayerCount;
            this.gameCount = 0;

            // One comparer per sortable column, indexed by ColumnTypes so sortingType can pick one
            // directly.
            comparers = new IComparer<PSNetGameInfo>[(int)ColumnTypes.kMaxColTypes];
            comparers[(int)ColumnTypes.kGameName] = new PSNGIGameNameComparer();
            comparers[(int)ColumnTypes.kGameType] = new PSNGIGameTypeComparer();
            comparers[(int)ColumnTypes.kMapName] = new PSNGIMapNameComparer();
            comparers[(int)ColumnTypes.kPlayerCount] = new PSNGIPlayerCountComparer();
            comparers[(int)ColumnTypes.kLatency] = new PSNGILatencyComparer();
        }

        // This sets up all the regions of the screen
        public override void LoadContentToConstraints(Rectangle region)
        {
            // Load Content for any MenuScreen derived classes.
            base.LoadContent();

            // Store the column initial positions
            m_columnScreenPercentage[(int)ColumnTypes.kGameName] = 0.4f;
            // The five fractions add up to 1.0 of the region width; the game-name column loses a
            // further 40 pixels below.
            m_columnScreenPercentage[(int)ColumnTypes.kGameType] = 0.08f;
            m_columnScreenPercentage[(int)ColumnTypes.kMapName] = 0.24f;
            m_columnScreenPercentage[(int)ColumnTypes.kPlayerCount] = 0.16f;
            m_columnScreenPercentage[(int)ColumnTypes.kLatency] = 0.12f; 

            // Build columns
            // Latency
            Vector2 gridPosition = new Vector2(
                (float)(region.Left + 10),
                (float)(region.Top + 10));

            // Columns are built right to left: latency is anchored to the right edge and each next
            // column's X is moved left by its width.
            Rectangle gridRect;
            // Example with region Left 0, Right 1000: latency width 120, X = 1000 - 120 - 20 =
            // 860.
            int width = (int)(region.Width * m_columnScreenPercentage[(int)ColumnTypes.kLatency]);
            gridPosition.X = region.Right - width - 20;
            gridRect = new Rectangle((int)gridPosition.X, (int)gridPosition.Y,
                width,
                (int)ScreenManager.TextFont.MeasureString(Global.m_UIText["Latency"]).Y);
            columns[(int)ColumnTypes.kLatency] = new TriggerObject(Global.m_UIText["Latency"], gridRect, FenmeNia.Graphics.UI.ButtonTypes.None);
            columns[(int)ColumnTypes.kLatency].triggerFired += new EventHandler(LatencySort);
            // Player Count
            width = (int)(region.Width * m_columnScreenPercentage[(int)ColumnTypes.kPlayerCount]);
            // Continuing the example: players width 160, so X becomes 700.
            gridPosition.X -= width;
            gridRect = new Rectangle((int)gridPosition.X, (int)gridPosition.Y,
                width,
                (int)ScreenManager.TextFont.MeasureString(Global.m_UIText["Players"]).Y);
            // The header label adds " (Bots)" because the column text shows the bot count in
            // parentheses.
            columns[(int)ColumnTypes.kPlayerCount] = new TriggerObject(Global.m_UIText["Players"] + " (Bots)", gridRect, FenmeNia.Graphics.UI.ButtonTypes.None);
            columns[(int)ColumnTypes.kPlayerCount].triggerFired += new EventHandler(PlayersSort);
            // Map Name
            width = (int)(region.Width * m_columnScreenPercentage[(int)ColumnTypes.kMapName]);
            // Continuing: map width 240, so X becomes 460.
            gridPosition.X -= width;
            gridRect = new Rectangle((int)gridPosition.X, (int)gridPosition.Y,
                width,
                (int)ScreenManager.TextFont.MeasureString(Global.m_UIText["CurrentMap"]).Y);
            columns[(int)ColumnTypes.kMapName] = new TriggerObject(Global.m_UIText["CurrentMap"], gridRect, FenmeNia.Graphics.UI.ButtonTypes.None);
            columns[(int)ColumnTypes.kMapName].triggerFired += new EventHandler(MapNameSort);

            // Game type
            width = (int)(region.Width * m_columnScreenPercentage[(int)ColumnTypes.kGameType]);
            // Continuing: game-type width 80, so X becomes 380.
            gridPosition.X -= width;
            // Width is taken as the gap to the map column's left edge, so the columns touch
            // exactly despite rounding; here 460 - 380 = 80.
            gridRect = new Rectangle((int)gridPosition.X, (int)gridPosition.Y,
                (int)(columns[(int)ColumnTypes.kMapName].Region.Left - gridPosition.X),
                (int)ScreenManager.TextFont.MeasureString(Global.m_UIText["GameTypes"]).Y);
            columns[(int)ColumnTypes.kGameType] = new TriggerObject(Global.m_UIText["GameTypes"], gridRect, FenmeNia.Graphics.UI.ButtonTypes.None);
            columns[(int)ColumnTypes.kGameType].triggerFired += new EventHandler(GameTypeSort);

            // Continuing: 1000 * 0.4 - 40 = 360, so X becomes 20 and the width is 380 - 20 = 360.
            width = (int)(region.Width * m_columnScreenPercentage[(int)ColumnTypes.kGameName])-40;
            gridPosition.X -= width;
            gridRect = new Rectangle((int)gridPosition.X, (int)gridPosition.Y,
                (int)(columns[(int)ColumnTypes.kGameType].Region.Left - gridPosition.X),
                (int)ScreenManager.TextFont.MeasureString(Global.m_UIText["GameName"]).Y);
            columns[(int)ColumnTypes.kGameName] = new TriggerObject(Global.m_UIText["GameName"], gridRect, FenmeNia.Graphics.UI.ButtonTypes.None);
            columns[(int)ColumnTypes.kGameName].triggerFired += new EventHandler(GameNameSort);

            // Headers are added first, in ColumnTypes order, so the code relies on row slots
            // beginning at menuItems index 5 as used throughout.
            menuItems.Add(columns[(int)ColumnTypes.kGameName]);
            menuItems.Add(columns[(int)ColumnTypes.kGameType]);
            menuItems.Add(columns[(int)ColumnTypes.kMapName]);
            menuItems.Add(columns[(int)ColumnTypes.kPlayerCount]);
            menuItems.Add(columns[(int)ColumnTypes.kLatency]);

            // Button setup
            // Refresh Button
            gridPosition.X = region.Left + 10;
            // The button row sits just above the region bottom; its Y also marks the bottom of the
            // table area.
            gridPosition.Y = region.Bottom - ScreenManager.ButtonDefault[0].Height - 10;
            refresh = new TriggerObject(Global.m_UIText["RefreshAll"], gridPosition, FenmeNia.Graphics.UI.ButtonTypes.Normal);
            refresh.triggerFired += new EventHandler(Refresh);

            // Connect button setup
            gridPosition.X = region.Right - (ScreenManager.ButtonDefault[0].Width * 2 + (int)ScreenManager.ButtonFont.MeasureString(Global.m_UIText["Connect"]).X ) - 10;
            connect = new TriggerObject(Global.m_UIText["Connect"], gridPosition, FenmeNia.Graphics.UI.ButtonTypes.Normal);
            connect.triggerFired +=new EventHandler(Connect);
            // Connect and QuickRefresh stay grayed out until SelectGame picks a valid game.
            connect.IsGrayedOut = true;

            // Quick Refresh button setup
            gridPosition.X = gridPosition.X -(ScreenManager.ButtonDefault[0].Width * 2 + 
                (int)ScreenManager.ButtonFont.MeasureString(Global.m_UIText["QuickRefresh"]).X + ScreenManager.TextFont.LineSpacing);
            quickRefresh = new TriggerObject(Global.m_UIText["QuickRefresh"], gridPosition, FenmeNia.Graphics.UI.ButtonTypes.Normal);
            quickRefresh.triggerFired += new EventHandler(QuickRefresh);
            quickRefresh.IsGrayedOut = true;

            // Server browsing
            // Find out how many rows need to be drawn.
            spaceforTables = (int)gridPosition.Y - columns[(int)ColumnTypes.kGameName].Region.Bottom;
            // Integer division drops a partial row.
            visibleRowCount = spaceforTables / columns[(int)ColumnTypes.kGameName].Region.Height;
            // create rows
            for (byte w = 5; w < visibleRowCount + 5; ++w)
            {
                // Blank, disabled placeholders reserve slots 5 .. 5 + visibleRowCount - 1; Update
                // and Refresh overwrite them in place by index.
                menuItems.Add(new TextObject("", new Rectangle(0,0,0,0)));
                menuItems[w].IsEnabled = false;
            }

            // page.maxValue is later set by ApplyFilters to the last page index.
            page = new ValueOption<int>("", 0,1,0,0);
            // Centred between the Refresh button's right edge and QuickRefresh's left edge, sized
            // for two arrows plus the widest page number text.
            pageSelector =
                new ValueObject<int, IntCalculator>(
                    page,
                    new Rectangle(refresh.Region.Right + (quickRefresh.Region.Left - refresh.Region.Right) / 2
                        - ScreenManager.SelectorArrow[0].Width - (int)(ScreenManager.TextFont.MeasureString(page.maxValue.ToString()).X / 2f ), (int)gridPosition.Y,
                        ScreenManager.SelectorArrow[0].Width * 2 + (int)ScreenManager.TextFont.MeasureString(page.maxValue.ToString()).X,
                        ScreenManager.SelectorArrow[0].Height));
            // Added after the row slots so the row indices stay fixed at 5 onward.
            menuItems.Add(pageSelector);
            pageSelector.IsEnabled = false;

            menuItems.Add(quickRefresh);
            menuItems.Add(connect);
            menuItems.Add(refresh);

            // No game selected until a row is clicked.
            selectedRowIndex = -1;


            // Starts a search as soon as the layout exists.
            Refresh(this, new EventArgs());
        }

        /// <summary>
        /// Marks every current game for the staggered refresh; the flag array is sized to the list
        /// at call time and indexed by position.
        /// </summary>
        private void FlashRefresh()
        {
            m_flashrefresh = true;
            m_refreshAll = new bool[currentGames.Count];
            for (int g = 0; g < currentGames.Count; ++g)
            {
                m_refreshAll[g] = true;
            }
        }
        /// <summary>
        /// Each sort handler only changes the sort key; ApplyFilters then rebuilds, re-filters and
        /// re-sorts the list.
        /// </summary>
        public void GameNameSort(object sender, EventArgs e)
        {
            this.sortingType = (byte)ColumnTypes.kGameName;
            ApplyFilters();
        }

        public void GameTypeSort(object sender, EventArgs e)
        {
            this.sortingType = (byte)ColumnTypes.kGameType;
            ApplyFilters();
        }

        public void MapNameSort(object sender, EventArgs e)
        {
            this.sortingType = (byte)ColumnTypes.kMapName;
            ApplyFilters();
        }

        public void PlayersSort(object sender, EventArgs e)
        {
            this.sortingType = (byte)ColumnTypes.kPlayerCount;
            ApplyFilters();
        }

        public void LatencySort(object sender, EventArgs e)
        {
            this.sortingType = (byte)ColumnTypes.kLatency;
            ApplyFilters();
        }

        /// <summary>
        /// Converts the clicked menu slot to a list index: with topRowIndex 20 and selectedItem 7,
        /// selectedRowIndex is 20 + (7 - 5) = 22.
        /// </summary>
        public void SelectGame(object sender, EventArgs e)
        {
            selectedRowIndex = topRowIndex + (selectedItem - 5);

            // Only an index inside the list selects a game and enables QuickRefresh and Connect.
            if (selectedRowIndex < currentGames.Count)
            {
                NetManager.Instance.GameInfo = currentGames[selectedRowIndex];
                quickRefresh.IsGrayedOut = false;
                connect.IsGrayedOut = false;
            }
        }

        /// <summary>
        /// Called on timeout while searching: ends the search, re-enables Refresh and switches the
        /// empty-table message.
        /// </summary>
        private void NoServersFound()
        {
            m_findingServers = false;
            refresh.IsGrayedOut = false;
            noServersFound = true;
        }

        /// <summary>
        /// Re-pings only the selected game, and only when the master client exists, is connected
        /// and a game is selected.
        /// </summary>
        private void QuickRefresh(object sender, EventArgs e)
        {
            if (NetManager.Instance.MasterClient != null
                && NetManager.Instance.MasterClient.IsConnected
                && NetManager.Instance.GameInfo != null)
            {
                // NetTime.Now is passed as the request's send time.
                NetManager.Instance.MasterClient.RefreshGame(NetManager.Instance.GameInfo, NetTime.Now);
            }
        }

        private void Refresh(object sender, EventArgs e)
        {
            // Reset the game information we have to connect here
            NetManager.Instance.GameInfo = null;
            // Resetting the count makes the next non-empty list register as a change in
            // GameCountChanged.
            gameCount = 0;
            selectedRowIndex = -1;
            // Button graying is skipped until ContentLoaded is set.
            if (ContentLoaded)
            {
                quickRefresh.IsGrayedOut = true;
                connect.IsGrayedOut = true;
                refresh.IsGrayedOut = true;
            }
            if (Global.devData.soundEffects.active == true)
                ScreenManager.soundBank.PlayCue("fe_find_game");

            // Blanks every row slot so stale rows from the previous search are not shown.
            for (int w = 5; w < visibleRowCount + 5; ++w)
            {
                // Display the rows text items
                menuItems[w] = new TextObject("", new Rectangle(0, 0, 0, 0));
                menuItems[w].IsEnabled = false;
            }

            if (currentGames != null)
            {
                currentGames.Clear();
            }

            // LAN mode discovers peers on the local network; otherwise the master server list is
            // fetched, or a reconnect is attempted if the client is not connected.
            if (Global.devData.LANServers.active)
            {
                if (NetManager.Instance.Peer != null)
                {
                    NetManager.Instance.LocalGames.Clear();

                    // Replies land in NetManager.Instance.LocalGames, which was just emptied.
                    NetManager.Instance.Peer.DiscoverLocalPeers(24816);
                }
            }
            else if (NetManager.Instance.MasterClient != null)
            {
                if (NetManager.Instance.MasterClient.IsConnected)
                {
                    NetManager.Instance.MasterClient.Games.Clear();
                    NetManager.Instance.MasterClient.FetchMasterList();
                }
                else
                {
                    // Try reconnecting
                    NetManager.Instance.MasterClient.Reconnect();
                }
            }

            topRowIndex = 0;
            // Start the timer
            m_findingServers = true;
            // Search start time; Update treats 8 or more units of ScreenManager.TotalTime after
            // this as a timeout.
            timeoutTimer = ScreenManager.TotalTime;
            noServersFound = false;
            // Re-arms the staggered refresh for the new list.
            m_flashrefresh = true;
        }

        private void Connect(object sender, EventArgs e)
        {
            // Joins only when the list still covers the selected index and the game reports a
            // positive capacity with a free slot, e.g. 5/8 passes but 8/8 or 0/0 does not.
            if (currentGames.Count > selectedRowIndex
                && NetManager.Instance.GameInfo.MaxPlayers > 0
                && NetManager.Instance.GameInfo.NumberOfPlayers < NetManager.Instance.GameInfo.MaxPlayers)
            {
                if (Global.devData.soundEffects.active == true)
                    ScreenManager.soundBank.PlayCue("fe_select");

                // Marks this machine as a client of the chosen game's host.
                NetManager.Instance.HostEndPoint = NetManager.Instance.GameInfo.RemoteEndpoint;
                NetManager.Instance.IsHosting = false;

                // Set the join token
                if (!Global.devData.LANServers.active)
                {
                    // The join token is only copied when games came from the master server.
                    NetManager.Instance.HostJoinToken = NetManager.Instance.GameInfo.ReceivedJoinToken;
                }

                // Save any variables we may have edited.
                FenmeNia.IO.DevMenuState.SaveVariables();

                // The lists are emptied before leaving the browser.
                currentGames.Clear();

                if (NetManager.Instance.MasterClient != null)
                    NetManager.Instance.MasterClient.Games.Clear();

                // A first game goes to the tutorial with one screen kept; otherwise all screens
                // are removed before gameplay starts.
                if (Global.devData.firstGame)
                {
                    this.ParentScreenManager.RemoveScreensToCount(1, true);
                    this.ParentScreenManager.AddScreen(new TutorialScreen(true));
                }
                else
                {
                    this.ParentScreenManager.RemoveAllScreens(true);

                    this.ParentScreenManager.AddScreen(GameplayScreen.Instance);
                }
            }
        }

        /// <summary>
        /// Maps a rule-set byte to its UI label; values outside the five listed cases keep the
        /// fallback text.
        /// </summary>
        private String GetGameTypeName(byte gametype)
        {
            String gt = "Dont know";
            switch ((RuleSetTypes)gametype)
            {
                case RuleSetTypes.Deathmatch :
                    {
                        gt = Global.m_UIText["GTDM"];
                        break;
                    }
                case RuleSetTypes.TeamDeathmatch :
                    {
                        gt = Global.m_UIText["GTTDM"];
                        break;
                    }
                case RuleSetTypes.Horse :
                    {
                        gt = Global.m_UIText["GTLU"];
                        break;
                    }
                case RuleSetTypes.RedVersusBlues :
                    {
                        gt = Global.m_UIText["GTNinjaBZilla"];
                        break;
                    }
                case RuleSetTypes.CTF :
                    {
                        gt = Global.m_UIText["GTCTF"];
                        break;
                    }
            }
            return gt;
        }

        /// <summary>
        /// Each frame: updates the search timeout, reloads the list when its size changes, clamps
        /// the page, rebuilds visible rows, then either sends staggered refreshes or applies the
        /// ping/full/empty filters.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // If boolean has changed then reset the timer
            if (Global.devData.LANServers.active != m_cancelRefreshTimer)
            {
                // On a LAN toggle the timer base is zeroed and the new setting stored, so this
                // runs once per change.
                timeoutTimer = 0;
                m_cancelRefreshTimer = Global.devData.LANServers.active;
            }

            // Quit if search timed out
            if (ScreenManager.TotalTime - timeoutTimer >= 8)
            {
                // After the timeout an active search ends as "no servers"; otherwise only the
                // Refresh button is re-enabled.
                if (m_findingServers)
                    NoServersFound();
                else
                    refresh.IsGrayedOut = false;
            }
            else if (gameCount > 0)
                m_findingServers = false;

            // Also runs when currentGames has never been set, so the code below always has a list.
            if (GameCountChanged() || currentGames == null)
            {
                ApplyFilters();
            }

            // Example: 30 games with 20 rows gives a last page of 1; a page value of 3 is pulled
            // back to 1 and made the new maximum.
            if (page.value > rows.Length / visibleRowCount)
            {
                page.value = rows.Length / visibleRowCount;
                page.maxValue = page.value;
            }

            // The page becomes a list offset: page 1 with 20 rows starts at index 20.
            topRowIndex = page.value * visibleRowCount;
            topRowIndex = Math.Max(0, topRowIndex);

            // Create the rows
            // Calculate where we should draw the first point of the first name
            Rectangle gridRect = columns[(int)ColumnTypes.kGameName].Region;
            Vector2 gridPosition = new Vector2(gridRect.Left,
                columns[(int)ColumnTypes.kGameName].Region.Bottom);

            // Array of strings
            String[] colText = new String[(int)ColumnTypes.kMaxColTypes];

            // Text is indented 10 pixels inside the game-name column.
            gridPosition.X += 10;

            int w;

            // Update table strings
            for ( w = topRowIndex; w < currentGames.Count && w < topRowIndex + visibleRowCount; ++w)
            {
                // LAN games and games with a usable ping show full details; the other ping states
                // show only a status message in the map column.
                if (Global.devData.LANServers.active
                    || currentGames[w].PingStatus == NetGamePingStatus.Improving
                    || currentGames[w].PingStatus == NetGamePingStatus.PingResolved)
                {
                    // Bots fill up to MaxBots: MaxBots 8 with 3 players shows 5 bots, and 10
                    // players shows 0, not -2.
                    int numBots = Math.Max(0, currentGames[w].MaxBots - currentGames[w].NumberOfPlayers);
                    colText[(int)ColumnTypes.kGameName] = currentGames[w].ServerName;
                    colText[(int)ColumnTypes.kMapName] = currentGames[w].CurrentMapName;
                    colText[(int)ColumnTypes.kPlayerCount] = currentGames[w].NumberOfPlayers.ToString() + "/" + currentGames[w].MaxPlayers.ToString()
                        + " (" + numBots.ToString() + ")";
                    colText[(int)ColumnTypes.kLatency] = currentGames[w].RoundtripTime.ToString();
                    colText[(int)ColumnTypes.kGameType] = GetGameTypeName(currentGames[w].RuleSetType);
                    // Marks a latency that is still being measured.
                    if (currentGames[w].PingStatus == NetGamePingStatus.Improving)
                        colText[(int)ColumnTypes.kLatency] += " (*)";
                    // Only rows with full details get the SelectGame handler, so status rows
                    // cannot select a game.
                    rows[w] = new TableRowObject(columns, colText, w, visibleRowCount, true, ScreenManager.ButtonFont);
                    rows[w].triggerFired +=new EventHandler(SelectGame);
                }
                else if (currentGames[w].PingStatus == NetGamePingStatus.RemotePingRequestSent)
                {
                    // The other columns are blanked because colText is reused across iterations
                    // and would otherwise keep the previous row's values.
                    colText[(int)ColumnTypes.kMapName] = Global.m_UIText["AttemptContactHost"];

                    colText[(int)ColumnTypes.kGameName] = colText[(int)ColumnTypes.kPlayerCount] = colText[(int)ColumnTypes.kGameType]
                        = colText[(int)ColumnTypes.kLatency] = "";

                    rows[w] = new TableRowObject(columns, colText, w, visibleRowCount, false, ScreenManager.ButtonFont);
                }
                else if (currentGames[w].PingStatus == NetGamePingStatus.PunchThroughPingRequestSent)
                {
                    colText[(int)ColumnTypes.kMapName] = Global.m_UIText["AttemptNATPunchthrough"];

                    colText[(int)ColumnTypes.kGameName] = colText[(int)ColumnTypes.kPlayerCount] = colText[(int)ColumnTypes.kGameType]
                        = colText[(int)ColumnTypes.kLatency] = "";

                    rows[w] = new TableRowObject(columns, colText, w, visibleRowCount, false, ScreenManager.ButtonFont);
                }
                else if (currentGames[w].PingStatus == NetGamePingStatus.Failed)
                {
                    colText[(int)ColumnTypes.kMapName] = Global.m_UIText["HostBehindFirewall"];

                    colText[(int)ColumnTypes.kGameName] = colText[(int)ColumnTypes.kPlayerCount] = colText[(int)ColumnTypes.kGameType]
                        = colText[(int)ColumnTypes.kLatency] = "";

                    rows[w] = new TableRowObject(columns, colText, w, visibleRowCount, false, ScreenManager.ButtonFont);
                }
                else
                {
                    colText[(int)ColumnTypes.kMapName] = Global.m_UIText["PreparingContact"];

                    colText[(int)ColumnTypes.kGameName] = colText[(int)ColumnTypes.kPlayerCount] = colText[(int)ColumnTypes.kGameType]
                        = colText[(int)ColumnTypes.kLatency] = "";

                    rows[w] = new TableRowObject(columns, colText, w, visibleRowCount, false, ScreenManager.ButtonFont);
                }
            }

            // With no games, slot 5 shows a status message and every other slot is blank.
            if (currentGames.Count == 0)
            {
                for (int y = 0; y < visibleRowCount; ++y)
                {
                    menuItems[y + 5] = new TextObject("", new Rectangle(0, 0, 0, 0));
                    menuItems[y + 5].IsEnabled = false;
                }
                if (noServersFound)
                {
                    menuItems[5] = new TextObject(Global.m_UIText["NoGamesFound"],
                    gridPosition, ScreenManager.ButtonFont);
                }
                else
                {
                    menuItems[5] = new TextObject(Global.m_UIText["LookingForGames"], 
                        gridPosition, ScreenManager.ButtonFont);
                }
            }
            else
            {
                for (int y = 0; y < visibleRowCount; ++y)
                {
                    // Row objects are moved into slots 5 onward with RowNumber set to their
                    // on-screen position; slots past the end of the list are blanked.
                    if (topRowIndex + y < rows.Length)
                    {
                        rows[topRowIndex + y].RowNumber = y;
                        menuItems[y + 5] = rows[topRowIndex + y];
                    }
                    else
                    {
                        menuItems[y + 5] = new TextObject("", new Rectangle(0, 0, 0, 0));
                        menuItems[y + 5].IsEnabled = false;
                    }
                }

                // maxValue 0 means a single page, so the stepper stays disabled.
                if (page.maxValue >= 1)
                {
                    pageSelector.IsEnabled = true;
                }
                else
                {
                    pageSelector.IsEnabled = false;
                }

                // Highlights the selection only when it falls on the current page:
                // selectedRowIndex 22 with topRowIndex 20 highlights slot 7.
                if (selectedRowIndex != -1 && selectedRowIndex >= topRowIndex && selectedRowIndex - topRowIndex < visibleRowCount)
                {
                    menuItems[5 + (selectedRowIndex - topRowIndex)].IsHighlighted = true;
                }

                // Start refreshing games
                if (m_flashrefresh)
                {
                    // Without a connected master client nothing can be refreshed, so this mode
                    // ends at once.
                    if (NetManager.Instance.MasterClient == null || !NetManager.Instance.MasterClient.IsConnected)
                        m_flashrefresh = false;
                    for (int g = 0; g < currentGames.Count; ++g)
                    {
                        // At most one game is refreshed per frame, since sending sets the
                        // countdown above zero and later iterations fail the check.
                        if (m_refreshAll[g] == true && m_timetillnextrefresh < 0 &&
                            NetManager.Instance.MasterClient != null && NetManager.Instance.MasterClient.IsConnected)
                        {
                            m_refreshAll[g] = false;
                            m_timetillnextrefresh = 0.15f;
                            NetManager.Instance.MasterClient.RefreshGame(currentGames[g], NetTime.Now);

                            // Resort every refresh
                            currentGames.Sort(comparers[sortingType]);
                            // The mode ends once the last list position has been sent.
                            if (g >= currentGames.Count - 1)
                            {
                                m_flashrefresh = false;
                            }
                        }
                    }
                }
                else // apply filtering
                {
                    // These filters run only after the staggered refresh ends, when latency and
                    // player counts are known; the index advances only when a game is kept because
                    // RemoveAt shifts later entries down.
                    for (int g = 0; g < currentGames.Count; )
                    {
                        if (Global.devData.ServersPingLessThan.active && currentGames[g].RoundtripTime > Global.devData.m_maxPing.value)
                        {
                            currentGames.RemoveAt(g);
                        }
                        else if (Global.devData.ServersNotFull.active && currentGames[g].NumberOfPlayers == currentGames[g].MaxPlayers)
                        {
                            currentGames.RemoveAt(g);
                        }
                        else if (Global.devData.ServersNotEmpty.active && currentGames[g].NumberOfPlayers == 0)
                        {
                            currentGames.RemoveAt(g);
                        }
                        else
                            ++g;
                    }
                }
            }

            // Counts down the spacing between staggered refreshes.
            m_timetillnextrefresh -= ScreenManager.ElapsedTime;
        }

        /// <summary>
        /// Returns true when the source list size differs from the last call, and records the new
        /// size; returns false when no source is available.
        /// </summary>
        private bool GameCountChanged()
        {
            bool change = false;
            if (Global.devData.LANServers.active)
            {
                change = !(NetManager.Instance.LocalGames.Count == gameCount);
                gameCount = NetManager.Instance.LocalGames.Count;
            }
            else if (NetManager.Instance.MasterClient != null
                && NetManager.Instance.MasterClient.IsConnected)
            {
                change = !(NetManager.Instance.MasterClient.Games.Count == gameCount);
                gameCount = NetManager.Instance.MasterClient.Games.Count;
            }

            return change;
        }

        /// <summary>
        /// Picks the source list, removes games the browser options exclude, sorts, sizes rows,
        /// re-arms the staggered refresh and sets the page count.
        /// </summary>
        private void ApplyFilters()
        {
            if (Global.devData.LANServers.active
                || NetManager.Instance.IsLANGame)
            {
                currentGames = NetManager.Instance.LocalGames;
            }
            else if (NetManager.Instance.MasterClient != null
                && NetManager.Instance.MasterClient.IsConnected)
            {
                currentGames = NetManager.Instance.MasterClient.Games;
            }

            // Keeps currentGames non-null when no source is available.
            if (currentGames == null)
                currentGames = new List<PSNetGameInfo>();

            // Removals happen on the list just assigned; the index advances only for kept games
            // since RemoveAt shifts the rest down.
            for (int w = 0; w < currentGames.Count; )
            {
                if (!Global.devData.FindPasswordServers.active
                    && currentGames[w].Password != null && currentGames[w].Password != "")
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.FindTeamGames.active && currentGames[w].TeamPlay)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.FindFreeForAlls.active && !currentGames[w].TeamPlay)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.DedicatedServers.active && currentGames[w].IsDedicated)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.RegularServers.active && !currentGames[w].IsDedicated)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.Deathmatch.active && currentGames[w].RuleSetType == (byte)RuleSetTypes.Deathmatch)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.LightenUp.active && currentGames[w].RuleSetType == (byte)RuleSetTypes.Horse)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.NinjaBotzilla.active && currentGames[w].RuleSetType == (byte)RuleSetTypes.RedVersusBlues)
                {
                    currentGames.RemoveAt(w);
                }
                else if (!Global.devData.CaptureFlag.active && currentGames[w].RuleSetType == (byte)RuleSetTypes.CTF)
                {
                    currentGames.RemoveAt(w);
                }
                else
                {
                    ++w;
                }
            }

            // Sort.
            currentGames.Sort(comparers[sortingType]);
            // The rows array matches the filtered count; row objects are filled in by Update.
            rows = new TableRowObject[currentGames.Count];

            FlashRefresh();

            // Last page index: 45 games with 20 rows gives 2, i.e. pages 0, 1 and 2.
            page.maxValue = currentGames.Count / visibleRowCount;
        }

        /// <summary>
        /// This tab has no settings to save.
        /// </summary>
        public override void SaveChanges()
        {
        }

        /// <summary>
        /// Draws a translucent background strip under each column, alternating two greys, from the
        /// header top down spaceforTables pixels.
        /// </summary>
        public override void DrawRectangles(Rectangle screenRegion)
        {
            // draw the rectangles
            base.DrawRectangles(screenRegion);
            Color color1 = new Color(40, 40, 40, 200);
            Color color2 = new Color(60, 60, 60, 200);

            Rectangle gridRect = columns[(int)ColumnTypes.kGameName].Region;
            ScreenManager.DrawRectangle(
                new Rectangle(gridRect.Left, columns[(int)ColumnTypes.kGameName].Region.Top,
                columns[(int)ColumnTypes.kGameName].Region.Width, spaceforTables), color1);

            gridRect = columns[(int)ColumnTypes.kGameType].Region;
            ScreenManager.DrawRectangle(
                new Rectangle(gridRect.Left, columns[(int)ColumnTypes.kGameType].Region.Top,
                columns[(int)ColumnTypes.kGameType].Region.Width, spaceforTables), color2);

            gridRect = columns[(int)ColumnTypes.kMapName].Region;
            ScreenManager.DrawRectangle(
                new Rectangle(gridRect.Left, columns[(int)ColumnTypes.kMapName].Region.Top,
                columns[(int)ColumnTypes.kMapName].Region.Width, spaceforTables), color1);

            gridRect = columns[(int)ColumnTypes.kPlayerCount].Region;
            ScreenManager.DrawRectangle(
                new Rectangle(gridRect.Left, columns[(int)ColumnTypes.kPlayerCount].Region.Top,
                columns[(int)ColumnTypes.kPlayerCount].Region.Width, spaceforTables), color2);

            gridRect = columns[(int)ColumnTypes.kLatency].Region;
            ScreenManager.DrawRectangle(
                new Rectangle(gridRect.Left, columns[(int)ColumnTypes.kLatency].Region.Top,
                columns[(int)ColumnTypes.kLatency].Region.Width, spaceforTables), color1);

        }
    }
}
