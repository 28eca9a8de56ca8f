/*
 * Runs the shop screen for buying persistent perks. It lays nine perk slots out in a 3×3 grid and
 * shows the large card of the slot last highlighted. It also shows the player's currency as stored
 * by NetManager and sends purchase, currency and status requests to it. Every request raises a
 * shared static wait flag. While that flag is set, HandleInput ignores all input, and Draw2D
 * advances a 30-second countdown and, after two seconds, covers the screen with a waiting message.
 * The flag clears when ReceivedServerResponse is called. If the countdown runs out first, a
 * problem-connecting message box is shown and this screen is removed.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;


namespace PlainSight
{
    /// <summary>
    /// Overrides slot setup, content loading, input and drawing. The slot array, card array, slot
    /// textures and Draw helpers it uses are not declared in this class.
    /// </summary>
    class BuyPPerkScreen : PickPPerkScreen
    {

        /// <summary>
        /// kMaxElements comes after the two entries, so its value 2 equals the count of elements
        /// before it.
        /// </summary>
        public enum ScreenElements
        {
            kPointsToSpend,
            kConnectToServer,
            kMaxElements
        }


        /// <summary>
        /// Overwritten from NetManager.Instance.m_playerCurrency each time the balance is drawn, so
        /// it only mirrors the last stored value.
        /// </summary>
        int m_pointsToSpend = 0;

        /// <summary>
        /// Both buttons are created in LoadContentToConstraints, so HandleInput and Draw2D need
        /// that method to have run first.
        /// </summary>
        ClickableScreenElement m_quitBuyScreen;
        ClickableScreenElement m_buyPersistentPerk;

        /// <summary>
        /// Copied from the region passed to LoadContentToConstraints; the slot grid, the background
        /// and the waiting text are all placed from it.
        /// </summary>
        Rectangle m_region;

        
        /// <summary>
        /// Top-left of the large card image: left of slot 0 by 1.1 image widths, level with slot 0.
        /// </summary>
        Vector2 m_position;
        Vector2 m_textPosition;
        /// <summary>
        /// Starts as the default slot texture; HighlightPerk swaps in the matching card texture.
        /// </summary>
        Texture2D m_perkLargeImage;
        Texture2D m_buyPerkImage;
        Texture2D m_BackImage;

        Texture2D m_buyPerksBackground;
        


        /// <summary>
        /// Static, so it is one flag for every instance. A ReceivedServerResponse call ends the
        /// wait on any open buy screen, and HandleInput returns early whenever it is set.
        /// </summary>
        static bool m_waitingForServerResponse = false;
        /// <summary>
        /// Seconds left before the wait is treated as failed; it only counts down while the flag is
        /// set.
        /// </summary>
        float m_serverResponseTimeOut = 0.0f;

        /// <summary>
        /// Each call restarts the countdown at 30 seconds, so several requests in a row share one
        /// wait rather than stacking.
        /// </summary>
        public void WaitForServerResponse()
        {
            m_waitingForServerResponse = true;
            m_serverResponseTimeOut = 30;
        }

        /// <summary>
        /// Only clears the flag; the countdown value is left as is and is ignored until the next
        /// wait begins.
        /// </summary>
        public static void ReceivedServerResponse()
        {
            m_waitingForServerResponse = false;
        }

        /// <summary>
        /// m_lastDotCount remembers the last whole second of the countdown, so the dot count below
        /// advances once per second.
        /// </summary>
        private int m_lastDotCount = 0;
        private int m_dotCounter = 0;

        /// <summary>
        /// Called from Draw2D once per draw while waiting, so the countdown follows draw calls, not
        /// wall-clock time.
        /// </summary>
        public void UpdateServerResponseTimer()
        {
            // A fixed 1/60 s per call. Reaching zero takes 1800 calls: 30 seconds at 60 draws per
            // second, 60 seconds at 30.
            float timeStep = 1.0f / 60.0f;

            m_serverResponseTimeOut -= timeStep;

            // On timeout the wait ends, a message box with the ProblemConnecting text is added,
            // and the screen removes itself when a manager is set.
            if (m_serverResponseTimeOut < 0)
            {
                m_waitingForServerResponse = false;

                this.ParentScreenManager.AddScreen(new MessageBox(Global.m_UIText["ProblemConnecting"], true));
                if (ParentScreenManager != null)
                {
                    ParentScreenManager.RemoveScreen(this, true);
                }
            }
        }




        public BuyPPerkScreen(ContentManager content)
            : base(content)
        {
        }

        public BuyPPerkScreen(ScreenManager parent, ContentManager content)
            : base(content)
        {
            this.ParentScreenManager = parent;
        }

        string m_selectedPerkName = "";
        Vector2[] m_positions = new Vector2[2];

        /// <summary>
        /// Builds nine clickable slots in three rows of three. Each slot's id is its index, which
        /// HighlightPerk matches against card ids. Each slot's click runs HighlightPerk.
        /// </summary>
        protected override void SetupSelectionSlots(Rectangle region)
        {
            // Provisional values; LoadContentToConstraints replaces m_positions[0] after this
            // method returns.
            m_positions[0] = new Vector2(100, 100);
            m_positions[1] = new Vector2(200, 200);
            // Ten entries but only indices 0–8 are filled, so entry 9 stays null; HandleInput
            // skips null slots for this reason.
            m_perkSlots = new PerkSlot[10];

            int slotID = 0;

            // ty is the horizontal coordinate and tx the vertical one, as the Vector2 below shows.
            // The first column starts one slot-texture height right of the region's X, and the
            // first row 3.3% of the container height below its Y.
            int ty = m_region.X + m_slotTexture.Height;
            int tx = m_region.Y;
            tx += (int)(m_perkContainer.Height * 0.033f);

            for (int r = 0; r < 3; r++)
            {
                for (int c = 0; c < 3; c++)
                {
                    // Hit sizes are 70% of the slot texture height and 40% of its width; the same
                    // texture is set for both states.
                    m_perkSlots[slotID] = new PerkSlot(new Vector2((float)ty, (float)tx),
                                                       (int)(m_slotTexture.Height * 0.7f),
                                                       (int)(m_slotTexture.Width * 0.4f));
                    m_perkSlots[slotID].SetTextures(m_slotTexture, m_slotTexture);
                    m_perkSlots[slotID].m_perkId = slotID;

                    m_perkSlots[slotID].m_triggerFired += HighlightPerk;

                    // Columns are one texture height apart. With a 100 px tall texture, the
                    // columns sit at region X + 100, +200 and +300.
                    ty += m_slotTexture.Height;
                    slotID++;
                }
                ty = m_region.X + m_slotTexture.Height;
                // After each row, X resets and Y moves down by 57.4% of the texture height,
                // truncated; 100 px gives 57 px per row.
                tx += (int)(m_slotTexture.Height * 0.574f);
            }

            // Slot order fixes which name goes with which id; the name chosen here is what
            // BuyPersistentPerk sends in the purchase request.
            m_perkSlots[0].m_perkName = "ConstantShield";
            m_perkSlots[1].m_perkName = "FlameSword";
            m_perkSlots[2].m_perkName = "Stealth";
            m_perkSlots[3].m_perkName = "ChainDet";
            m_perkSlots[4].m_perkName = "SuckBomb";
            m_perkSlots[5].m_perkName = "VoidPerk";
            m_perkSlots[6].m_perkName = "Big";
            m_perkSlots[7].m_perkName = "DoubleExpl";
            m_perkSlots[8].m_perkName = "Unlock";
        }

        /// <summary>
        /// Loads textures, builds the grid and cards, places the buttons and card relative to slots
        /// 0 and 8, then asks the server for the currency balance and starts waiting.
        /// </summary>
        public override void LoadContentToConstraints(Rectangle region)
        {
            // Stored first because the grid layout in SetupSelectionSlots reads m_region.
            m_region = region;
            
            LoadCommonTextures();            

            SetupSelectionSlots(region);
            SetupPerkCards(region);

            m_perkLargeImage = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/perkSlot0");
            m_buyPerkImage = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/BuyPerk");
            m_BackImage = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/Back");
            m_buyPerksBackground = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/buy_perks_bg");


            // Back button: 90×45, placed 0.6 picked-slot widths left of slot 8 (bottom-right of
            // the grid) and 0.6 picked-slot heights below it.
            m_quitBuyScreen = new ClickableScreenElement(new Vector2(m_perkSlots[8].Position.X - m_pickedSlot1Tex.Width * 0.6f, m_perkSlots[8].Position.Y + m_pickedSlot1Tex.Height * 0.6f), 90, 45);
            m_quitBuyScreen.m_drawHitbox = false;
            m_quitBuyScreen.m_triggerFired += QuitBuyScreen;
            m_quitBuyScreen.SetTextures(m_BackImage, m_BackImage);

            // Buy button: same size and height as Back, aligned with slot 8's X.
            m_buyPersistentPerk = new ClickableScreenElement(new Vector2(m_perkSlots[8].Position.X, m_perkSlots[8].Position.Y + m_pickedSlot1Tex.Height * 0.6f), 90, 45);
            m_buyPersistentPerk.m_drawHitbox = false; 
            m_buyPersistentPerk.m_triggerFired += BuyPersistentPerk;
            m_buyPersistentPerk.SetTextures(m_buyPerkImage, m_buyPerkImage);


            m_position.X = m_perkSlots[0].Position.X - m_perkLargeImage.Width * 1.1f;
            m_position.Y = m_perkSlots[0].Position.Y;


            // Text anchor sits 1.2 large-image heights below the card, using the default texture's
            // size at load time.
            m_textPosition.X = m_perkSlots[0].Position.X - m_perkLargeImage.Width * 1.1f;
            m_textPosition.Y = m_perkSlots[0].Position.Y + m_perkLargeImage.Height * 1.2f;

            // Anchor for the balance text, which DrawPointsToSpend right-aligns to it: 120 px
            // right of the text anchor and 30 px above the image's height below it.
            m_positions[0] = new Vector2(m_textPosition.X + 120, m_textPosition.Y + m_perkLargeImage.Height - 30);

            // The screen opens already waiting, so input stays blocked until the first response or
            // the timeout.
            NetManager.Instance.GetPurchaseCurrency();
            WaitForServerResponse();
            

        }

        /// <summary>
        /// Left empty; this screen writes nothing here, and its changes are the network requests
        /// sent from its handlers.
        /// </summary>
        public override void SaveChanges()
        {

        }

        /// <summary>
        /// Fired by a slot. It shows the first card whose id equals the slot id and records that
        /// slot's perk name for the next purchase; if no card matches, the shown card and name stay
        /// unchanged.
        /// </summary>
        protected void HighlightPerk(object sender, EventArgs e)
        {
            PerkSlot perk = (PerkSlot)sender;

            if (perk != null && perk.m_perkId != -1)
            {
                for (int i = 0; i < m_perkCards.Length; i++)
                {
                    if (m_perkCards[i].m_perkId == perk.m_perkId)
                    {
                        m_perkLargeImage = m_perkCards[i].m_cardTexture;
                        m_selectedPerkName = perk.m_perkName;
                        return;
                    }

                }
            }

        }

        /// <summary>
        /// Ignores everything while a request is pending. Otherwise it reports newly collected
        /// stars, then passes input to the slots and the two buttons.
        /// </summary>
        public override void HandleInput()
        {
            if ( m_waitingForServerResponse )
            {
                return;
            }

            // A positive star count sends a currency update and starts a wait, so later calls
            // return early until the response arrives.
            if (PSPersistentPerkSystem.GetLastCollectedStars() > 0 && !m_waitingForServerResponse)
            {
                NetManager.Instance.UpdatePurchaseCurrency(PSPersistentPerkSystem.GetLastCollectedStars());
                WaitForServerResponse();
            }
           

            // Slots run in index order, and hitbox drawing is switched off for each one as it is
            // handled.
            for (int i=0; i < m_perkSlots.Length; i++ )
            {
                if (m_perkSlots[i] != null)
                {
                    m_perkSlots[i].HandleInput();
                    m_perkSlots[i].m_drawHitbox = false;

                    // The first triggered slot asks for purchase status and starts a wait. The
                    // break skips the remaining slots for this call only.
                    if (m_perkSlots[i].m_triggered)
                    {
                        NetManager.Instance.GetPurchaseStatus();
                        WaitForServerResponse();
                        break;

                    }
                }
            }

            // The buttons still get input on the call that started a wait above, since only the
            // slot loop was left.
            m_quitBuyScreen.HandleInput();
            m_buyPersistentPerk.HandleInput();
        }

        /// <summary>
        /// Sends the same currency request and wait that end LoadContentToConstraints.
        /// </summary>
        private void RetrievePointsToSpend()
        {
            NetManager.Instance.GetPurchaseCurrency();
            WaitForServerResponse();
        }

        /// <summary>
        /// Does nothing when no screen manager is set.
        /// </summary>
        void QuitBuyScreen(object sender, EventArgs e)
        {
            if (ParentScreenManager != null)
            {
                ParentScreenManager.RemoveScreen(this, true);
            }
            
        }

        /// <summary>
        /// Sends a purchase for the selected perk name, then currency and status requests, all
        /// covered by one wait. The first ReceivedServerResponse call ends that wait. Nothing is
        /// sent when no screen manager is set.
        /// </summary>
        void BuyPersistentPerk(object sender, EventArgs e)
        {
            if (ParentScreenManager != null)
            {
                NetManager.Instance.PurchaseRequest(m_selectedPerkName);
                NetManager.Instance.GetPurchaseCurrency();
                NetManager.Instance.GetPurchaseStatus();
                WaitForServerResponse();
            }
        }

        /// <summary>
        /// Reads the balance fresh on each draw, so it shows whatever NetManager stored most
        /// recently.
        /// </summary>
        void DrawPointsToSpend()
        {
            m_pointsToSpend = NetManager.Instance.m_playerCurrency;

             string txt = m_pointsToSpend.ToString();
             Vector2 size = ScreenManager.HudMedFont.MeasureString(txt);

             // Right-aligned and vertically centred on m_positions[0]. Text 40×20 px with the
             // anchor at (500, 300) is drawn at (460, 290).
             ScreenManager.DrawOutlinedString(ScreenManager.HudMedFont, txt, new Vector2(m_positions[0].X - size.X, m_positions[0].Y - size.Y * 0.5f), Color.White, Color.White);
        }


        /// <summary>
        /// Dims the whole screen and draws the buttons, slots, background, card and balance. While
        /// waiting, it also advances the timeout and may draw the waiting overlay.
        /// </summary>
        public override void Draw2D()
        {
            Rectangle screenArea = new Rectangle( 0,0,ScreenManager.ScreenWidth, ScreenManager.ScreenHeight);            
            // Alpha 240 of 255 leaves the scene behind only faintly visible.
            ScreenManager.DrawRectangle(screenArea, new Color(0,0,0,240));

            

            m_quitBuyScreen.Draw();
            m_buyPersistentPerk.Draw();

            DrawPerkSlots();
            DrawPerkIconSlots();
            DrawPerkStateSlots(false);

            // The offsets use the current large image's size, so the background shifts if a
            // highlighted card texture differs in size from the default.
            FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw( m_buyPerksBackground,           
                                                                    new Rectangle(  (int)(m_textPosition.X - m_perkLargeImage.Width * 0.27f),
                                                                                    (int)(m_region.Y - m_perkLargeImage.Height * 0.35f),
                                                                                    m_buyPerksBackground.Width,
                                                                                    m_buyPerksBackground.Height),
                                                                    Color.White);
            
            FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw( m_perkLargeImage,
                                                                new Rectangle((int)m_position.X, (int)m_position.Y, (int)m_perkLargeImage.Width, (int)m_perkLargeImage.Height),
                                                                Color.White);

           

            DrawPointsToSpend();

            // This is the only place the countdown advances, so a screen that is not drawn never
            // times out.
            if ( m_waitingForServerResponse )
            {
                UpdateServerResponseTimer();

                // The overlay shows only after two seconds of waiting (120 steps at 1/60), so
                // quick responses never flash it.
                if (m_serverResponseTimeOut < 28)
                {
                    // Fully opaque, so the whole UI is hidden while the message shows.
                    ScreenManager.DrawRectangle(screenArea, new Color(0, 0, 0, 255));            

                    string waitTxt = "waiting for server";

                    string dotTxt = "";
                    // Built from the counter before this draw's update, giving 0 to 4 dots.
                    for ( int j = 0; j < m_dotCounter ; j++)
                    {
                        dotTxt += ".";
                    }

                    // The integer part of the countdown changes once per counted second, so the
                    // dot count grows by one per second.
                    if (m_lastDotCount != (int)m_serverResponseTimeOut)
                    {
                        m_lastDotCount = (int)m_serverResponseTimeOut;
                        m_dotCounter++;

                        // Wraps 5 back to 0, giving the cycle 0,1,2,3,4,0 dots.
                        if (m_dotCounter > 4)
                        {
                            m_dotCounter = 0;
                        }

                    }
                



                    Vector2 size = ScreenManager.HudMedFont.MeasureString(waitTxt);

                    // Centred horizontally on the width without dots, so added dots extend to the
                    // right without moving the words; the top of the text sits at the region's
                    // vertical middle.
                    ScreenManager.DrawOutlinedString(ScreenManager.HudMedFont, waitTxt + dotTxt, new Vector2(m_region.X + m_region.Width * 0.5f - size.X * 0.5f, m_region.Y + m_region.Height * 0.5f), Color.White, Color.White);

                }
            }
        }

        /// <summary>
        /// Left empty; nothing three-dimensional is drawn for this screen.
        /// </summary>
        public override void Draw3D()
        {
        }

    }
}
