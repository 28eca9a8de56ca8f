/*
 * Shows a welcome panel for the current game mode, with a rule comic and text pages laid over it,
 * and closes when the player confirms. LoadContent sizes the panel, loads the comic for the rule
 * set, builds the title and pages through SetText and adds an OK button; Draw2D draws the box, the
 * scaled comic, the title ornaments and the pages. Page positions come from welcome.txt entries
 * given in comic pixels and scaled with the comic, so the texture has to be loaded before SetText
 * runs. Confirming by button, Return or Space reports readiness and removes the screen.
 */
using System;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using FenmeNia.Graphics.UI;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia;
using Lidgren.Network;

namespace PlainSight
{
    public class WelcomeScreen : BaseListMenuScreen
    {
        private Rectangle m_region;
        private string m_title;
        private Vector2 m_titlePos;

        /// <summary>
        /// Copy of the panel rectangle, used for all comic scaling and centring.
        /// </summary>
        private Rectangle m_constRegion;

        private Texture2D m_gameDescTexture;

        private Vector2 m_imagePosition;

        private BEText m_welcomeText;

        /// <summary>
        /// Holds one entry per text block. Its length depends on the rule set, and Draw2D draws
        /// every entry.
        /// </summary>
        private WrappedText[] m_page;

        private float m_screenResRatio = ScreenManager.ScreenWidth / 1280f;

        //Constructor
        public WelcomeScreen(bool inGame)
            : base(true)
        {
        }

        //Methods
        public override void HandleInput()
        {
            base.HandleInput();

            // Return or Space does the same as pressing the OK button.
            if (Input.Return.TestSinglePress() || Input.Space.TestSinglePress())
            {
                confirmButton_triggerFired(this, null);
            }
        }

        public override void LoadContent()
        {
            base.LoadContent();
            m_welcomeText = new BEText("welcome.txt");

            float regionWidth, regionHeight;

            // The panel is 80% of the screen each way and centred; at 1280x720 it is 1024x576 at
            // (128, 72).
            regionWidth = ScreenManager.ScreenWidth * 0.8f;
            regionHeight = ScreenManager.ScreenHeight * 0.8f;

            float regionX = ScreenManager.ScreenWidth * 0.5f - regionWidth * 0.5f;
            float regionY = ScreenManager.ScreenHeight * 0.5f - regionHeight * 0.5f;

            m_region = new Rectangle((int)regionX, (int)regionY, (int)regionWidth, (int)regionHeight);

            // Rule sets without a case here, WeakestLink among them, leave m_gameDescTexture
            // unset, so Draw2D skips the comic for them.
            switch ((RuleSetTypes)NetManager.Instance.GameInfo.RuleSetType)
            {
                case RuleSetTypes.CTF:
                    m_gameDescTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/GameDescComics/capture_the_flag");
                    break;
                case RuleSetTypes.Deathmatch:
                    m_gameDescTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/GameDescComics/deathmatch");
                    break;
                case RuleSetTypes.Horse:
                    m_gameDescTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/GameDescComics/lightenup");
                    break;
                case RuleSetTypes.RedVersusBlues:
                    m_gameDescTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/GameDescComics/ninja_botzilla");
                    break;
                case RuleSetTypes.TeamDeathmatch:
                    m_gameDescTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/GameDescComics/team_deathmatch");
                    break;
            }
            
            m_constRegion = m_region;

            // menuPos starts at the panel's top centre and drops one title-font line; SetText
            // places the title from it.
            Vector2 menuPos = new Vector2(m_region.X + m_region.Width / 2, m_region.Y);

            menuPos.Y += (int)(ScreenManager.TitleFont.LineSpacing);

            SetText(menuPos);

            menuPos.Y = m_region.Bottom - ScreenManager.ButtonDefault[0].Height - 10 - ScreenManager.SelectorArrow[0].Height - 10;
            // Shifts left by half of two button widths plus the OK text width, roughly centring
            // the button on the panel.
            menuPos.X -= (ScreenManager.ButtonDefault[0].Width * 2 + (int)ScreenManager.ButtonFont.MeasureString(Global.m_UIText["OK"]).X) / 2;
            menuPos.Y = m_region.Bottom - ScreenManager.ButtonDefault[0].Height - 10;
            TriggerObject confirmButton = new TriggerObject(Global.m_UIText["OK"], menuPos, ButtonTypes.Normal);
            confirmButton.triggerFired += new EventHandler(confirmButton_triggerFired);
            menuItems.Add(confirmButton);
        }

