using System;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using MasterServerCommon;

namespace PlainSight
{
    /// <summary>
    /// Host set-up: the game type, the maps (LevelSelectTab) and the advanced options; Start
    /// fills GameInfo, sets up hosting, enters the match and announces it to the master server.
    /// </summary>
    public class CreateGameScreen : MultiPlayerScreen
    {
        // Scale of the screen against 1024x768, for LevelSelectTab's margins.
        public static float m_screenResRatioX = 1f, m_screenResRatioY = 1f;
        // Set by AdvancedGameOptionsTab: a LAN-only game is not announced to the master server.
        public static bool m_IsLANOnly;

        // The game types a host can choose, in the order of devData.ruleSet; each value is also
        // the type's row in PSConstants.g_ruleSets.
        static readonly RuleSetTypes[] g_gameTypes = { RuleSetTypes.Deathmatch, RuleSetTypes.TeamDeathmatch, RuleSetTypes.Horse, RuleSetTypes.RedVersusBlues, RuleSetTypes.CTF };
        static readonly string[] g_gameTypeNames = { "GTDM", "GTTDM", "GTLU", "GTNinjaBZilla", "GTCTF" };

        AdvancedGameOptionsTab m_advancedOptions;
        LevelSelectTab m_levelSelect;
        CollectionIndex m_gameType;
        IndexSelectorObject m_gameTypeSelector;
        TriggerObject m_start;

        public CreateGameScreen()
        {
            m_advancedOptions = new AdvancedGameOptionsTab(null);
            m_gameType = new CollectionIndex(Math.Min((int)Global.devData.ruleSet.value, g_gameTypes.Length - 1), g_gameTypes.Length - 1);
        }

        public override void LoadContent()
        {
            base.LoadContent();
            m_screenResRatioX = ScreenManager.ScreenWidth / 1024f;
            m_screenResRatioY = ScreenManager.ScreenHeight / 768f;
            LayOut(Global.m_UIText["HostGame"]);
            // LevelSelectTab starts a new GameInfo that collects the picked maps.
            m_levelSelect = new LevelSelectTab(ContentManager);
            m_advancedOptions.ContentManager = ContentManager;
            AddTab(m_levelSelect, m_region, 0);
            AddTab(m_advancedOptions, m_region, 1);

            Vector2 position = m_topButtons;
            AddButton(Global.m_UIText["LevelSelect"], ref position, delegate { ShowPage(0); });
            AddButton(Global.m_UIText["AdvancedOptions"], ref position, delegate { ShowPage(1); });
            position.X += ScreenManager.TextFont.MeasureString(Global.m_UIText["GameType"] + ": ").X;
            int width = (int)ScreenManager.TextFont.MeasureString(" Ninja! Ninja! Botzilla! ").X + ScreenManager.SelectorArrow[0].Width * 2;
            m_gameTypeSelector = new IndexSelectorObject(m_gameType, new Rectangle((int)position.X, (int)position.Y, width, ScreenManager.ButtonDefault[1].Height), false);
            m_gameTypeSelector.triggerFired += GameTypeChanged;
            menuItems.Add(m_gameTypeSelector);

            position = m_bottomButtons;
            AddButton(Global.m_UIText["Back"], ref position, Back);
            m_start = AddButton(Global.m_UIText["StartGame"], ref position, StartGame);
            ShowPage(0);
            GameTypeChanged(this, EventArgs.Empty);
        }

        void GameTypeChanged(object sender, EventArgs e)
        {
            m_levelSelect.UpdateContextualMapDisplay((int)g_gameTypes[m_gameType.index], Global.m_UIText[g_gameTypeNames[m_gameType.index]]);
        }

        /// <summary>
        /// Writes the chosen options to the settings and to GameInfo (whose map list holds the
        /// picked maps) and makes this peer the host.
        /// </summary>
        public void SetupGame()
        {
            m_advancedOptions.SaveChanges();
            Global.devData.ruleSet.value = (byte)m_gameType.index;
            DevMenuState.SaveVariables();

            NetManager net = NetManager.Instance;
            PSNetGameInfo info = net.GameInfo;
            RuleSetTypes type = g_gameTypes[m_gameType.index];
            info.RuleSetType = (byte)type;
            // As the dedicated server's ChangeRules: Red versus Blues and CTF are two-team games.
            info.TeamPlay = type == RuleSetTypes.TeamDeathmatch || type == RuleSetTypes.RedVersusBlues || type == RuleSetTypes.CTF;
            info.NumberOfTeams = info.TeamPlay && type != RuleSetTypes.TeamDeathmatch ? (byte)2 : Global.devData.numberOfTeams.value;
            info.MaxPlayers = Global.devData.maxPlayers.value;
            info.MaxBots = (byte)net.MaxBots;
            info.MaxScore = Global.devData.maxUnbankedScore.value;
            info.MaxPowerups = Global.devData.maxPowerups.value;
            info.OneHitKills = Global.devData.oneHitKills.active;
            info.IsDedicated = false;
            info.CurrentMapName = info.MapList[0];
            net.StartingRoundTime = Global.devData.roundLength.value;
            net.BotDifficulty = Global.devData.botDifficulty.value;
            net.SetupHosting();
        }

        void StartGame(object sender, EventArgs e)
        {
            SetupGame();
            ScreenManager manager = ParentScreenManager;
            manager.RemoveAllScreens(true);
            manager.AddScreen(GameplayScreen.Instance);
            NetManager.Instance.MasterClient.GameInfo = NetManager.Instance.GameInfo;
            if (!m_IsLANOnly)
                NetManager.Instance.MasterClient.SendHostingUpdate();
        }

        public override void Update()
        {
            base.Update();
            m_start.IsGrayedOut = NetManager.Instance.GameInfo.MapList.Count == 0;
        }

        public override void Draw2D()
        {
            base.Draw2D();
            string name = Global.m_UIText[g_gameTypeNames[m_gameType.index]];
            Rectangle r = m_gameTypeSelector.Region;
            Vector2 size = ScreenManager.TextFont.MeasureString(name);
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, Global.m_UIText["GameType"] + ": ", new Vector2(r.X - ScreenManager.TextFont.MeasureString(Global.m_UIText["GameType"] + ": ").X, r.Y + (r.Height - size.Y) / 2), Color.White, Color.Black);
            ScreenManager.DrawOutlinedString(ScreenManager.TextFont, name, new Vector2(r.X + (r.Width - size.X) / 2, r.Y + (r.Height - size.Y) / 2), Color.White, Color.Black);
        }
    }
}
