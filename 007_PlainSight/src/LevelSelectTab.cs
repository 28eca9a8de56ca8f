/*
 * Shows a tab for picking which levels a networked game will play, and in what order. The
 * constructor creates a toggle and a preview image for every level. LoadContentToConstraints lays
 * out text inside the given region and then calls UpdateContextualMapDisplay. That method keeps
 * only the levels whose description lists the chosen game type and rebuilds the menu from them.
 * The filtered toggles, images and descriptions stay index-aligned with menuItems, which
 * mapSelected and Draw2D rely on. Checking a map appends its name to the shared GameInfo map list,
 * and Draw2D numbers the maps by their place in that list.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using MasterServerCommon;

using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;

namespace PlainSight
{
    public class LevelSelectTab : TabScreen
    {
        string[] m_levelNames;
        /// <summary>
        /// One toggle per level, in the same order as m_levelNames and m_levelImages. The filtered
        /// list below holds these same toggle objects, so the filter shares their active state.
        /// </summary>
        ToggleOption[] m_mapToggles;
        /// <summary>
        /// Levels matching the current game type. Entry i here pairs with menuItems[i],
        /// m_contextLevelImages[i] and m_contextDescriptions[i].
        /// </summary>
        List<ToggleOption> m_contextMapToggles;
        Texture2D[] m_levelImages;
        List<Texture2D> m_contextLevelImages;
        Texture2D m_noLevel;
        Vector2 m_imagePosition;
        Vector2 m_namePosition;

        /// <summary>
        /// -1 means no game type has been applied yet, so the first UpdateContextualMapDisplay call
        /// always rebuilds the list.
        /// </summary>
        int m_gameTypeIndex = -1;
        WrappedText m_portForward;
        List<WrappedText> m_descriptions;
        List<WrappedText> m_contextDescriptions;
        List<WrappedText> m_gameModeDescriptions;

        /// <summary>
        /// Kept from LoadContentToConstraints because Draw2D and UpdateContextualMapDisplay measure
        /// their layout from it.
        /// </summary>
        Rectangle m_constRegion;
        string m_lastGameType="undefined";

        public LevelSelectTab(ContentManager content) : base(content)
        {
            if (NetManager.Instance.IsDemo)
                m_levelNames = PSConstants.demoLevels;
            else
                m_levelNames = PSConstants.fullLevels;

            m_mapToggles = new ToggleOption[m_levelNames.Length];
            m_contextMapToggles = new List<ToggleOption>();

            m_contextLevelImages = new List<Texture2D>();
            m_contextDescriptions = new List<WrappedText>();

            m_levelImages = new Texture2D[m_levelNames.Length];

            // A fresh game info starts with an empty map list, so no maps are chosen when the tab
            // opens.
            NetManager.Instance.GameInfo = new PSNetGameInfo();
            for (int i = 0; i < m_levelNames.Length; ++i)
            {
                m_mapToggles[i] = new ToggleOption(m_levelNames[i], false);

                // Texture names are derived from level names. For example, "Bob's Yard v2" becomes
                // "Bob's_Yard_v2", then "Bobs_Yard_v2", then "Bobs_Yard".
                string filename = m_levelNames[i].Replace(' ', '_');
                filename = filename.Replace("'", "");
                filename = filename.Replace("_v2", "");

                m_levelImages[i] = ContentManager.Load<Texture2D>("Content/Textures/UI/levelselect/" + filename);

            }

            m_descriptions = new List<WrappedText>();
            m_gameModeDescriptions = new List<WrappedText>();

            m_noLevel = ContentManager.Load<Texture2D>("Content/Textures/UI/levelselect/Grey");
        }

        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();

            m_constRegion = region;
            Vector2 pos = new Vector2(region.Left + 25, region.Top + 25);

            // The first image's proportions size every preview, and its width is scaled to 85% of
            // the region height. For example, a region 400 high gives a picture 340 wide.
            float scale = (this.m_constRegion.Height * 0.85f) / (float)m_levelImages[0].Width;
            int picWidth = (int)(m_levelImages[0].Width * scale);
            int picHeight = (int)(m_levelImages[0].Height * scale);
            // The picture is anchored to the bottom-right corner, with a 25-unit margin scaled by
            // the vertical resolution ratio on both axes.
            m_imagePosition = new Vector2(m_constRegion.Right - picWidth - 25 * CreateGameScreen.m_screenResRatioY, m_constRegion.Bottom - picHeight - 25 * CreateGameScreen.m_screenResRatioY);


            menuItems.Clear();

            ToggleObject tmp;

            // The first ten levels go in one column and the rest in a second column a third of the
            // region's width to the right. For example, 14 levels split into 10 and 4.
            if (m_mapToggles.Length > 10)
            {
                for (int i = 0; i < 10; ++i)
                {
                    tmp = new ToggleObject(m_mapToggles[i], pos);
                    tmp.triggerFired += new EventHandler(mapSelected);
                    menuItems.Add(tmp);

                    pos.Y += ScreenManager.TextFont.LineSpacing;
                }

                pos.X += region.Width / 3;
                pos.Y = region.Top + 25;

                for (int i = 10; i < m_mapToggles.Length; ++i)
                {
                    tmp = new ToggleObject(m_mapToggles[i],pos);
                    tmp.triggerFired += new EventHandler(mapSelected);
                    menuItems.Add(tmp);

                    pos.Y += ScreenManager.TextFont.LineSpacing;
                }
            }
            else
            {
                for (int i = 0; i < m_mapToggles.Length; ++i)
                {
                    tmp = new ToggleObject(m_mapToggles[i], pos);
                    tmp.triggerFired += new EventHandler(mapSelected);
                    menuItems.Add(tmp);

                    pos.Y += ScreenManager.TextFont.LineSpacing;
                }
            }

            // This reads menuItems[0], so at least one level must exist.
            m_namePosition = new Vector2(menuItems[0].Region.Right + ScreenManager.TextFont.LineSpacing, pos.Y + (menuItems[0].Region.Height - ScreenManager.TextFont.LineSpacing) / 2);

            pos = m_imagePosition;
            pos.X += 15*CreateGameScreen.m_screenResRatioX;
            pos.Y += 10*CreateGameScreen.m_screenResRatioY;


            // One description per row of g_levelDescription. UpdateContextualMapDisplay reads
            // m_descriptions by level index, so these rows must follow the order of m_levelNames.
            for (int i = 0; i < PSConstants.g_levelDescription.GetLength(0); ++i)
            {
                m_descriptions.Add(new WrappedText(ScreenManager.TextFont, PSConstants.g_levelDescription[i, 2], pos, (int)(region.Width * .5f), false, WrappedText.Alignment.Left));
            }

            Vector2 portPos = m_namePosition;

            // ruleSetDescription has two columns, so Length / 2 is its row count, and this loop
            // stops one row before it. Every mode text is placed at the same spot inside the
            // picture area.
            for (int i = 0; i < PSConstants.ruleSetDescription.Length / 2 - 1; ++i)
            {
                portPos = pos;
                m_gameModeDescriptions.Add(new WrappedText(ScreenManager.TextFont, PSConstants.ruleSetDescription[i, 1], portPos, picWidth - (int)(20 * CreateGameScreen.m_screenResRatioY), false, WrappedText.Alignment.Left));
            }


            // The port hint sits three lines above the picture's bottom, measured from pos if the
            // loop ran at least once, otherwise from m_namePosition.
            portPos.Y += picHeight - 3 * ScreenManager.TextFont.LineSpacing;

            m_portForward = new WrappedText(ScreenManager.TextFont, string.Format(Global.m_UIText["PortForward"], NetManager.Instance.Peer.Configuration.Port), portPos, picWidth - (int)(20 * CreateGameScreen.m_screenResRatioY), false, WrappedText.Alignment.Left);

            // Because m_gameTypeIndex is still -1, this always rebuilds, replacing the full menu
            // built above with the levels for rule set 0.
            this.UpdateContextualMapDisplay(0, "Deathmatch");
        }

        void mapSelected(object sender, EventArgs e)
        {
            // The sender's menu position also indexes m_contextMapToggles, because both lists are
            // built in the same order.
            int index = this.menuItems.IndexOf((ToggleObject)sender);

            // Appending keeps the order in which maps were chosen, which Draw2D shows as numbers.
            // Removal takes out the first entry with that name.
            if (m_contextMapToggles[index].active)
                NetManager.Instance.GameInfo.MapList.Add(m_contextMapToggles[index].name);
            else
                NetManager.Instance.GameInfo.MapList.Remove(m_contextMapToggles[index].name);
        }

        public override void Draw2D()
        {
            base.Draw2D();

            //draw map order numbers
            int i = 0;
            string s;
            Vector2 nameOffset = Vector2.Zero;
            // Each chosen map's 1-based order is drawn just left of its toggle. The text is
            // right-aligned with a 5-unit gap, so the third map chosen shows "3".
            foreach (string songName in NetManager.Instance.GameInfo.MapList)
            {
                foreach (ToggleObject mapToggle in menuItems)
                {
                    if (mapToggle.Toggle.name == songName)
                    {
                        nameOffset = mapToggle.Position;
                        break;
                    }
                }

                ++i;
                s = i.ToString();
                nameOffset.X -= ScreenManager.TextFont.MeasureString(s).X + 5;

                ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, s, nameOffset, Color.White);
            }

            //draw image of highlighted map
            bool noSelection = true;


            // This picture geometry is recomputed the same way as in LoadContentToConstraints.
            float scale = (this.m_constRegion.Height * 0.85f) / (float)m_levelImages[0].Width;
            int picWidth = (int)(m_levelImages[0].Width * scale);
            int picHeight = (int)(m_levelImages[0].Height * scale);
            m_imagePosition = new Vector2(m_constRegion.Right - picWidth - 25 * CreateGameScreen.m_screenResRatioY, m_constRegion.Bottom - picHeight - 25 * CreateGameScreen.m_screenResRatioY);


            bool writeNoDesc = false;
            // Every highlighted item draws its picture and description, and a later one draws over
            // an earlier one.
            for (int i1 = 0; i1 < menuItems.Count; ++i1)
            {
                if (menuItems[i1].IsHighlighted)
                {
                   writeNoDesc = true;
                   ScreenManager.SpriteBatch.Draw(m_contextLevelImages[i1], new Rectangle((int)m_imagePosition.X, (int)m_imagePosition.Y, picWidth, picHeight), Color.White);
                   m_contextDescriptions[i1].Draw();
                   noSelection = false;
                }
            }

            // The grey placeholder fills the picture area when nothing is highlighted.
            if (noSelection)
                ScreenManager.SpriteBatch.Draw(m_noLevel, new Rectangle((int)m_imagePosition.X, (int)m_imagePosition.Y, picWidth, picHeight), Color.White);

            // With no highlighted map, the current game mode's description and the port-forwarding
            // hint take its place.
            if (!writeNoDesc)
            {
                m_gameModeDescriptions[m_gameTypeIndex].Draw();
                m_portForward.Draw();
            }

            //draw game name
            ScreenManager.DrawOutlinedString(ScreenManager.HudMedFont, m_lastGameType, new Vector2(m_constRegion.Left + 25, m_constRegion.Top + ScreenManager.HudMedFont.MeasureString(m_lastGameType).Y / 2), Color.White, Color.Black);
        }


        /// <summary>
        /// Returns whether gametype appears in the comma-separated list after the colon, ignoring
        /// spaces and case. For example, "Modes: Death Match, CTF" matches "deathmatch".
        /// </summary>
        bool LevelDescContains(string levelType, string gametype)
        {
            gametype=gametype.Replace(" ","");
            gametype = gametype.ToLowerInvariant();
            // levelType must contain a colon. Only the text between the first and second colon is
            // searched.
            string[] fulltype = levelType.Split(':');
                    
            string[] foundgames=fulltype[1].Split(',');
                for(int i=0; i<foundgames.Length;i++)
                {
                    foundgames[i] = foundgames[i].Replace(" ", "");
                    foundgames[i] = foundgames[i].ToLowerInvariant();
                    if (gametype == foundgames[i])
                        return true;
                }


            return false;
        }

        /// <summary>
        /// Looks up a level by exact, case-sensitive name in column 0 and returns its game-type
        /// list from column 3. The fixed fallback string is returned when no row matches.
        /// </summary>
        string GetLevelDesc(string levelName)
        {
            for (int i = 0; i < PSConstants.g_levelDescription.GetLength(0); ++i)
            {
                if (PSConstants.g_levelDescription[i, 0] == levelName)
                    return PSConstants.g_levelDescription[i, 3];
            }
            return "description not found";
        }

        /// <summary>
        /// Filters the levels to those playable under the given rule set and rebuilds the toggle
        /// menu from them, resetting any map choices. Calls with the current index change nothing.
        /// </summary>
        public void UpdateContextualMapDisplay(int gameTypeIndex, string gameName)
        {

            // The rule set's short name is the value compared against each level's game-type list.
            string gameShortName=PSConstants.g_ruleSets[gameTypeIndex];
            if (m_gameTypeIndex != gameTypeIndex)
            {
                m_lastGameType = gameName;
                m_gameTypeIndex = gameTypeIndex;
                Vector2 pos = new Vector2(m_constRegion.Left + 25, m_constRegion.Top + 50);

                menuItems.Clear();
                // The old selected index could point past the end of the new, shorter menu, so it
                // is reset to 0.
                selectedItem = 0;
                m_contextMapToggles.Clear();
                m_contextLevelImages.Clear();
                m_contextDescriptions.Clear();

                if (NetManager.Instance.GameInfo == null)
                    NetManager.Instance.GameInfo = new PSNetGameInfo();
                // Switching game type discards the chosen maps, and the loop below unchecks every
                // toggle to match.
                NetManager.Instance.GameInfo.MapList.Clear();

                for (int i = 0; i < m_mapToggles.Length; ++i)
                {
                    m_mapToggles[i].active = false;

                    string s = GetLevelDesc(m_mapToggles[i].name);
                    if (LevelDescContains(s,gameShortName))
                    {
                        // The image and description are added with the toggle so the three context
                        // lists stay index-aligned.
                        m_contextMapToggles.Add(m_mapToggles[i]);                        
                        m_contextLevelImages.Add(m_levelImages[i]);
                        m_contextDescriptions.Add(m_descriptions[i]);
                    }
                }

                ToggleObject tmp;

                // This is the same two-column layout as LoadContentToConstraints, but it starts 50
                // below the region top instead of 25.
                if (m_contextMapToggles.Count > 10)
                {
                    for (int i = 0; i < 10; ++i)
                    {
                        tmp = new ToggleObject(m_contextMapToggles[i], pos);
                        tmp.triggerFired += new EventHandler(mapSelected);
                        menuItems.Add(tmp);

                        pos.Y += ScreenManager.TextFont.LineSpacing;
                    }

                    pos.X += m_constRegion.Width / 3;
                    pos.Y = m_constRegion.Top + 50;

                    for (int i = 10; i < m_contextMapToggles.Count; ++i)
                    {
                        tmp = new ToggleObject(m_contextMapToggles[i], pos);
                        tmp.triggerFired += new EventHandler(mapSelected);
                        menuItems.Add(tmp);

                        pos.Y += ScreenManager.TextFont.LineSpacing;
                    }
                }
                else
                {
                    for (int i = 0; i < m_contextMapToggles.Count; ++i)
                    {
                        tmp = new ToggleObject(m_contextMapToggles[i], pos);
                        tmp.triggerFired += new EventHandler(mapSelected);
                        menuItems.Add(tmp);

                        pos.Y += ScreenManager.TextFont.LineSpacing;
                    }
                }

                // If no level matches the game type, the menu is left empty and m_namePosition
                // keeps its previous value.
                if (menuItems.Count > 0)
                {
                    m_namePosition = new Vector2(menuItems[0].Region.Right + ScreenManager.TextFont.LineSpacing, pos.Y + (menuItems[0].Region.Height - ScreenManager.TextFont.LineSpacing) / 2);

                    pos.X = m_constRegion.X + m_constRegion.Width / 3f;
                    pos.Y = m_constRegion.Y + 2f * m_constRegion.Height / 3f;
                }
            }
            
        }

        /// <summary>
        /// Does nothing here, because mapSelected writes each choice straight into
        /// GameInfo.MapList.
        /// </summary>
        public override void SaveChanges()
        {

        }
    }
}