        /// <summary>
        /// Reads an "X;Y;Width" entry from welcome.txt, given in the comic's own pixels, and maps
        /// it onto the screen with the same scale and centring that Draw2D uses. The comic is
        /// scaled to the panel height. For example, with scale 0.5 and the comic at (400, 50),
        /// "100;200;300" gives position (450, 150) and width 150.
        /// </summary>
        void GetTextPos(string textId, ref Vector2 textPos, ref int textWidth)
        {
            

            string posText = m_welcomeText[textId];

            // Split by ";" to get X, Y, Width
            string[] posSplit = posText.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);

            float panelHeight = m_constRegion.Height * 1;
            float scale = panelHeight / m_gameDescTexture.Height;

            int currWidth = (int)(m_gameDescTexture.Width * scale);
            int currHeight = (int)(m_gameDescTexture.Height * scale);

            m_imagePosition = new Vector2(m_constRegion.Center.X - (int)(currWidth * 0.5f), m_constRegion.Center.Y - (int)(currHeight * 0.5f));

            // X and Y must be non-negative whole numbers, since Convert.ToUInt32 throws on a minus
            // sign or on non-digits.
            textPos.X = Convert.ToUInt32(posSplit[0]);
            textPos.X = textPos.X * scale + m_imagePosition.X;
            textPos.Y = Convert.ToUInt32(posSplit[1]);
            textPos.Y = textPos.Y * scale + m_imagePosition.Y;

            textWidth = Convert.ToInt32(posSplit[2]);
            textWidth = (int)(textWidth * scale);
        }

        /// <summary>
        /// Builds one text page from the entry textId, placed and sized by the entry textId +
        /// "POS".
        /// </summary>
        WrappedText GetWrappedText(string textId)
        {
            string pageText = m_welcomeText[textId];

            Vector2 pos = Vector2.Zero;
            int width = 0;
            GetTextPos(textId + "POS", ref pos, ref width);

            float panelHeight = m_constRegion.Height * 1;
            float scale = panelHeight / m_gameDescTexture.Height;
            float fScale = 1.0f;


            // A comic that must shrink to half size or less gets the small HUD font. For example,
            // a 1200-pixel-high comic in a 576-pixel panel scales by 0.48 and so uses it.
            if (scale <= 0.5f)
                return new WrappedText(ScreenManager.HudSmallFont, pageText, pos, width, fScale, false, WrappedText.Alignment.Left);

            return new WrappedText(ScreenManager.TextFont, pageText, pos, width, fScale, false, WrappedText.Alignment.Left);
        }

        /// <summary>
        /// Sets the title and pages for the current rule set and adds the title to menuTitles.
        /// textPos and textWidth only matter for WeakestLink, whose pages are laid out inside the
        /// panel, inset by one title-font line on each side, instead of on the comic.
        /// </summary>
        private void SetText(Vector2 centre)
        {
            Vector2 textPos = new Vector2(m_region.Left + (int)ScreenManager.TitleFont.LineSpacing, centre.Y);
            textPos.Y += ScreenManager.TitleFont.LineSpacing * 2;
            int textWidth = m_region.Width - (2 * (int)ScreenManager.TitleFont.LineSpacing);

            
                switch ((RuleSetTypes)NetManager.Instance.GameInfo.RuleSetType)
                {
                    case RuleSetTypes.Deathmatch:
                        m_title = m_welcomeText["DM"];
                        m_page = new WrappedText[3];

                        m_page[0] = GetWrappedText("DM1");

                        m_page[1] = GetWrappedText("DM2");

                        m_page[2] = GetWrappedText("DM3");
                        break;
                    case RuleSetTypes.TeamDeathmatch:
                        m_title = m_welcomeText["TDM"];
                        m_page = new WrappedText[3];

                        m_page[0] = GetWrappedText("TDM1");

                        m_page[1] = GetWrappedText("TDM2");

                        m_page[2] = GetWrappedText("TDM3");
                        break;
                    case RuleSetTypes.Horse:
                        m_title = m_welcomeText["KOTK"];
                        m_page = new WrappedText[3];

                        m_page[0] = GetWrappedText("KOTK1");

                        m_page[1] = GetWrappedText("KOTK2");

                        m_page[2] = GetWrappedText("KOTK3");
                        break;
                    case RuleSetTypes.RedVersusBlues:
                        m_title = m_welcomeText["RVB"];
                        m_page = new WrappedText[2];

                        m_page[0] = GetWrappedText("RVB1");

                        m_page[1] = GetWrappedText("RVB2");
                        break;
                    case RuleSetTypes.WeakestLink:
                        m_title = m_welcomeText["WK"];
                        m_page = new WrappedText[3];
                        // The three pages are stacked, each below the one before.
                        m_page[0] = new WrappedText(ScreenManager.TextFont, m_welcomeText["WK1"], textPos, textWidth, false, WrappedText.Alignment.Left);
                        textPos.Y += m_page[0].GetHeight();
                        m_page[1] = new WrappedText(ScreenManager.TextFont, m_welcomeText["WK2"], textPos, textWidth, false, WrappedText.Alignment.Left);
                        textPos.Y += m_page[1].GetHeight();
                        m_page[2] = new WrappedText(ScreenManager.TextFont, m_welcomeText["WK3"], textPos, textWidth, false, WrappedText.Alignment.Left);
                        break;
                    case RuleSetTypes.CTF:
                        m_title = m_welcomeText["CTF"];
                        m_page = new WrappedText[3];

                        m_page[0] = GetWrappedText("CTF1");

                        m_page[1] = GetWrappedText("CTF2");

                        m_page[2] = GetWrappedText("CTF3");
                        break;
                }

            // Centres the title on centre.X and raises it by 20 pixels scaled to screen width; at
            // 1920 wide that is 30 pixels.
            m_titlePos = new Vector2(centre.X - ScreenManager.TitleFont.MeasureString(m_title).X / 2, centre.Y - (int)(20 * (ScreenManager.ScreenWidth / 1280f)));
            menuTitles.Add(new TextObject(m_title, m_titlePos, ScreenManager.TitleFont, false));
        }

