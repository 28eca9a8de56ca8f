using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// A menu screen hosting tab screens, each in its own region. Tabs of page -1 are always shown,
    /// the others only while their page is; a tab is laid out the first time it is shown. Back
    /// leads to the main menu.
    /// </summary>
    public class TabMenuScreen : BaseListMenuScreen
    {
        class Tab
        {
            public TabScreen screen;
            public Rectangle region;
            public int page;
            public bool loaded;
        }

        List<Tab> m_tabs = new List<Tab>();
        protected int m_page = -1;
        protected Rectangle m_region;
        protected Vector2 m_topButtons, m_bottomButtons;

        public TabMenuScreen()
            : base(true)
        {
            logo = false;
            fadeCentre = false;
            fadeLeft = true;
        }

        /// <summary>
        /// A title at the top, a row of buttons above the tab region and one below it.
        /// </summary>
        protected void LayOut(string title)
        {
            int w = ScreenManager.ScreenWidth, h = ScreenManager.ScreenHeight;
            int button = Math.Max(ScreenManager.ButtonDefault[1].Height, ScreenManager.ButtonFont.LineSpacing);
            menuTitles.Add(new TextObject(title, new Vector2(w / 20, h / 40), ScreenManager.TitleFont));
            m_region = new Rectangle(w / 20, h / 40 + ScreenManager.TitleFont.LineSpacing + button + 15, w * 9 / 10, 0);
            m_region.Height = h - m_region.Y - button - 25;
            m_topButtons = new Vector2(m_region.X, m_region.Y - button - 5);
            m_bottomButtons = new Vector2(m_region.X, m_region.Bottom + 10);
        }

        protected TriggerObject AddButton(string text, ref Vector2 position, EventHandler handler)
        {
            TriggerObject button = new TriggerObject(text, position, ButtonTypes.Normal);
            button.triggerFired += handler;
            menuItems.Add(button);
            position.X = button.Region.Right + 10;
            return button;
        }

        protected void AddTab(TabScreen tab, Rectangle region, int page)
        {
            m_tabs.Add(new Tab { screen = tab, region = region, page = page });
        }

        protected void ShowPage(int page)
        {
            m_page = page;
            foreach (Tab tab in Shown(false))
            {
                tab.loaded = true;
                tab.screen.LoadContentToConstraints(tab.region);
                // A tab may be drawn before the next frame's update (ServerInfoTab draws what Update read).
                tab.screen.Update();
            }
        }

        List<Tab> Shown(bool loaded)
        {
            return m_tabs.FindAll(t => t.loaded == loaded && (t.page == -1 || t.page == m_page));
        }

        /// <summary>
        /// Only tabs that were shown can hold changes.
        /// </summary>
        protected void SaveTabs()
        {
            foreach (Tab tab in m_tabs)
                if (tab.loaded)
                    tab.screen.SaveChanges();
        }

        protected void Back(object sender, EventArgs e)
        {
            BackScreen();
        }

        public override void BackScreen()
        {
            ParentScreenManager.RemoveScreensToCount(1, true);
            ParentScreenManager.AddScreen(new MainMenuScreen());
        }

        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
            m_tabs.Clear();
        }

        public override void HandleInput()
        {
            base.HandleInput();
            // A button or a tab may have left this screen.
            foreach (Tab tab in Shown(true))
                if (isActive)
                    tab.screen.HandleInput();
        }

        public override void Update()
        {
            base.Update();
            foreach (Tab tab in Shown(true))
                tab.screen.Update();
        }

        public override void Draw2D()
        {
            foreach (Tab tab in Shown(true))
            {
                tab.screen.DrawRectangles(tab.region);
                tab.screen.Draw2D();
            }
            base.Draw2D();
        }
    }
}
