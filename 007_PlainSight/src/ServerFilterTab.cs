/*
 * Builds a server-browser filter tab whose switchers and toggles are bound to shared settings in
 * Global.devData. The layout moves a single cursor vector through the given region: X advances by
 * the previous control's width plus spacing, and Y advances by the font's line spacing for each
 * new row. The regular and dedicated server toggles are paired by trigger handlers that switch the
 * other one back on, so at least one of the two stays active. SaveChanges has an empty body.
 */
using System;
using FenmeNia.ScreenSystem;
using UI = FenmeNia.Graphics.UI;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Lidgren.Network;
using FenmeNia;

namespace PlainSight
{
    public class ServerFilterTab : TabScreen
    {
        public ServerFilterTab(ContentManager content, ScreenManager screenManager)
            : base(content)
        {
            ParentScreenManager = screenManager;
        }

        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();

            Vector2 start = new Vector2(region.Left + 10, region.Top + 40);

            // In a LAN game the LAN servers setting is forced on before its switcher is built.
            if (NetManager.Instance.IsLANGame)
                Global.devData.LANServers.active = true;

            //server types
            menuItems.Add(new UI.SwitcherObject(Global.devData.LANServers, start));
            // Indents the toggles by the width of the "ServerTypes" text plus two spaces, one line
            // below the switcher.
            start.X += ScreenManager.TextFont.MeasureString(Global.m_UIText["ServerTypes"] + ":  ").X;
            start.Y += ScreenManager.TextFont.LineSpacing;
            UI.ToggleObject reg = new UI.ToggleObject(Global.devData.RegularServers, start);
            // If unticking regular leaves both server kinds off, CheckDedicated turns dedicated
            // on, so the filter never excludes every server.
            reg.triggerFired += new EventHandler(CheckDedicated);
            menuItems.Add(reg);
            // The next column starts after the last added control's width plus three spaces.
            start.X += menuItems[menuItems.Count-1].Region.Width + ScreenManager.TextFont.MeasureString("   ").X;
            UI.ToggleObject dedicated = new UI.ToggleObject(Global.devData.DedicatedServers, start);
            dedicated.triggerFired += new EventHandler(CheckRegular);
            menuItems.Add(dedicated);
            start.Y += ScreenManager.TextFont.LineSpacing;
            // Returns X to the same indent as the first toggle row so the password toggle lines up
            // under it.
            start.X = region.Left + 10 + ScreenManager.TextFont.MeasureString(Global.m_UIText["ServerTypes"] + ":  ").X;
            menuItems.Add(new UI.ToggleObject(Global.devData.FindPasswordServers, start));

            

            //gametypes
            start.Y += ScreenManager.TextFont.LineSpacing * 2;
            // The label goes at the left margin on the same row as the first game-type toggle.
            menuTitles.Add(new UI.TextObject(
                        Global.m_UIText["GameTypes"] + ": ",
                        new Vector2(region.Left + 10, start.Y),
                        ScreenManager.TextFont,
                        false));
            menuItems.Add(new UI.ToggleObject(Global.devData.Deathmatch, start));
            start.X += menuItems[menuItems.Count - 1].Region.Width + ScreenManager.TextFont.MeasureString("   ").X;
            menuItems.Add(new UI.ToggleObject(Global.devData.NinjaBotzilla, start));
            start.Y += ScreenManager.TextFont.LineSpacing;
            // Count - 2 is the Deathmatch toggle here, so LightenUp lands in Deathmatch's column
            // on the next row.
            start.X = menuItems[menuItems.Count - 2].Region.X;
            menuItems.Add(new UI.ToggleObject(Global.devData.LightenUp, start));
            // After LightenUp is added, Count - 2 is NinjaBotzilla, so CaptureFlag shares
            // LightenUp's row in the second column, completing a 2x2 grid.
            start.X = menuItems[menuItems.Count - 2].Region.X;
            menuItems.Add(new UI.ToggleObject(Global.devData.CaptureFlag, start));

            //servers not full/servers not empty
            start.Y += ScreenManager.TextFont.LineSpacing;
            start.Y += ScreenManager.TextFont.LineSpacing;
            // Count - 2 is now LightenUp, whose X is the Deathmatch column.
            start.X = menuItems[menuItems.Count - 2].Region.X;
            menuItems.Add(new UI.ToggleObject(Global.devData.ServersNotFull, start));
            start.Y += ScreenManager.TextFont.LineSpacing;
            menuItems.Add(new UI.ToggleObject(Global.devData.ServersNotEmpty, start));
            start.Y += ScreenManager.TextFont.LineSpacing;
            start.X += menuItems[menuItems.Count - 1].Region.Width + ScreenManager.TextFont.MeasureString(Global.devData.m_maxPing.name).X;
        }

        /// <summary>
        /// If both free-for-all and team game filters are off, team games is turned back on.
        /// </summary>
        private void CheckTeamGames(object sender, EventArgs e)
        {
            if (!Global.devData.FindFreeForAlls.active && !Global.devData.FindTeamGames.active)
            {
                Global.devData.FindTeamGames.active = true;
            }
        }

        private void CheckFreeForAlls(object sender, EventArgs e)
        {
            if (!Global.devData.FindTeamGames.active && !Global.devData.FindFreeForAlls.active)
            {
                Global.devData.FindFreeForAlls.active = true;
            }
        }

        /// <summary>
        /// Handler on the regular toggle: it re-enables dedicated only when both are off.
        /// </summary>
        private void CheckDedicated(object sender, EventArgs e)
        {
            if (!Global.devData.RegularServers.active && !Global.devData.DedicatedServers.active)
            {
                Global.devData.DedicatedServers.active = true;
            }
        }

        /// <summary>
        /// Handler on the dedicated toggle, the mirror of CheckDedicated.
        /// </summary>
        private void CheckRegular(object sender, EventArgs e)
        {
            if (!Global.devData.DedicatedServers.active && !Global.devData.RegularServers.active)
            {
                Global.devData.RegularServers.active = true;
            }
        }

        public override void SaveChanges()
        {
        }
    }
}