        public override void Draw2D()
        {
            //~ Draw background screen
            ScreenManager.DrawFlourishBox(m_region, 210, true);


            // Recomputes the same scale and centring as GetTextPos, so the comic lines up with the
            // text placed over it.
            float panelHeight = m_constRegion.Height * 1;

            if (m_gameDescTexture != null)
            {
                float scale = panelHeight / m_gameDescTexture.Height;

                int currWidth = (int)(m_gameDescTexture.Width * scale);
                int currHeight = (int)(m_gameDescTexture.Height * scale);

                m_imagePosition = new Vector2(m_constRegion.Center.X - (int)(currWidth * 0.5f), m_constRegion.Center.Y - (int)(currHeight * 0.5f));

                ScreenManager.SpriteBatch.Draw(m_gameDescTexture,
                new Rectangle((int)m_imagePosition.X, (int)m_imagePosition.Y, currWidth, currHeight), Color.White);
            }

            // Two ornaments flank the title: one ends at the title's left edge, and a horizontally
            // flipped copy starts at its right edge. Both sit half an ornament height below the
            // title position.
            ScreenManager.SpriteBatch.Draw(ScreenManager.InfoBox[1], new Vector2(m_titlePos.X - ScreenManager.InfoBox[1].Width, m_titlePos.Y + ScreenManager.InfoBox[1].Height / 2), Color.White);
            ScreenManager.SpriteBatch.Draw(ScreenManager.InfoBox[1], new Rectangle((int)(m_titlePos.X + ScreenManager.TitleFont.MeasureString(m_title).X), (int)(m_titlePos.Y + ScreenManager.InfoBox[1].Height / 2), ScreenManager.InfoBox[1].Width, ScreenManager.InfoBox[1].Height), null, Color.White, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            
            for (int i = 0; i < m_page.Length; i++)
            {
                m_page[i].Draw();
            }

            // Base drawing runs after the comic and pages, so whatever it draws comes after them.
            base.Draw2D();
        }

        private void confirmButton_triggerFired(object sender, EventArgs e)
        {
            // A client sends a PlayerReady message with its player index only while its host
            // connection is connected; otherwise nothing changes and the screen stays open.
            if (!NetManager.Instance.IsHosting)
            {
                if (null != NetManager.Instance.HostConnection && NetManager.Instance.HostConnection.Status == NetConnectionStatus.Connected)
                {
                    NetBuffer buf = NetManager.Instance.Peer.CreateBuffer(2);
                    buf.Write((byte)NetworkOperations.PlayerReady);
                    buf.Write(CurrentGame.GameScreen.LocalPlayerIndex);
                    NetManager.Instance.SendToHost(buf, NetChannel.ReliableUnordered);
                    CurrentGame.GameScreen.Local.WaitingToPlay = false;
                    GameplayScreen.Instance.DrawDeathInfo = false;
                    ParentScreenManager.RemoveScreen(this, true);
                }
            }
            else
            {
                // The host sends no message and marks its own player spawnable on the server
                // directly.
                CurrentGame.GameScreen.Server.Players[CurrentGame.GameScreen.LocalPlayerIndex].Spawnable = true;
                    CurrentGame.GameScreen.Local.WaitingToPlay = false;
                    GameplayScreen.Instance.DrawDeathInfo = false;
                    ParentScreenManager.RemoveScreen(this, true);
            }
        }

        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
            m_welcomeText = null;
            m_page = null;

            // A hard exit also calls NetManager's HardExit after the text and pages are cleared.
            if (hardExit)
            {
                NetManager.Instance.HardExit();
            }
        }
        public override void BackScreen()
        { 
        }
    }
}
