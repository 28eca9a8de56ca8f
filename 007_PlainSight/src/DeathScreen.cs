/*
 * Shows the local player's death summary: a top panel with score and multipliers, a bottom panel
 * with match statistics and the names caught in a self-detonation, a random tip and an exit or
 * upgrade prompt. LoadContent loads four panel textures and the keyed text table, then lays out
 * every element. DisplayChanged repeats that layout when the resolution changes. SetKiller must
 * run at each death: it resets the per-death fields, fills the score, header and name list, adds
 * to PSStatistics for a self-detonation, picks a tip and restarts the fade. Draw2D then advances
 * the fade state and draws everything from those fields each frame.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics;
using FenmeNia.Graphics.UI;

namespace PlainSight
{
    /// <summary>
    /// Game screen that draws only in 2D; its constructor turns the mouse cursor on so the robot
    /// image can be hovered.
    /// </summary>
    class DeathScreen : GameScreen
    {
        /// <summary>
        /// Indexes into m_positions, so kMaxElements gives the array size. Only kFonzeBot, which is
        /// 0, is also used as an index into m_meltdownTextures, where slot 0 is the robot image.
        /// </summary>
        public enum ScreenElements
        {
            kFonzeBot,

            kTopBox,
            kBottomBox,

            // Top
            kPoints,
            kMultipliers,
            kDetonationMultiplier,
            kDetonationPoints,
            /// <summary>
            /// The "No" entries position the numeric values that sit beside the label entries above
            /// them.
            /// </summary>
            kPointsNo,
            kMultipliersNo,
            kDetonationMultiplierNo,
            kDetonationPointsNo,

            // Bottom
            kYourGameStats,

            kKills,
            kDeaths,
            kEasyPrey,
            kNemesis,

            kKilledByMeltdown,
            /// <summary>
            /// Top-left corner of the first column of names in the self-detonation list; later
            /// columns are placed to its right.
            /// </summary>
            kNameStartPos,

            kTipPos,

            // Press space
            kSpaceToExit,
            kHeader,
            /// <summary>
            /// Must stay the last member because its value sizes m_positions.
            /// </summary>
            kMaxElements
        };

        /// <summary>
        /// Fade cycle that Draw2D steps through: FadeIn, then Display, then FadeOut, then Off.
        /// SetKiller restarts it at FadeIn. FadeIn is member 0, so a new screen also starts in
        /// FadeIn.
        /// </summary>
        public enum TextState
        {
            FadeIn,
            FadeOut,
            Display,
            Off
        };

        /// <summary>
        /// Scale factors from the design resolution to the real screen; they stay 1 until
        /// SetupScreenElementPositions runs.
        /// </summary>
        float m_screenResRatioX = 1.0f;
        float m_screenResRatioY = 1.0f;

        /// <summary>
        /// Alpha change per unit of frame time, so a full fade takes 1 / 2.5 = 0.4 units.
        /// </summary>
        const float m_fadeSpeed = 2.5f;
        float m_alpha;
        /// <summary>
        /// Time at full alpha before Draw2D switches from Display to FadeOut.
        /// </summary>
        float m_displayTime = 3.5f;
        TextState m_txtState;
        float m_displayTimeCnt;
        /// <summary>
        /// Each frame Draw2D copies m_alpha into the alpha of these colours.
        /// </summary>
        Color m_colourBlack, m_colourWhite;
        byte m_playerID;
        string m_killerText;
        /// <summary>
        /// Semicolon-separated "N. NAME" entries built by SetKiller; Draw2D splits them into
        /// columns of names.
        /// </summary>
        string m_killedByMeltdown = "";
        string m_headerText;
        /// <summary>
        /// Null until the first SetKiller; Draw2D skips the tip while it is null.
        /// </summary>
        string tipText;
        List<byte> m_victims;
        /// <summary>
        /// Positions for each ScreenElements entry. Many are offsets that Draw2D adds to the top
        /// box position, not absolute screen points.
        /// </summary>
        Vector2[] m_positions = new Vector2[(int)ScreenElements.kMaxElements];

        /// <summary>
        /// Set when the horizontal scale drops below 0.8. It selects a smaller font for some labels
        /// and limits name columns to 3 rows instead of 4.
        /// </summary>
        bool m_useSmallFonts;
        /// <summary>
        /// Slot order matters: Draw2D uses 0 for the robot, 1 for the lower panel, 2 for the upper
        /// panel and 3 for the robot shown when upgrades are available.
        /// </summary>
        Texture2D[] m_meltdownTextures;
        /// <summary>
        /// Rebuilt every frame in Draw2D, but only while perks are allowed and available.
        /// </summary>
        WrappedText m_clickForUpgradeScreen;
        BEText m_deathScreenText;

        /// <summary>
        /// Score for this death, set by SetKiller. It is one less than the character's
        /// LastUnbankedScore, or 0 when another player made the kill.
        /// </summary>
        float m_lastUnbankedScore;
        /// <summary>
        /// Number of victims plus the player on a self-detonation; 0 otherwise.
        /// </summary>
        int m_noKilledByMeltdown;
        /// <summary>
        /// Chain-kill multiplier taken on a self-detonation; 0 otherwise, which makes the total
        /// shown by Draw2D zero.
        /// </summary>
        int m_chainKillMultiplier;

        /// <summary>
        /// Loads the textures and the text table, then computes the layout, which needs the
        /// ScreenManager dimensions.
        /// </summary>
        public override void  LoadContent()
        {
            base.LoadContent();

            // Fixed size of four; Draw2D indexes slots 0 to 3 directly.
            m_meltdownTextures = new Texture2D[4];
            m_meltdownTextures[0] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/MeltdownHUD/UI_Fonzbot");
            m_meltdownTextures[1] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/MeltdownHUD/UI_lowerBox");
            m_meltdownTextures[2] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/MeltdownHUD/UI_upperBox");
            m_meltdownTextures[3] = ContentManager.Load<Texture2D>("Content/Textures/UI/InGameHUD/MeltdownHUD/upgrades");

            // details:
            m_deathScreenText = new BEText("deathScreen.txt");

            // Runs after the textures load so that the positions exist before the first Draw2D.
            SetupScreenElementPositions();
        }

        /// <summary>
        /// Returns true without any hit test while the displayUI dev flag is inactive. Otherwise it
        /// tests the mouse against the robot's position and texture size.
        /// </summary>
        public bool HasMouseOverFonzeBot()
        {
            if (!FenmeNia.Global.devData.displayUI.active)
            {
                return true;
            }
            // kFonzeBot is 0, so this also picks the robot texture from m_meltdownTextures.
            if (CheckForMouseOver(m_positions[(int)ScreenElements.kFonzeBot], m_meltdownTextures[(int)ScreenElements.kFonzeBot]))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds a rectangle at the given position, sized by the texture's own pixel width and
        /// height, and tests the mouse against it.
        /// </summary>
        bool CheckForMouseOver(Vector2 position, Texture2D texture)
        {
            Rectangle msFonzeBotRegion = new Rectangle();
            msFonzeBotRegion.X = (int)position.X;
            msFonzeBotRegion.Y = (int)position.Y;
            msFonzeBotRegion.Width = texture.Width;
            msFonzeBotRegion.Height = texture.Height;

            if (IsMouseWithinRegion(msFonzeBotRegion))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Comparisons are strict, so a point on the edge counts as outside. With Left 100 and
        /// Right 150, mouse X values of 100 and 150 fail and 125 passes; Y is tested the same way
        /// against Top and Bottom.
        /// </summary>
        public bool IsMouseWithinRegion(Rectangle region)
        {
            if (FenmeNia.IO.InputState.MousePosition.X > region.Left && FenmeNia.IO.InputState.MousePosition.X < region.Right &&
                FenmeNia.IO.InputState.MousePosition.Y < region.Bottom && FenmeNia.IO.InputState.MousePosition.Y > region.Top)
            {
                return true;
            }

            return false;           
        }

        /// <summary>
        /// Design coordinates are for 1280x800 in widescreen mode and 1024x768 otherwise. Each
        /// position below is a design value multiplied by the ratio for its axis.
        /// </summary>
        void SetupScreenElementPositions()
        {
            // Defined for 1280:
            if (FenmeNia.Global.devData.wideScreen.active)
            {
                // Example: a 1920x1200 widescreen gives ratios of 1.5 on both axes.
                m_screenResRatioX = ScreenManager.ScreenWidth / 1280.0f;
                m_screenResRatioY = ScreenManager.ScreenHeight / 800.0f;
            }
            else
            {
                // Example: 800x600 in normal mode gives X = 800 / 1024 = 0.78125 and Y = 0.78125,
                // so small fonts are used.
                m_screenResRatioX = ScreenManager.ScreenWidth / 1024.0f;
                m_screenResRatioY = ScreenManager.ScreenHeight / 768.0f;
            }

            // Only the horizontal ratio decides the font size.
            if (m_screenResRatioX < 0.8f)
            {
                m_useSmallFonts = true;
            }
            else
            {
                m_useSmallFonts = false;
            }

            // The extra 100 design pixels apply only to the elements placed directly on screen:
            // robot, both boxes, tip, exit prompt and header. The top-box-relative offsets already
            // move with the box, so they do not get it.
            float widescreenOffset = 0.0f;
            if (FenmeNia.Global.devData.wideScreen.active)
            {
                // Example: widescreen at 1280x800 puts the robot at (802, 100) and the top box at
                // (350, 170).
                widescreenOffset = 100.0f;
            }
            // UI_Fonzbot
            m_positions[(int)ScreenElements.kFonzeBot] = new Vector2((702.0f + widescreenOffset)*m_screenResRatioX, 100.0f * m_screenResRatioY);

            // UI_topBox
            m_positions[(int)ScreenElements.kTopBox] = new Vector2((250.0f + widescreenOffset) * m_screenResRatioX, 170.0f * m_screenResRatioY);

            // UI_bottomBox
            m_positions[(int)ScreenElements.kBottomBox] = new Vector2((250.0f + widescreenOffset) * m_screenResRatioX, 466.0f * m_screenResRatioY);

            // top

            // Points
            m_positions[(int)ScreenElements.kPoints] = new Vector2(355.0f * m_screenResRatioX, 50.0f * m_screenResRatioY);

            // Multipliers
            m_positions[(int)ScreenElements.kMultipliers] = new Vector2(355.0f * m_screenResRatioX, 70.0f * m_screenResRatioY);

            // DetonationMultiplier
            m_positions[(int)ScreenElements.kDetonationMultiplier] = new Vector2(355.0f * m_screenResRatioX, 90.0f * m_screenResRatioY);

            // DetonationPoints
            m_positions[(int)ScreenElements.kDetonationPoints] = new Vector2(355.0f * m_screenResRatioX, 130.0f * m_screenResRatioY);

            // PointsNo
            m_positions[(int)ScreenElements.kPointsNo] = new Vector2(418.0f * m_screenResRatioX, 50.0f * m_screenResRatioY);

            // MultipliersNo
            m_positions[(int)ScreenElements.kMultipliersNo] = new Vector2(418.0f * m_screenResRatioX, 70.0f * m_screenResRatioY);

            // DetonationMultiplierNo
            m_positions[(int)ScreenElements.kDetonationMultiplierNo] = new Vector2(418.0f * m_screenResRatioX, 90.0f * m_screenResRatioY);

            // DetonationPointsNo
            m_positions[(int)ScreenElements.kDetonationPointsNo] = new Vector2(385.0f * m_screenResRatioX, 130.0f * m_screenResRatioY);


            // bottom:

            // Your game statistics
            m_positions[(int)ScreenElements.kYourGameStats] = new Vector2(8.0f * m_screenResRatioX, 222.0f * m_screenResRatioY);

            // kills
            m_positions[(int)ScreenElements.kKills] = new Vector2(8.0f * m_screenResRatioX, 256.0f * m_screenResRatioY);

            // deaths
            m_positions[(int)ScreenElements.kDeaths] = new Vector2(8.0f * m_screenResRatioX, 276.0f * m_screenResRatioY);

            // easy prey
            m_positions[(int)ScreenElements.kEasyPrey] = new Vector2(510.0f * m_screenResRatioX, 256.0f * m_screenResRatioY);

            // nemesis
            m_positions[(int)ScreenElements.kNemesis] = new Vector2(510.0f * m_screenResRatioX, 276.0f * m_screenResRatioY);

            // killed by meltdown
            m_positions[(int)ScreenElements.kKilledByMeltdown] = new Vector2(8.0f * m_screenResRatioX, 298.0f * m_screenResRatioY);

            // first name
            m_positions[(int)ScreenElements.kNameStartPos] = new Vector2(16.0f * m_screenResRatioX, 330.0f * m_screenResRatioY);

            // tip:
            m_positions[(int)ScreenElements.kTipPos] = new Vector2((510.0f + widescreenOffset) * m_screenResRatioX, 615.0f * m_screenResRatioY);

            // PressSpaceToExit
            m_positions[(int)ScreenElements.kSpaceToExit] = new Vector2((510.0f + widescreenOffset) * m_screenResRatioX, 650.0f * m_screenResRatioY);

            // header
            m_positions[(int)ScreenElements.kHeader] = new Vector2((510.0f + widescreenOffset) * m_screenResRatioX, 50.0f * m_screenResRatioY);

        }

        /// <summary>
        /// Adds nothing to the base unload; the textures came through ContentManager.
        /// </summary>
        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
        }

        /// <summary>
        /// Starts fully transparent with an empty victim list and empty killer text, and makes the
        /// mouse visible.
        /// </summary>
        public DeathScreen()
            : base(true)
        {
            m_alpha = 0.0f;
            m_colourBlack = Color.Black;
            m_colourBlack.A = 0;
            m_colourWhite = Color.White;
            m_colourWhite.A = 0;

            m_victims = new List<byte>();
            m_killerText = "";

            m_visibleMouse = true;
        }

        /// <summary>
        /// Recomputes ratios, font size and positions so the layout follows the new display.
        /// </summary>
        public override void DisplayChanged()
        {
            base.DisplayChanged();

            SetupScreenElementPositions();
        }

        /// <summary>
        /// Forwards to the gameplay screen's input handling, so that input is processed while this
        /// screen is shown.
        /// </summary>
        public override void HandleInput()
        {
            GameplayScreen.Instance.HandleInput();
        }

        /// <summary>
        /// Advances the fade state by the frame time, then draws both panels, the robot, the score
        /// lines, statistics, the name columns, the tip and the prompt. The panels and text use
        /// fixed colours, and positions come from m_positions.
        /// </summary>
        public override void Draw2D()
        {
            float dt = ScreenManager.ElapsedTime;

            switch (m_txtState)
            {
                // Example: with dt = 0.016 alpha rises 0.04 per frame. It clamps at 1 after about
                // 25 frames and switches to Display.
                case TextState.FadeIn: m_alpha += dt * m_fadeSpeed;
                    if (m_alpha > 1.0f)
                    {
                        m_alpha = 1.0f;
                        m_txtState = TextState.Display;
                    }
                    break;
                // Clamps at 0 and switches to Off, mirroring FadeIn.
                case TextState.FadeOut: m_alpha -= dt * m_fadeSpeed;
                    if (m_alpha < 0.0f)
                    {
                        m_alpha = 0.0f;
                        m_txtState = TextState.Off;
                    }
                    break;
                // After more than 3.5 of accumulated time, the counter resets for the next cycle
                // and fading out begins.
                case TextState.Display: m_displayTimeCnt += dt;
                    if (m_displayTime < m_displayTimeCnt)
                    {
                        m_displayTimeCnt = 0.0f;
                        m_txtState = TextState.FadeOut;
                    }
                    break;
                // While Off, this runs every frame: alpha stays 0, the colours stay transparent,
                // and the local game screen's last-death flag and kill list are cleared.
                case TextState.Off: m_alpha = 0.0f;
                    m_alpha = 0.0f;
                    m_colourBlack = Color.Black;
                    m_colourBlack.A = 0;
                    m_colourWhite = Color.White;
                    m_colourWhite.A = 0;
                    CurrentGame.GameScreen.Local.LastDeathSelfExplosion = false;
                    CurrentGame.GameScreen.Local.LastKills.Clear();
                    break;
            }

            PSStatistics stats = PSStatistics.Instance;

            // Example: alpha 0.5 gives 127 after the byte cast truncates 127.5.
            m_colourWhite.A = (byte)(m_alpha * 255.0f);
            m_colourBlack.A = (byte)(m_alpha * 255.0f);

            // Draw Meltdown Panels:
            // background:
            Color drawColour = Color.White;
            // Upper panel (texture slot 2), stretched by both ratios at the top box position.
            ScreenManager.SpriteBatch.Draw(m_meltdownTextures[2], new Rectangle((int)m_positions[(int)ScreenElements.kTopBox].X,
                (int)m_positions[(int)ScreenElements.kTopBox].Y,
                (int)(m_meltdownTextures[2].Width * m_screenResRatioX),
                (int)(m_meltdownTextures[2].Height * m_screenResRatioY)), drawColour);

            // Actual computer:
            PSCharacterPerkSystem perkSystem = CurrentGame.GameScreen.Characters[(int)CurrentGame.GameScreen.LocalPlayerIndex].m_perkSystem;
            // The robot is drawn only when the rule set allows perks. It is gold and uses the
            // upgrade texture when perks are available. Its size always comes from the slot 0
            // robot texture.
            if (CurrentGame.GameScreen.RuleSet.AllowPerks)
            {
                drawColour = Color.White;
                if (perkSystem.AnyPerksAvailable())
                {
                    drawColour = Color.Gold;
                    ScreenManager.SpriteBatch.Draw(m_meltdownTextures[3], new Rectangle((int)m_positions[(int)ScreenElements.kFonzeBot].X,
                        (int)m_positions[(int)ScreenElements.kFonzeBot].Y,
                        (int)(m_meltdownTextures[(int)ScreenElements.kFonzeBot].Width * m_screenResRatioX),
                        (int)(m_meltdownTextures[(int)ScreenElements.kFonzeBot].Height * m_screenResRatioY)), drawColour);

                    // Click to view upgrades.
                    string clickForUpgradeScreen = m_deathScreenText["EnterUpgrade"];
                    // Placed 50 and 90 design pixels right of and below the robot's corner, with a
                    // wrap width of 200 scaled by the vertical ratio.
                    m_clickForUpgradeScreen = new WrappedText(ScreenManager.HudMedFont, clickForUpgradeScreen, new Vector2(m_positions[(int)ScreenElements.kFonzeBot].X + 50.0f * m_screenResRatioX, m_positions[(int)ScreenElements.kFonzeBot].Y + 90.0f * m_screenResRatioY),
                        (int)(200.0f * m_screenResRatioY), false, WrappedText.Alignment.Centre);
                    m_clickForUpgradeScreen.Draw();
                }
                else
                {
                    ScreenManager.SpriteBatch.Draw(m_meltdownTextures[(int)ScreenElements.kFonzeBot], new Rectangle((int)m_positions[(int)ScreenElements.kFonzeBot].X,
                        (int)m_positions[(int)ScreenElements.kFonzeBot].Y,
                        (int)(m_meltdownTextures[(int)ScreenElements.kFonzeBot].Width * m_screenResRatioX),
                        (int)(m_meltdownTextures[(int)ScreenElements.kFonzeBot].Height * m_screenResRatioY)), drawColour);
                }
            }
            // Header
            Vector2 stringSize = ScreenManager.HudFont.MeasureString(m_headerText);
            // Centred on the header X by subtracting half the measured width.
            ScreenManager.DrawOutlinedString(ScreenManager.HudFont, m_headerText, new Vector2(m_positions[(int)ScreenElements.kHeader].X - stringSize.X * 0.5f, m_positions[(int)ScreenElements.kHeader].Y),
                Color.White, Color.Transparent);
            
            // draw Score values:
            // Points:
            string pointsString = m_deathScreenText["Points"];
            stringSize = ScreenManager.HudSmallFont.MeasureString(pointsString);
            // Labels are right-aligned so they end at the top box position plus the element
            // offset. Example at ratio 1 without widescreen: 250 + 355 = 605.
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, pointsString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kPoints].X - stringSize.X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kPoints].Y),
                Color.White, Color.Transparent);

            // Number:
            string pointsNoString = m_lastUnbankedScore.ToString();
            stringSize = ScreenManager.HudSmallFont.MeasureString(pointsNoString);
            // Numbers are centred on their offset by subtracting half their width.
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, pointsNoString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kPointsNo].X - stringSize.X *0.5f, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kPointsNo].Y),
                Color.White, Color.Transparent);
            
            // Multipliers:
            string multipliersString = m_deathScreenText["Multipliers"];
            stringSize = ScreenManager.HudSmallFont.MeasureString(multipliersString);
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, multipliersString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kMultipliers].X - stringSize.X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kMultipliers].Y),
                Color.White, Color.Transparent);

            // Number:
            string multipliersNoString = "X" + m_chainKillMultiplier;
            stringSize = ScreenManager.HudSmallFont.MeasureString(multipliersNoString);
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, multipliersNoString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kMultipliersNo].X - stringSize.X * 0.5f, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kMultipliersNo].Y),
                Color.White, Color.Transparent);
            
            // Detonation multipliers:
            string detonationString = m_deathScreenText["DetonationPoints"];
            // Chosen once and reused for the detonation label, the statistics header and the
            // killed-by-you label.
            SpriteFont spriteFont = ScreenManager.HudMedFont;
            if (m_useSmallFonts)
            {
                spriteFont = ScreenManager.HudSmallFont;
            }
            else
            {
                spriteFont = ScreenManager.HudMedFont;
            }
            stringSize = spriteFont.MeasureString(detonationString);
            ScreenManager.DrawOutlinedString(spriteFont, detonationString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kDetonationPoints].X - stringSize.X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kDetonationPoints].Y),
                Color.White, Color.Transparent);

            // Number:
            float totalScore = m_lastUnbankedScore * m_chainKillMultiplier * m_noKilledByMeltdown;
            string totalPointsString = totalScore.ToString();
            stringSize = ScreenManager.HudMedFont.MeasureString(totalPointsString);
            // Starts half its width to the right of the offset instead of being centred on it.
            ScreenManager.DrawOutlinedString(ScreenManager.HudMedFont, totalPointsString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kDetonationPointsNo].X + stringSize.X*0.5f, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kDetonationPointsNo].Y),
                Color.White, Color.Transparent);
            
            // Statistics header:
            string ygsString = m_deathScreenText["GameStatistics"];
            stringSize = spriteFont.MeasureString(ygsString);
            ScreenManager.DrawOutlinedString(spriteFont, ygsString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kYourGameStats].X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kYourGameStats].Y),
                Color.White, Color.Transparent);

            // Kills
            int killsNo = stats.GetMatchCount(PSStatistics.Counts.Kill) + stats.GetMatchCount(PSStatistics.Counts.ExplodeKill);
            string killsString = m_deathScreenText["Kills"] + " " + killsNo;
            stringSize = ScreenManager.HudSmallFont.MeasureString(killsString);
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, killsString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kKills].X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kKills].Y),
                Color.White, Color.Transparent);

            // Deaths
            int deathsNo = stats.GetMatchCount(PSStatistics.Counts.Death) + stats.GetMatchCount(PSStatistics.Counts.ExplodeDeath);
            string deathsString = m_deathScreenText["Deaths"]  + " " + deathsNo;
            stringSize = ScreenManager.HudSmallFont.MeasureString(deathsString);
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, deathsString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kDeaths].X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kDeaths].Y),
                Color.White, Color.Transparent);

            // Easy prey:
            string easyPreyName = "LookNoob";
            string easyPreyString = m_deathScreenText["EasyPrey"]  + " " + easyPreyName;
            stringSize = ScreenManager.HudSmallFont.MeasureString(easyPreyString);
            
            // Nemesis
            string nemesisName = "LadyHawk";
            string nemesisKillsString = m_deathScreenText["Nemesis"] + " " + nemesisName;
            stringSize = ScreenManager.HudSmallFont.MeasureString(nemesisKillsString);
          
            // Killed by meltdown
            stringSize = ScreenManager.HudSmallFont.MeasureString(m_killedByMeltdown);
            char[] seperators = { ';' };
            // Empty entries are dropped, so the trailing ';' adds no blank name. An empty list
            // yields no names and the loop is skipped.
            string[] names = m_killedByMeltdown.Split(seperators, StringSplitOptions.RemoveEmptyEntries);
            float newColumnX = m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kNameStartPos].X;
            float newColumnY = m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kNameStartPos].Y;
            float nameColumnsSize = 0;
            int maxNameRows;
            // Names fill columns of 3 or 4 rows depending on the font size.
            if (m_useSmallFonts)
            {
                maxNameRows = 3;
            }
            else
            {
                maxNameRows = 4;
            }
            for (int i = 0; i < names.Length; ++i)
            {
                // At every multiple of maxNameRows, Y returns to the first row and X moves right
                // by the widest-name width found so far. At i = 0 that width is 0, so the first
                // column starts at the name start position. With 4 rows and 6 names, names 0 to 3
                // fill column one and names 4 and 5 fill column two.
                if (i % maxNameRows == 0)
                {
                    newColumnY = m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kNameStartPos].Y;
                    newColumnX += nameColumnsSize;
                }
                ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, names[i], new Vector2(newColumnX, newColumnY),
                Color.White, Color.Transparent);

                // The stored width includes a gap the width of "MM". A later name replaces it only
                // if it is wider than that padded value.
                if (nameColumnsSize < ScreenManager.HudSmallFont.MeasureString(names[i]).X)
                {
                    nameColumnsSize = ScreenManager.HudSmallFont.MeasureString(names[i]).X + ScreenManager.HudSmallFont.MeasureString("MM").X;
                }
                newColumnY += stringSize.Y;
            }

            // multiplier
            string detMultString = m_deathScreenText["DetonationMultiplier"]; 
            // Shows the victim count plus the player, so it is never below X1 on a
            // self-detonation.
            string multNumber = "X" + m_noKilledByMeltdown;
            stringSize = ScreenManager.HudSmallFont.MeasureString(multNumber);
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, multNumber, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kDetonationMultiplierNo].X - stringSize.X * 0.5f, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kDetonationMultiplierNo].Y),
                Color.White, Color.Transparent);

            stringSize = ScreenManager.HudSmallFont.MeasureString(detMultString);
            ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, detMultString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kDetonationMultiplier].X - stringSize.X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kDetonationMultiplier].Y),
                Color.White, Color.Transparent);

            // draw bottom box:
            ScreenManager.SpriteBatch.Draw(m_meltdownTextures[1], new Rectangle((int)m_positions[(int)ScreenElements.kBottomBox].X,
                (int)m_positions[(int)ScreenElements.kBottomBox].Y,
                (int)(float)(m_meltdownTextures[1].Width * m_screenResRatioX),
                (int)(float)(m_meltdownTextures[1].Height * m_screenResRatioY)), Color.White);
            
            // killed by you:
            string killedByYouString = m_deathScreenText["killedByYou"];
            stringSize = spriteFont.MeasureString(killedByYouString);
            ScreenManager.DrawOutlinedString(spriteFont, killedByYouString, new Vector2(m_positions[(int)ScreenElements.kTopBox].X + m_positions[(int)ScreenElements.kKilledByMeltdown].X, m_positions[(int)ScreenElements.kTopBox].Y + m_positions[(int)ScreenElements.kKilledByMeltdown].Y),
                Color.White, Color.Transparent);

            // Tip
            if (tipText != null)
            {
                stringSize = ScreenManager.TextFont.MeasureString(tipText);
                ScreenManager.DrawOutlinedString(ScreenManager.TextFont, tipText, new Vector2(m_positions[(int)ScreenElements.kTipPos].X - stringSize.X * 0.5f, m_positions[(int)ScreenElements.kTipPos].Y),
                    Color.White, Color.Black);
            }

            // Click
            string pressSpaceToExitString;
            // Same condition as the gold robot, so the prompt matches the robot shown above it.
            if (CurrentGame.GameScreen.RuleSet.AllowPerks && perkSystem.AnyPerksAvailable())
            {
                pressSpaceToExitString = m_deathScreenText["UpgradesAvailable"];
            }
            else
            {
                pressSpaceToExitString = m_deathScreenText["SpaceToExit"];
            }
            stringSize = ScreenManager.HudFont.MeasureString(pressSpaceToExitString);
            ScreenManager.DrawOutlinedString(ScreenManager.HudFont, pressSpaceToExitString, new Vector2(m_positions[(int)ScreenElements.kSpaceToExit].X - stringSize.X*0.5f, m_positions[(int)ScreenElements.kSpaceToExit].Y),
                Color.White, Color.Transparent);

        }

        /// <summary>
        /// Prepares the screen for a new death: records killer and victims, restarts the fade and
        /// resets the per-death values. It fills the header, name list and score, and picks a tip.
        /// On a self-detonation it also adds to PSStatistics, so calling it twice for one death
        /// counts twice.
        /// </summary>
        public void SetKiller(byte killer, List<byte> killed, bool wasSuicide)
        {
            m_playerID = killer;
            m_victims = killed;
            m_txtState = TextState.FadeIn;

            m_noKilledByMeltdown = 0;
            m_killerText = "";
            m_killedByMeltdown = "";
            m_chainKillMultiplier = 0;

            // Example: a LastUnbankedScore of 100 is shown as 99.
            m_lastUnbankedScore = CurrentGame.GameScreen.Characters[(int)CurrentGame.GameScreen.LocalPlayerIndex].LastUnbankedScore-1;

            

            // A self-detonation requires both the suicide flag and the local player as killer;
            // anything else takes the killed-by branch.
            if (wasSuicide && killer == CurrentGame.GameScreen.LocalPlayerIndex)
            {
                m_chainKillMultiplier = CurrentGame.GameScreen.Local.GetChainKillMultiplier();
                if (m_victims.Count > 0)
                {
                    string names = "";
                    foreach (byte victim in m_victims)
                    {
                        // Displayed numbers are the victim index plus one. Example: victim index 2
                        // becomes "3. NAME;".
                        names += (victim+1) + ". " + CurrentGame.GameScreen.Characters[victim].Name.ToUpperInvariant() +";";
                    }

                    m_killedByMeltdown += names;
                }
                // Counts the player too. Example: 3 victims give 4.
                m_noKilledByMeltdown = m_victims.Count + 1;
                // Example: score 99, chain 2 and 3 victims add 8 to Multiplier and 792 to
                // BankedPoints; the cast truncates any fraction.
                PSStatistics.Instance.AddToCount(PSStatistics.Counts.Multiplier, m_chainKillMultiplier * m_noKilledByMeltdown);
                PSStatistics.Instance.AddToCount(PSStatistics.Counts.BankedPoints, (int)(m_lastUnbankedScore * m_chainKillMultiplier * m_noKilledByMeltdown));

                // With no victims the header stays empty, because none of the branches below
                // match.
                m_headerText = "";
                if (m_victims.Count == 1)
                {
                    m_headerText = m_deathScreenText["NICE"] ;
                }
                else if (m_victims.Count == 2)
                {
                    m_headerText = m_deathScreenText["GOODSHOW"];
                }
                else if (m_victims.Count == 3)
                {
                    m_headerText = m_deathScreenText["IMPRESSIVE"];
                }
                else if (m_victims.Count == 4)
                {
                    m_headerText = m_deathScreenText["GRAND"];
                }
                else if (m_victims.Count >= 5)
                {
                    m_headerText = m_deathScreenText["WOW"];
                }
                // Several victims produce a multi-line text with one name per line; a single
                // victim produces one line.
                if (m_victims.Count > 1)
                {
                    string names = "";
                    foreach (byte victim in m_victims)
                    {
                        names += CurrentGame.GameScreen.Characters[victim].Name.ToUpperInvariant() +"\n";
                    }

                    m_killerText = m_deathScreenText["YOUCAUGHT"] + " " + m_victims.Count + m_deathScreenText["INBLAST"] + " \n" + names;
                }
                else if (m_victims.Count == 1)
                {
                    m_killerText = m_deathScreenText["YOUCAUGHT"] + " " + CurrentGame.GameScreen.Characters[m_victims[0]].Name.ToUpperInvariant() + " " + m_deathScreenText["INBLAST"];
                }
                
            }
            else
            {
                // The header names the killer in upper case. The score is zeroed, and both
                // multipliers stay at 0 from the reset above, so every score line shows 0.
                m_headerText = m_deathScreenText["YouWereKilledBy"] + " " + CurrentGame.GameScreen.Characters[m_playerID].Name.ToUpperInvariant()+"!";
                m_lastUnbankedScore = 0.0f;
            }

            // The four branches cover the values 0 to 3. The key is "TIP" plus the number, and
            // tips 0 to 2 have the current input names for the bound actions inserted. Any other
            // value leaves the previous tip in place.
            int randNo = FenmeNia.FastRandom.Instance.Next(4);

            if (randNo == 0)
            {
                tipText = string.Format(m_deathScreenText["TIP" + randNo], FenmeNia.Global.config.m_normalInputMap.GetInputName("Slam"));
            }
            else if (randNo == 1)
            {
                tipText = string.Format(m_deathScreenText["TIP" + randNo], FenmeNia.Global.config.m_normalInputMap.GetInputName("LockChange"));
            }
            else if (randNo == 2)
            {
                tipText = string.Format(m_deathScreenText["TIP" + randNo], FenmeNia.Global.config.m_normalInputMap.GetInputName("Block"), FenmeNia.Global.config.m_normalInputMap.GetInputName("Attack"));
            }
            else if (randNo == 3)
            {
                tipText = m_deathScreenText["TIP" + randNo];
            }
        }

        /// <summary>
        /// Nothing is drawn in 3D by this screen.
        /// </summary>
        public override void Draw3D()
        {

        }
    }
}
