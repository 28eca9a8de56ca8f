/*
 * Builds a perk-picking screen: a 3x3 grid of selectable perk slots, a column of three picked
 * slots, animated perk cards and a button that opens the buy screen. LoadContentToConstraints must
 * run before input or drawing, because it loads textures, lays out picked slots, grid slots and
 * then cards, restores saved picks and starts the purchase-status requests. Clicking a grid slot
 * goes through ChoosePerk to AddPerkToChosenSlots, which fills the next free picked slot and marks
 * its card chosen. Clicking a picked slot runs RemovePerk, which clears it and shifts later picks
 * forward. Both paths persist the picks through PSPersistentPerkSystem, and each HandleInput call
 * moves every card toward the slot that currently holds its perk.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using FenmeNia;
using FenmeNia.ScreenSystem;
using FenmeNia.Graphics.UI;
using PlainSight;
using Lidgren.Network;

namespace PlainSight
{
    class PickPPerkScreen : TabScreen
    {
        /// <summary>
        /// Grid slots. The array has ten entries, but SetupSelectionSlots fills only indices 0..8,
        /// so index 9 stays null and loops over this array null-check it.
        /// </summary>
        protected PerkSlot[] m_perkSlots;
        /// <summary>
        /// One card per grid perk, matched to slots by m_perkId. SetupPerkCards fills indices 0..8,
        /// so index 9 stays null.
        /// </summary>
        protected PerkCard[] m_perkCards;

        protected Texture2D m_slotTexture;
        protected Texture2D m_pickedSlot1Tex;
        protected Texture2D m_pickedSlot2Tex;
        protected Texture2D m_pickedSlot3Tex;
        protected Texture2D m_perkContainer;

        /// <summary>
        /// Sizes m_pickedPerks. SetupPickedSlots fills indices 0..2 explicitly, so this value and
        /// that method must change together.
        /// </summary>
        static int g_maxPerkAllowedInGame = 3;

        /// <summary>
        /// Counts the filled picked slots and is also the index of the next free one. This holds
        /// because ReorderSelectedPerks keeps filled slots packed at the front.
        /// </summary>
        int m_usedPerkSlots = 0;
        /// <summary>
        /// Purchase bit mask copied from NetManager. The perk in grid slot i is owned when bit i+1
        /// is set (see OwnsPerk).
        /// </summary>
        ulong m_purchasedPerks = 0;
        PerkSlot[] m_pickedPerks;

        private Rectangle m_region;

        ClickableScreenElement m_goToBuyScreen;

        Texture2D m_cantBuyTexture;
        Texture2D m_mustBuyTexture;
        Texture2D m_unavailableTexture;
        Texture2D m_goToShopTexture;

        /// <summary>
        /// Stays true while LoadContentToConstraints restores saved picks, so SaveSlotInfo does not
        /// rewrite and save the slots halfway through the restore.
        /// </summary>
        bool m_loading = true;

        BEText m_perkPriceList;

        /// <summary>
        /// Stacks three picked slots in a vertical column. Positions come from m_region, so
        /// m_region must be assigned before this runs.
        /// </summary>
        void SetupPickedSlots(Rectangle region)
        {
            m_usedPerkSlots = 0;
            //initial top left position
            int initialYPos = m_region.Y;
            // Starts 4% of the container height below the region's top edge.
            initialYPos += (int)(m_perkContainer.Height * 0.040f);
            int initialXPos = m_region.X;
            // Together with the next line, this centres a slot of width slotWidth*0.4 on a point
            // 21.5% of the container width from the left edge of the region.
            initialXPos -= (int)(m_slotTexture.Width * 0.4f * 0.5);
            initialXPos += (int)(m_perkContainer.Width * 0.43f * 0.5);


            //selected perks
            m_pickedPerks = new PerkSlot[g_maxPerkAllowedInGame];

            // Each picked slot gets its own numbered texture, and clicking any of them calls
            // RemovePerk with that slot as sender.
            m_pickedPerks[0] = new PerkSlot(new Vector2(initialXPos , initialYPos), (int)((float)m_slotTexture.Height * 0.7f), (int)((float)m_slotTexture.Width * 0.4f));
            m_pickedPerks[0].SetTextures(m_pickedSlot1Tex, m_pickedSlot1Tex);
            m_pickedPerks[0].m_triggerFired += new EventHandler(RemovePerk);

            // Each following slot sits 0.537 slot-texture heights below the one before it.
            initialYPos += (int)((float)m_slotTexture.Height * 0.537f);
            m_pickedPerks[1] = new PerkSlot(new Vector2(initialXPos, initialYPos), (int)((float)m_slotTexture.Height * 0.7f), (int)((float)m_slotTexture.Width * 0.4f));
            m_pickedPerks[1].SetTextures(m_pickedSlot2Tex, m_pickedSlot2Tex);
            m_pickedPerks[1].m_triggerFired += new EventHandler(RemovePerk);

            initialYPos += (int)((float)m_slotTexture.Height * 0.537f);
            m_pickedPerks[2] = new PerkSlot(new Vector2(initialXPos, initialYPos), (int)((float)m_slotTexture.Height * 0.7f), (int)((float)m_slotTexture.Width * 0.4f));
            m_pickedPerks[2].SetTextures(m_pickedSlot3Tex, m_pickedSlot3Tex);
            m_pickedPerks[2].m_triggerFired += new EventHandler(RemovePerk);
        }

        /// <summary>
        /// Must run after SetupSelectionSlots, since each card copies its start position and perk
        /// id from the grid slot with the same index.
        /// </summary>
        protected virtual void SetupPerkCards(Rectangle region)
        {
            m_perkCards = new PerkCard[m_perkSlots.Length];
                        
            // Stops at Length-1, so nine cards are built, using textures perkSlot0 to perkSlot8.
            for (int j = 0; j < m_perkSlots.Length - 1; ++j)
            {
                m_perkCards[j] = new PerkCard();
                m_perkCards[j].m_cardTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/perkSlot" + j);
                m_perkCards[j].m_position = m_perkSlots[j].Position;
                m_perkCards[j].m_perkId = m_perkSlots[j].m_perkId;
            }

        }
        
        /// <summary>
        /// Lays out nine slots in three rows of three. The perk id of each slot equals its index,
        /// so ids run from 0 to 8 row by row.
        /// </summary>
        protected virtual void SetupSelectionSlots(Rectangle region)
        {
            m_perkSlots = new PerkSlot[10];

            int count = 0;
            //initial top left position
            int initialXPos = m_region.X + m_slotTexture.Height;
            int initialYPos = m_region.Y;
            initialYPos += (int)((float)m_perkContainer.Height * 0.033f);


            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    m_perkSlots[count] = new PerkSlot(new Vector2(initialXPos, initialYPos), (int)((float)m_slotTexture.Height * 0.7f), (int)((float)m_slotTexture.Width * 0.4f));
                    m_perkSlots[count].SetTextures(m_slotTexture, m_slotTexture);
                    m_perkSlots[count].m_perkId = count;
                    // Clicking a grid slot calls ChoosePerk with that slot as sender.
                    m_perkSlots[count].m_triggerFired += new EventHandler(ChoosePerk);
                    initialXPos += m_slotTexture.Height;
                    ++count;
                }

                initialXPos = m_region.X + m_slotTexture.Height;
                // Resets to the first column and moves down 0.574 slot-texture heights for the
                // next row.
                initialYPos += (int)((float)m_slotTexture.Height * 0.574f);
            }
        }

        public void RenderPickedSlots()
        {

        }

        public void RenderSelectionSlots()
        {


        }

        public PickPPerkScreen(ContentManager content)
            : base(content)
        {

        }


        /// <summary>
        /// Only this constructor sets ParentScreenManager. Without it, GoToBuyPerkScreen does
        /// nothing.
        /// </summary>
        public PickPPerkScreen(ScreenManager parent, ContentManager content)
            : base(content)
        {
            ParentScreenManager = parent;
        }

        protected void LoadCommonTextures()
        {
            m_slotTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkSlot");

            m_pickedSlot1Tex = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/pickedSlot1");
            m_pickedSlot2Tex = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/pickedSlot2");
            m_pickedSlot3Tex = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/pickedSlot3"); 
            
            m_perkContainer = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/perk_container"); 


            m_cantBuyTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/cantBuy");
            m_mustBuyTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/mustBuy");
            m_unavailableTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/cantUse");
            m_goToShopTexture = ContentManager.Load<Texture2D>("Content/Textures/UI/highres/bg/perkslots/shop");
            
            // The BEText language is overridden only while the price list loads, then restored so
            // later BEText lookups keep the previous language.
            string prevLanguage = BEText.GetLanguage();
            BEText.SetLanguage("");
            m_perkPriceList = new BEText("pperkPriceList.txt");
            BEText.SetLanguage(prevLanguage);
        }

        /// <summary>
        /// Entry point that must run before HandleInput or Draw2D. The setup order matters because
        /// cards read grid slot positions, and the shop button is placed relative to
        /// m_perkSlots[8].
        /// </summary>
        public override void LoadContentToConstraints(Rectangle region)
        {
            m_region = region;

            LoadCommonTextures();

            SetupPickedSlots(region);
            SetupSelectionSlots(region);
            SetupPerkCards(region);
                        
            // Places a 90x45 shop button below grid slot 8, offset by 0.6 of the picked-slot
            // texture height.
            m_goToBuyScreen = new ClickableScreenElement(
                new Vector2(m_perkSlots[8].Position.X, m_perkSlots[8].Position.Y + (float)m_pickedSlot1Tex.Height * 0.6f),
                90, 45);
            m_goToBuyScreen.m_drawHitbox = false;
            m_goToBuyScreen.m_triggerFired += new EventHandler(GoToBuyPerkScreen);
            m_goToBuyScreen.SetTextures(m_goToShopTexture, m_goToShopTexture);


            // Restores the saved picks. A stored id of -1 marks an empty slot, and m_loading is
            // still true here, so SaveSlotInfo returns at once for each restored pick.
            PSPersistentPerkSystem.LoadVariables();

            for (int i = 0; i < g_maxPerkAllowedInGame; ++i)
            {
                int perkId = PSPersistentPerkSystem.GetPerkSlotId(i);
                if (perkId != -1)
                {
                    AddPerkToChosenSlots(perkId);
                }
            }
            m_loading = false;
          
            // Seeds NetManager's purchase mask from the locally stored bought perks, then asks for
            // the current purchase status and whether the user exists.
            NetManager.Instance.m_purchasedPerks = PSPersistentPerkSystem.g_boughtPerks;
            NetManager.Instance.GetPurchaseStatus();
            NetManager.Instance.UserExistsRequest();
        }

        public override void Update()
        {
        }

        /// <summary>
        /// Runs every HandleInput call, so m_purchasedPerks follows whatever NetManager holds at
        /// that moment.
        /// </summary>
        protected void UpdatePerkSlots()
        {
                m_purchasedPerks = NetManager.Instance.m_purchasedPerks;
        }

        /// <summary>
        /// For each card, finds the slot that currently holds its perk: a picked slot if the card
        /// is chosen, otherwise its grid slot. It then calls LerpFn with the card's own position
        /// and that slot's position.
        /// </summary>
        void UpdateCards()
        {
            for (int i = 0; i < m_perkCards.Length; ++i)
            {
                if (m_perkCards[i] != null)
                {
                    m_perkCards[i].Update();
                    if (m_perkCards[i].m_chosen)
                    {
                        for(int j = 0; j < m_pickedPerks.Length; ++j)
                        {
                            if (m_pickedPerks[j] != null && m_pickedPerks[j].m_perkId == m_perkCards[i].m_perkId)
                            {
                                m_perkCards[i].LerpFn(m_perkCards[i].m_position, m_pickedPerks[j].m_position);
                            }

                        }
                    }
                    else
                    {
                        for (int j = 0; j < m_perkSlots.Length; ++j)
                        {
                            if (m_perkSlots[j] != null && m_perkSlots[j].m_perkId == m_perkCards[i].m_perkId)
                            {
                                m_perkCards[i].LerpFn(m_perkCards[i].m_position, m_perkSlots[j].m_position);
                            }

                        }
                    }
                }
            }
        }

        static void ChoosePerkM(string message)
        {
            Console.WriteLine(message);
        }

        /// <summary>
        /// Grid slot ids equal their grid index, so the id passed on here is between 0 and 8.
        /// </summary>
        protected virtual void ChoosePerk(Object sender, EventArgs e)
        {
            PerkSlot slot = (PerkSlot)sender;
            if (slot != null )
            {
                AddPerkToChosenSlots(slot.m_perkId);
            }
        }

       
        /// <summary>
        /// Opens the buy screen in the same region and adds it on top of this screen through the
        /// parent manager.
        /// </summary>
        void GoToBuyPerkScreen(object sender, EventArgs e)
        {
            if (ParentScreenManager != null)
            {
                BuyPPerkScreen ppersk = new BuyPPerkScreen(ContentManager);
                
                ppersk.LoadContentToConstraints(m_region);
                ParentScreenManager.AddScreen(ppersk);
            }
        }

        /// <summary>
        /// Does nothing if the perk is already picked. Otherwise, while fewer than three slots are
        /// used, it writes the perk into the next free slot, marks its card chosen and saves that
        /// slot. When all three slots are full the pick is ignored, but SaveSlotInfo still runs.
        /// </summary>
        void AddPerkToChosenSlots(int perkId)
        {
            for (int i = 0; i < m_pickedPerks.Length; ++i)
            {
                if (m_pickedPerks[i].m_perkId == perkId)
                {
                    return;
                }
            }

            if (m_usedPerkSlots < g_maxPerkAllowedInGame)
            {
                m_pickedPerks[m_usedPerkSlots].m_perkId = perkId;
                MoveCardToTakenSlot(perkId, m_usedPerkSlots);              
                PSPersistentPerkSystem.SavePerkSlot(m_usedPerkSlots, perkId);
                ++m_usedPerkSlots;
            }
            SaveSlotInfo();
        }

        /// <summary>
        /// Only flags the card as chosen. UpdateCards later moves it toward the picked slot with
        /// the same perk id.
        /// </summary>
        void MoveCardToTakenSlot(int perkId, int takenSlotId)
        {
            for (int i = 0; i < m_perkCards.Length; ++i)
            {
                if (m_perkCards[i] != null && m_perkCards[i].m_perkId == perkId)
                {
                    m_perkCards[i].m_chosen = true;
                }
            }
        }

        /// <summary>
        /// Unflags the card only if some picked slot still holds the perk. For this reason
        /// RemovePerk calls it before setting that slot's id to -1.
        /// </summary>
        void MoveCardFromTakenSlot(int perkId)
        {
            for (int i = 0; i < m_pickedPerks.Length; ++i)
            {
                if (m_pickedPerks[i] != null && m_pickedPerks[i].m_perkId == perkId)
                {
                    for (int j = 0; j < m_perkCards.Length; ++j)
                    {
                        if (m_perkCards[j] != null && m_perkCards[j].m_perkId == perkId)
                        {
                            m_perkCards[j].m_chosen = false;
                        }
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Writes all three picked slot ids, including -1 for empty slots, then saves everything in
        /// one call. It returns early while m_loading is true.
        /// </summary>
        void SaveSlotInfo()
        {
            if (m_loading)
            {
                return;
            }
            for (int i = 0; i < m_pickedPerks.Length; ++i)
            {                
                PSPersistentPerkSystem.SavePerkSlot(i, m_pickedPerks[i].m_perkId);
            }
            PSPersistentPerkSystem.SaveVariables();
        }

        /// <summary>
        /// Finds the picked slot holding the clicked perk, releases its card, empties the slot and
        /// shifts the remaining picks forward. Clicking an empty slot (id -1) does nothing.
        /// </summary>
        protected virtual void RemovePerk(Object sender, EventArgs e)
        {
            if (m_usedPerkSlots >= 0)
            {
                PerkSlot slot = (PerkSlot)sender;
                if (slot != null && slot.m_perkId != -1 ) 
                {
                    for (int i = 0; i < g_maxPerkAllowedInGame; ++i)
                    {
                        if (m_pickedPerks[i].m_perkId == slot.m_perkId)
                        {
                            MoveCardFromTakenSlot(slot.m_perkId);
                            m_pickedPerks[i].m_perkId = -1;
                            --m_usedPerkSlots;
                            ReorderSelectedPerks(i);
                            
                            SaveSlotInfo();
                            return;
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Moves the freed -1 toward the end by swapping it with its neighbour. For example,
        /// removing at index 0 from [4,7,2] gives [-1,7,2], then [7,-1,2], then [7,2,-1]. This
        /// leaves m_usedPerkSlots = 2 pointing at the free slot.
        /// </summary>
        void ReorderSelectedPerks(int removedPerk)
        {
            for (int i = removedPerk; i < m_pickedPerks.Length; ++i)
            {
                if (m_pickedPerks[i] != null && m_pickedPerks[i].m_perkId == -1 && (i+1)<m_pickedPerks.Length)
                {
                    
                    int firstId = m_pickedPerks[i].m_perkId;
                    m_pickedPerks[i].m_perkId = m_pickedPerks[i + 1].m_perkId;

                    m_pickedPerks[i + 1].m_perkId = firstId;

                }
            }
        }

        public override void SaveChanges()
        {
        }

        /// <summary>
        /// Each group stops after its first triggered slot, so one click selects or removes at most
        /// one perk. The purchase mask is refreshed and the cards are moved after the input is
        /// handled.
        /// </summary>
        public override void HandleInput()
        {
            for (int i = 0; i < m_perkSlots.Length; ++i)
            {
                if (m_perkSlots[i] != null)
                {
                    m_perkSlots[i].HandleInput();
                    m_perkSlots[i].m_drawHitbox = false;
                    if (m_perkSlots[i].m_triggered)
                    {
                        break;
                    }
                }
            }

            for (int i = 0; i < m_pickedPerks.Length; ++i)
            {
                if (m_pickedPerks[i] != null)
                {
                    m_pickedPerks[i].HandleInput();
                    m_pickedPerks[i].m_drawHitbox = false;
                    if (m_pickedPerks[i].m_triggered)
                    {
                        break;
                    }
                }
            }

            m_goToBuyScreen.HandleInput();

            UpdatePerkSlots();
            UpdateCards();
        }

        public void DrawPerkSlots()
        {
            m_perkSlots[0].Draw();
            m_perkSlots[1].Draw();
            m_perkSlots[2].Draw();
            m_perkSlots[3].Draw();
            m_perkSlots[4].Draw();
            m_perkSlots[5].Draw();
            m_perkSlots[6].Draw();
            m_perkSlots[7].Draw();
            m_perkSlots[8].Draw();

        }

        /// <summary>
        /// Shifts by one before testing. Slot 0 checks bit 1 (value 2) and slot 8 checks bit 9
        /// (value 512), so bit 0 is never checked.
        /// </summary>
        public bool OwnsPerk(int perkSlot, ulong purchasedPerks)
        {
            perkSlot++;
            ulong bitId = (ulong)1 << perkSlot;

            if ((bitId & purchasedPerks) != 0)
            {
                return true;
            }

            return false;
        }

        
        /// <summary>
        /// Rebuilds m_mustBuy from the purchase mask each draw, and clears the gray-out for owned
        /// perks. Only one overlay is drawn per slot, checked in this order: cantUse, cantBuy,
        /// mustBuy.
        /// </summary>
        public void DrawPerkStateSlots(bool grayout)
        {
            m_purchasedPerks = NetManager.Instance.m_purchasedPerks;

            for (int i = 0; i < m_perkSlots.Length; ++i)
            {
                if (m_perkSlots[i] != null)
                {
                    if (!OwnsPerk(i, m_purchasedPerks))
                    {
                        m_perkSlots[i].m_mustBuy = true;
                    }
                    else
                    {
                        m_perkSlots[i].m_mustBuy = false;
                        m_perkSlots[i].m_grayedOut = false;
                    }
                    
                  
                    if (m_perkSlots[i].m_cantUse)
                    {
                        // Overlays are drawn at half texture size, matching the half-size
                        // container drawn in Draw2D.
                        ScreenManager.SpriteBatch.Draw(m_unavailableTexture, new Rectangle((int)m_perkSlots[i].m_position.X,
                        (int)m_perkSlots[i].m_position.Y, (int)((float)m_unavailableTexture.Width * 0.5f), (int)((float)m_unavailableTexture.Height * 0.5f)), Color.White);

                        if (grayout)
                            m_perkSlots[i].m_grayedOut = true;
                    }
                    else if (m_perkSlots[i].m_cantBuy)
                    {
                        ScreenManager.SpriteBatch.Draw(m_cantBuyTexture, new Rectangle((int)m_perkSlots[i].m_position.X,
                      (int)m_perkSlots[i].m_position.Y, (int)((float)m_cantBuyTexture.Width*0.5f), (int)((float)m_slotTexture.Height * 0.5f)), Color.White); 
                      
                      if (grayout)
                        m_perkSlots[i].m_grayedOut = true;
                    }
                    else if (m_perkSlots[i].m_mustBuy)
                    {
                        ScreenManager.SpriteBatch.Draw(m_mustBuyTexture, new Rectangle((int)m_perkSlots[i].m_position.X,
                      (int)m_perkSlots[i].m_position.Y, (int)((float)m_mustBuyTexture.Width*0.5f), (int)((float)m_slotTexture.Height*0.5f)), Color.White); 
                      if(grayout)
                        m_perkSlots[i].m_grayedOut = true;
                      else
                      {
                          // Prices are looked up by one-based keys, so slot 0 uses "PPerk1Cost".
                          // When the key has no entry, no price is drawn.
                          string key = "PPerk" + (i+1) + "Cost";
                          string priceString = m_perkPriceList[key];

                          if (priceString != null)
                          {
                              var size = ScreenManager.HudFont.MeasureString(priceString);
                              ScreenManager.DrawOutlinedString(ScreenManager.HudSmallFont, priceString, new Vector2(m_perkSlots[i].m_position.X , m_perkSlots[i].m_position.Y ), Color.White, Color.Transparent);
                          }
                      }
                    }                                      
                }
            }
        }



        public void DrawPerkIconSlots()
        {
           

            // Draws cards 0..8, which skips the null card at index 9.
            for (int i = 0; i < m_perkSlots.Length-1; ++i)
            {
                m_perkCards[i].Draw(m_region);
            }

        }

        /// <summary>
        /// Draw order sets layering: the container first, then picked and grid slots, then the
        /// cards above them, then the purchase overlays. Passing true grays out unusable or unowned
        /// slots, so no prices are drawn here.
        /// </summary>
        public override void Draw2D()
        {
            ScreenManager.SpriteBatch.Draw(m_perkContainer, new Rectangle((int)m_region.X,
                (int)m_region.Y, (int)((float)m_perkContainer.Width*0.5), (int)((float)m_perkContainer.Height*0.5)), Color.White);

            m_pickedPerks[0].Draw();
            m_pickedPerks[1].Draw();
            m_pickedPerks[2].Draw();

            DrawPerkSlots();
            DrawPerkIconSlots();
            DrawPerkStateSlots(true);


            m_goToBuyScreen.Draw();
            
        }

        public override void Draw3D()
        {
        }
    }
}
