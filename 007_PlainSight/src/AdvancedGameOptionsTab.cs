/*
 * Edits the advanced settings of a hosted game. The constructor copies the current values from
 * Global.devData into option objects, and LoadContentToConstraints builds widgets that edit those
 * same objects inside the given region. SaveChanges then reads the edited values back out into
 * Global.devData, NetManager.Instance.GameInfo and CreateGameScreen. The maximum-players option
 * exists only outside one-player games, and the constructor, layout and save all check
 * NetManager.Instance.IsOnePlayerGame before touching it, so that check must give the same answer
 * across all three calls.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Lidgren.Network;
using PlainSight;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;
using FenmeNia;
using FenmeNia.IO;

namespace PlainSight
{
    public class AdvancedGameOptionsTab : TabScreen
    {
        #region Data

        private ValueOption<uint> maxUnbankedScore;
        private ValueOption<byte> maxPowerups;
        private SwitcherOption oneHitKills;

        //bot difficulty
        private CollectionIndex botDifficulty;
        /// <summary>
        /// Kept in a field so Draw2D can place the difficulty label and value against its position
        /// and region; it stays null until layout has run.
        /// </summary>
        private IndexSelectorObject botDifficultyObj;

        // These pairs of objects are to toggle the password protection
        private ToggleOption passwordProtected;
        private ToggleOption LANOnly;

        // The strings unique to this name
        private StringOption gameName;
        private StringOption password;

        private ValueOption<int> roundLength;
        /// <summary>
        /// maxPlayers stays null in a one-player game because the constructor never creates it.
        /// </summary>
        private ValueOption<byte> maxPlayers, botCount;

        // The entry zones
        private TextEntryObject passwordEntry;
        private TextEntryObject gameNameEntry;

        #endregion

        #region initialization

        public AdvancedGameOptionsTab(ContentManager content)
            : base(content)
        {
            maxUnbankedScore = new ValueOption<uint>(Global.devData.maxUnbankedScore);
            maxPowerups = new ValueOption<byte>(Global.devData.maxPowerups);
            oneHitKills = new SwitcherOption(Global.devData.oneHitKills);

            // The game name starts from the saved server name, but both toggles always start off
            // whatever was last saved, so password protection and LAN mode must be chosen again on
            // each visit.
            gameName = new StringOption(Global.m_UIText["GameName"], Global.devData.servername.heldString, 15);
            passwordProtected = new ToggleOption(" Password protect", false);
            LANOnly = new ToggleOption(" LAN Game", false);
            password = new StringOption(Global.m_UIText["Password"], 15);

            roundLength = new ValueOption<int>(Global.devData.roundLength);
            if (NetManager.Instance.IsOnePlayerGame == false)
            {
                maxPlayers = new ValueOption<byte>(Global.devData.maxPlayers);
            }
            botCount = new ValueOption<byte>(Global.devData.numberOfBots);
            // The bound passed is the last valid index of PSLocalAI.botDifficulty, so the selector
            // can reach every entry of that array and Draw2D never indexes past its end.
            botDifficulty = new CollectionIndex((int)Global.devData.botDifficulty.value, PSLocalAI.botDifficulty.Length - 1);
        }

        #endregion

        #region content

        public override void LoadContentToConstraints(Rectangle region)
        {
            base.LoadContent();

            Vector2 position = new Vector2(region.Left + 10, region.Top + 25);
            // The entry starts just right of the measured width of the label plus ': ' and is as
            // wide as eighteen 'M' characters in the text font, so its width does not depend on
            // the typed name.
            gameNameEntry = new TextEntryObject(gameName, new Vector2(position.X + ScreenManager.TextFont.MeasureString(Global.m_UIText["GameName"] + ": ").X, position.Y), (int)ScreenManager.TextFont.MeasureString("MMMMMMMMMMMMMMMMMM").X, false, true, InputType.All, TextEntryObject.TitlePosition.Left);
            menuItems.Add(gameNameEntry);
            position.X = gameNameEntry.Region.Right + 10;
            ToggleObject lanToggle = new ToggleObject(LANOnly, position);
            menuItems.Add(lanToggle);

            position.X = region.Left + 10;
            // menuItems[0] is the game name entry, so the password row starts 10 pixels below it.
            position.Y = menuItems[0].Region.Bottom + 10;

            ToggleObject pwToggle = new ToggleObject(passwordProtected, position);
            // Each firing of the toggle flips the password entry's enabled state, so the entry
            // matches the toggle only because both start in the off state.
            pwToggle.triggerFired += new EventHandler(TogglePassword);
            menuItems.Add(pwToggle);
            position.X += pwToggle.Region.Width + 10;
            // The password entry stays disabled until the password toggle flips it.
            passwordEntry = new TextEntryObject(password, position, (int)(region.Width * 0.6f), false, true, InputType.All, TextEntryObject.TitlePosition.Right);
            passwordEntry.IsEnabled = false;
            menuItems.Add(passwordEntry);

            position.X = region.Left + 10;
            position.Y = passwordEntry.Region.Bottom + 10;

            menuItems.Add(new ValueObject<uint, UIntCalculator>(maxUnbankedScore, position, false));
            position.Y += ScreenManager.TextFont.LineSpacing;
            menuItems.Add(new ValueObject<byte, ByteCalculator>(maxPowerups, position, false));
            position.Y += ScreenManager.TextFont.LineSpacing;
            // The second advance leaves one blank line between the score and powerup rows and the
            // round settings below.
            position.Y += ScreenManager.TextFont.LineSpacing;

            menuItems[0].IsHighlighted = true;
            selectedItem = 0;

            menuItems.Add(new ValueObject<int, IntCalculator>(roundLength, position, false));
            position.Y += ScreenManager.TextFont.LineSpacing;

            if (NetManager.Instance.IsOnePlayerGame == false)
            {
                menuItems.Add(new ValueObject<byte, ByteCalculator>(maxPlayers, position, false));
                position.Y += ScreenManager.TextFont.LineSpacing;
            }

            menuItems.Add(new ValueObject<byte, ByteCalculator>(botCount, position, false));
            position.Y += ScreenManager.TextFont.LineSpacing;

            // The selector is shifted right by the width of the 'Bot Difficulty: ' label that
            // Draw2D paints to its left, is wide enough for ' Medium ' plus an arrow on each side,
            // and is as tall as the taller of a text line and an arrow image.
            botDifficultyObj = new IndexSelectorObject(botDifficulty, new Rectangle((int)position.X + (int)ScreenManager.TextFont.MeasureString("Bot Difficulty: ").X, (int)position.Y, (int)ScreenManager.TextFont.MeasureString(" Medium ").X + (ScreenManager.SelectorArrow[0].Width * 2), Math.Max((int)ScreenManager.TextFont.MeasureString("0").Y, ScreenManager.SelectorArrow[0].Height)), false);
            menuItems.Add(botDifficultyObj);
        }

        #region region change triggers


        private void TogglePassword(object sender, EventArgs e)
        {
            passwordEntry.IsEnabled = !passwordEntry.IsEnabled;
        }

        public override void SaveChanges()
        {
            Global.devData.maxUnbankedScore.value = maxUnbankedScore.value;
            Global.devData.maxPowerups.value = maxPowerups.value;
            Global.devData.oneHitKills.active = oneHitKills.active;

            // An empty name is advertised as the local player's name followed by "'s Game", while
            // the raw, possibly empty, name is what devData keeps, so the entry reopens empty.
            NetManager.Instance.GameInfo.ServerName = (gameName.heldString == "") ? NetManager.Instance.LocalPlayerName + "'s Game" : gameName.heldString;
            // The typed password is sent only while protection is on; otherwise an empty password
            // is sent even if text was entered.
            NetManager.Instance.GameInfo.Password = passwordProtected.active ? password.heldString : "";
            Global.devData.servername.heldString = gameName.heldString;
            Global.devData.roundLength.value = roundLength.value;
            NetManager.Instance.MaxBots = botCount.value;
            Global.devData.numberOfBots.value = botCount.value;

            if (NetManager.Instance.IsOnePlayerGame == false)
            {
                Global.devData.maxPlayers.value = maxPlayers.value;
                // In multiplayer the bot count is capped at the player limit, for example 6 bots
                // with a limit of 4 are saved as 4; in a one-player game the bot count is saved
                // unchanged.
                if (botCount.value > maxPlayers.value)
                {
                    NetManager.Instance.MaxBots = maxPlayers.value;
                    Global.devData.numberOfBots.value = maxPlayers.value;
                }
            }

            CreateGameScreen.m_IsLANOnly = LANOnly.active;

            // The selector index is stored as a byte, the same value the constructor casts back to
            // int when the tab is next built.
            Global.devData.botDifficulty.value = (byte)botDifficulty.index;
        }

        #endregion
        #endregion

        #region draw

        public override void Draw2D()
        {
            base.Draw2D();

            // bot difficulty title and selected value
            if (botDifficultyObj != null)
            {
                // Runs only once layout has created the selector; the label is drawn ending at the
                // selector's left edge and the current difficulty name is centred inside its
                // region both horizontally and vertically.
                string str = PSLocalAI.botDifficulty[botDifficulty.index];
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, "Bot Difficulty: ", new Vector2(botDifficultyObj.Position.X - ScreenManager.TextFont.MeasureString("Bot Difficulty: ").X, botDifficultyObj.Position.Y), Color.White, Color.Black);
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, str, new Vector2(botDifficultyObj.Position.X + (botDifficultyObj.Region.Width - ScreenManager.TextFont.MeasureString(str).X) / 2, botDifficultyObj.Position.Y + (botDifficultyObj.Region.Height - ScreenManager.TextFont.MeasureString(str).Y) / 2), Color.White, Color.Black);
            }
        }

        #endregion

    }
}
