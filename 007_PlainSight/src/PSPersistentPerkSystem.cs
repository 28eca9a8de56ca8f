/*
 * Keeps a three-slot perk loadout and shows it on screen. The loadout is static: selected perk ids
 * (-1 for an empty slot), a star count and a bought-perks mask, loaded from and saved to
 * Content/Ppfs.bin. Each instance tracks power, capped near 100, and per-slot cooldowns, both
 * moved by a fixed step on every Update call. UserPPerk checks power and cooldown, and
 * ActivatePPerk turns the perk's name into a network message to the host or handles it locally
 * when hosting. SetupTextures needs the slots filled first, by LoadVariables or SavePerkSlot, and
 * SetPositions must run before Draw2D places the icons.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FenmeNia.ScreenSystem;
using FenmeNia.Physics;
using FenmeNia.Entities.GameEntities;
using FenmeNia;
using Lidgren.Network;
using System.IO;
using FenmeNia.Entities;


namespace PlainSight
{
    public class PSPersistentPerkSystem : PSCharacterPerkSystem 
    {


        /// <summary>
        /// Written first by SaveToFile; LoadFromFile reads the rest only when the stored number is
        /// 1.
        /// </summary>
        const int g_ConfigVersionNo = 1;

        public static ulong g_boughtPerks = 0; 

        /// <summary>
        /// Perk id per slot; -1 marks an empty slot, and Update, LeftToReuse, Draw2D and UserPPerk
        /// all skip it.
        /// </summary>
        static int[] m_selectedPerkId = new int[3];
        static int m_starCount = 0;
        static Vector2 m_position;

        float m_power;

        static Texture2D[] m_pperkIcons;

        float[] m_coolDown = new float[3];
        /// <summary>
        /// Wait time recorded when a slot's wait begins; DrawTimedFill divides the remaining wait
        /// by it to size the dark fill.
        /// </summary>
        float[] m_coolDownFrom = new float[3];
        Rectangle m_robotFillRect;
        Vector2 m_robotFillPosition;

        /// <summary>
        /// Starts true, so the first Draw2D records the initial waits; UserPPerk sets it again
        /// after each activation.
        /// </summary>
        bool m_touch = true;


        public PSPersistentPerkSystem() { }


        public static void ClearSelectedPerks()
        {
            m_selectedPerkId[0] = -1;
            m_selectedPerkId[1] = -1;
            m_selectedPerkId[2] = -1;
        }


        /// <summary>
        /// An empty slot (-1) falls to GetIconName's default, so every slot gets a texture even
        /// when unused.
        /// </summary>
        public static void SetupTextures(ContentManager content)
        {
            m_pperkIcons = new Texture2D[3];
            m_pperkIcons[0] = content.Load<Texture2D>(GetIconName(m_selectedPerkId[0]));
            m_pperkIcons[1] = content.Load<Texture2D>(GetIconName(m_selectedPerkId[1]));
            m_pperkIcons[2] = content.Load<Texture2D>(GetIconName(m_selectedPerkId[2]));

        }


        /// <summary>
        /// Ids 0 to 8 follow the order of SetupTechTree; any other id, including -1, gets the chain
        /// icon.
        /// </summary>
        static string GetIconName(int perkId)
        {
            switch (perkId)
            {
                case 0:
                    return "Textures/UI/powerups/icon_shield";
                case 1:
                    return "Textures/UI/powerups/icon_flame";
                case 2:
                    return "Textures/UI/powerups/icon_stealth";
                case 3:
                    return "Textures/UI/powerups/icon_chain";
                case 4:
                    return "Textures/UI/powerups/icon_vacuumbomb";
                case 5:
                    return "Textures/UI/powerups/icon_perkvoid";
                case 6:
                    return "Textures/UI/powerups/icon_targetdecoy";
                case 7:
                    return "Textures/UI/powerups/icon_bigbang";
                case 8:
                    return "Textures/UI/powerups/icon_breaklock";
                default:
                    return "Textures/UI/powerups/icon_chain";
            }
        }

        public static void SetPositions(Vector2 boxPos) {

            m_position = boxPos;
            m_position.X -= 64;
            m_position.Y += 22; // Wat? magic numbers in code ... no biggy, and it works for the moment

        }

        /// <summary>
        /// slot must be 0 to 2; other values make the array access throw.
        /// </summary>
        static public void SavePerkSlot(int slot, int perkId)
        {
            m_selectedPerkId[slot] = perkId;
        }

        static public int GetPerkSlotId(int slot)
        {
            return m_selectedPerkId[slot];
        }

        static public int GetLastCollectedStars()
        {
            return m_starCount;
        }


        public override void SetupTechTree()
        {
            // MUST BE IN SAME ORDER AS PERKID!
            AddPerk("Shield",           "NA", 60, 90);
            // GetIconName maps ids to icons in this same order, so adding or moving an entry means
            // changing both.
            AddPerk("FlameSword",       "NA", 60, 90);
            AddPerk("Stealth",          "NA", 50, 90);
            AddPerk("ChainDet",         "NA", 40, 60);
            AddPerk("SuckBomb",         "NA", 50, 100);
            AddPerk("VoidPerk",         "NA", 50, 100);
            AddPerk("Big",              "NA", 100, 120);
            AddPerk("DoubleExplosion",  "NA", 100, 60);
            AddPerk("Unlock",           "NA", 25, 30);


        }


        /// <summary>
        /// Moves timers by a fixed 1/60 per call, whatever the real frame time, so a cooldown of 60
        /// lasts 3600 calls. Power grows by the same step only while the local player is not dead.
        /// </summary>
        public void Update()
        {

            for (int i = 0; i < 3; i++)
            {
                if (m_selectedPerkId[i] != -1)
                {
                    if (m_coolDown[i] > 0)
                    {
                        m_coolDown[i] -= 0.016666668f;
                        if (m_coolDown[i] < 0) m_coolDown[i] = 0;
                    }

                }
            }

            if (!((GameplayScreen)CurrentGame.GameScreen).Local.CurrentFrameState.IsActive(ActionStates.Dead))
            {
                // The check comes before the add, so power can end slightly above 100: 99.99
                // becomes about 100.0067.
                if (m_power < 100) m_power += 0.016666668f;
            }
        }

        /// <summary>
        /// Despite its name, the argument is a slot index. Returns the larger of the power still
        /// needed for that slot's perk and its cooldown, never below 0. For example, cost 60 with
        /// power 45 leaves 15; with a cooldown of 20, 20 is shown.
        /// </summary>
        private float LeftToReuse(int perkId)
        {
            float left = 0;

            if (m_selectedPerkId[perkId] != -1)
            {
                float p = m_perkTree[m_selectedPerkId[perkId]].m_cost - m_power;
                float c = m_coolDown[perkId];
                // for the display, we want to show the biggest wait time
                float m = 0;
                if (p > c) m = p;
                else m = c; 

                if (m < 0) m = 0;
                left = m;
            }
            return left;
        }


        public void Draw2D()
        {
           

            int perkBoxSize = 64; // could be a variable for multiplayer modes, if we need to make space on the screen?

            Vector2 perkIconSize = new Vector2(perkBoxSize, perkBoxSize);

            Color cool = Color.Gray;
            cool.A = 150;

            // Records each slot's wait once per activation, so the fill shrinks from full to empty
            // as the wait runs out.
            if (m_touch)
            {
                for (int i = 0; i < 3; i++)
                {
                    m_coolDownFrom[i] = LeftToReuse(i);
                }
                m_touch = false;
            }


            // Nothing is drawn unless the developer UI display setting is active.
            if (FenmeNia.Global.devData.displayUI.active)
            {

                if (m_selectedPerkId[0] != -1)
                {
                    ScreenManager.SpriteBatch.Draw(m_pperkIcons[0], new Rectangle((int)m_position.X, (int)m_position.Y, (int)perkIconSize.X, (int)perkIconSize.Y), Color.White);

                    // A slot still waiting gets a translucent grey copy of its icon and the dark
                    // fill on top.
                    if (LeftToReuse(0) != 0)
                    {
                        ScreenManager.SpriteBatch.Draw(m_pperkIcons[0], new Rectangle((int)m_position.X, (int)m_position.Y, (int)perkIconSize.X, (int)perkIconSize.Y), cool);
                        DrawTimedFill(0);
                    }
                }

                if (m_selectedPerkId[1] != -1)
                {
                    ScreenManager.SpriteBatch.Draw(m_pperkIcons[1], new Rectangle((int)m_position.X, (int)(m_position.Y + perkBoxSize * 1), (int)perkIconSize.X, (int)perkIconSize.Y), Color.White);

                    if (LeftToReuse(1) != 0)
                    {
                        ScreenManager.SpriteBatch.Draw(m_pperkIcons[1], new Rectangle((int)m_position.X, (int)(m_position.Y + perkBoxSize * 1), (int)perkIconSize.X, (int)perkIconSize.Y), cool);
                        DrawTimedFill(1);
                    }
                }

                if (m_selectedPerkId[2] != -1)
                {
                    ScreenManager.SpriteBatch.Draw(m_pperkIcons[2], new Rectangle((int)m_position.X, (int)(m_position.Y + perkBoxSize * 2), (int)perkIconSize.X, (int)perkIconSize.Y), Color.White);

                    if (LeftToReuse(2) != 0)
                    {
                        ScreenManager.SpriteBatch.Draw(m_pperkIcons[2], new Rectangle((int)m_position.X, (int)(m_position.Y + perkBoxSize * 2), (int)perkIconSize.X, (int)perkIconSize.Y), cool);
                        DrawTimedFill(2);
                    }
                }


                int powerHovering = (int)m_power;
                string placement = "power: " + powerHovering.ToString() + "%";
                Vector2 stringPos = ScreenManager.TextFont.MeasureString(placement);
            }
        }

        public void OwnPerks(ulong perkList)
        {
        }

        /// <summary>
        /// Takes a slot index. The perk fires only when the slot is filled, power covers the cost
        /// and the cooldown has reached 0.
        /// </summary>
        public void UserPPerk(int perkId)
        {
            if (m_selectedPerkId[perkId] != -1 && m_power >= m_perkTree[m_selectedPerkId[perkId]].m_cost && m_coolDown[perkId] <= 0)
            {
                ActivatePPerk(m_selectedPerkId[perkId], ref m_power, ref m_coolDown[perkId]);

                // Makes the next Draw2D record the new wait as the full height of the fill.
                m_touch = true;
            }
        }


        void DrawTimedFill(int perkSlot)
        {
            Color colFill = Color.Black;

            colFill.A = 180; // just a bit transparent

            // Share of the recorded wait still remaining; the dark band covers that share of the
            // icon, measured from the bottom up.
            float fFwRatio = LeftToReuse(perkSlot) / m_coolDownFrom[perkSlot];

            m_robotFillRect = new Rectangle(0, 0,
                                                m_pperkIcons[perkSlot].Width, m_pperkIcons[perkSlot].Height);

            // For a 64-pixel icon with a ratio of 0.25, the source rectangle starts at y 48 with
            // height 16. It is drawn 48 pixels below the slot's top, so the band shrinks toward
            // the bottom as the wait runs out.
            m_robotFillRect.Y = (int)((m_pperkIcons[perkSlot].Height) * (1.0f - 1.0f * fFwRatio));
            m_robotFillRect.Height = (int)((m_pperkIcons[perkSlot].Height) * 1.0f * fFwRatio);

            m_robotFillPosition.X = m_position.X;
            m_robotFillPosition.Y = m_position.Y + ((float)perkSlot*64.0f) + m_robotFillRect.Y;

            ScreenManager.SpriteBatch.Draw(m_pperkIcons[perkSlot], m_robotFillPosition, m_robotFillRect, colFill);
        }


        void ActivatePPerk(int pperkId, ref float powerUse, ref float cooldown)
        {
            // Names, not ids, pick the action. Cost and cooldown are charged afterwards unless a
            // branch clears doCost.
            if (pperkId == -1) return;

            // WARNING! Always use names, in this particular case, CANNOT use int!!!! 
            // Because Perk id order is mixed up!

            string perkName = m_perkTree[pperkId].m_perkName;

            bool doCost = true;


            switch (perkName)
            {
                case "Shield":
                    ActivateShieldPerk();
                    break;
                case "FlameSword":
                    ActivateFlameSword();
                    break;
                case "Stealth":
                    ActivateStealth();
                    break;
                case "ChainDet":
                    ActivateChainDet();
                    break;
                case "SuckBomb":
                    ActivateSuckBomb();
                    break;
                case "VoidPerk":
                    ActivateVoidPerk();
                    break;
                case "Big":
                    // Big needs a locked-on enemy. Without one the player gets a message, and no
                    // power or cooldown is used.
                    byte enemyId = CurrentGame.GameScreen.Local.CurrentFrameState.LockTarget;
                    if (enemyId != Byte.MaxValue)
                    {
                        ActivateBig();
                        break;
                    }
                    else
                    {
                        doCost = false;
                        GameplayScreen.Instance.UI.Bling.TriggerBling(BlingType.kMessage, "MUSTLOCKONFORBIG");
                        break;
                    }
                case "DoubleExplosion":
                    ActivateDoubleExplosion();
                    break;
                case "Unlock":
                    ActivateUnlock();
                    break;

            }

            if (doCost)
            {
                powerUse -= m_perkTree[pperkId].m_cost;
                // The perk's cooldown is added to whatever cooldown the slot already had.
                cooldown += m_perkTree[pperkId].m_cooldown;
            } 

        }


        void ActivatePerk(string perkname)
        {
            byte enemyId = 99;
            ActivatePerk(perkname, enemyId);
        }

        /// <summary>
        /// Message layout: type byte 19, the local player's index, the enemy id, then the perk
        /// name. A client sends it to the host on the reliable ordered channel; the host passes it
        /// directly to its own handler.
        /// </summary>
        void ActivatePerk(string perkname, byte enemyId)
        {
            NetBuffer buffer = NetManager.Instance.Peer.CreateBuffer();
            buffer.Write((byte)19);
            buffer.Write((byte)CurrentGame.GameScreen.Local.PlayerIndex);
            buffer.Write(enemyId);
            buffer.Write(perkname);

            if (!NetManager.Instance.IsHosting)
            {
                NetManager.Instance.HostConnection.SendMessage(buffer, NetChannel.ReliableOrdered0);
                return;
            }
            NetManager.Instance.ActivatePPerk(buffer);
        }


        void ActivateShieldPerk()
        {
            // Sent names can differ from tech-tree names: Shield sends ConstShield, and
            // DoubleExplosion sends DExpl.
            ActivatePerk("ConstShield");
        }

        void ActivateFlameSword()
        {
            ActivatePerk("FlameSword");
        }

        void ActivateStealth()
        {
            ActivatePerk("Stealth");
        }

        void ActivateChainDet()
        {
            ActivatePerk("ChainDet");
        }

        void ActivateVoidPerk()
        {
            ActivatePerk("VoidPerk");
        }



        void ActivateBig()
        {
            byte enemyId = CurrentGame.GameScreen.Local.CurrentFrameState.LockTarget;
            // Checked again because the lock target is read afresh here; without one no message is
            // sent.
            if (enemyId != Byte.MaxValue)
            {
                ActivatePerk("Big", enemyId);
            }
        }

        void ActivateDoubleExplosion()
        {
            ActivatePerk("DExpl");
        }

        void ActivateSuckBomb()
        {
            ActivatePerk("SuckBomb");
        }

        void ActivateUnlock()
        {
            ActivatePerk("Unlock");
        }



        public void SetPersistantCoinage(int coinsToSpend)
        {
            // Sets the inherited m_pointsCollected directly.
            m_pointsCollected = coinsToSpend;
        }

        public void InitialisePPerks()
        {

        }


        /// <summary>
        /// Only a missing file is caught. The loadout is then cleared and a new file written; any
        /// other IO error passes to the caller.
        /// </summary>
        public static void LoadVariables()
        {
            try
            {
                using (FileStream myFileStream = new FileStream("Content/Ppfs.bin",
                        FileMode.Open))
                {
                    BinaryReader myBinaryReader = new BinaryReader(myFileStream);
                    LoadFromFile(myBinaryReader);
                }
            }
            catch (System.IO.FileNotFoundException)
            {
                ClearSelectedPerks();  // Only do this IF the load has failed, so that first run starts from zero
                SaveVariables();
            }
        }

        /// <summary>
        /// File layout: a 32-bit version, a 64-bit bought-perks mask, three 32-bit slot ids and a
        /// 32-bit star count. Any other version leaves every value unchanged.
        /// </summary>
        public static void LoadFromFile(BinaryReader reader)
        {
            int version = reader.ReadInt32();

            if (version == 1)
            {
                g_boughtPerks = (ulong)reader.ReadInt64();
                m_selectedPerkId[0] = reader.ReadInt32();
                m_selectedPerkId[1] = reader.ReadInt32();
                m_selectedPerkId[2] = reader.ReadInt32();
                m_starCount = reader.ReadInt32();
            }
        }


 
        /// <summary>
        /// FileMode.Create replaces any existing file.
        /// </summary>
        public static void SaveVariables()
        {
            using (FileStream myFileStream = new FileStream("Content/Ppfs.bin",
                            FileMode.Create))
            {
                BinaryWriter myBinaryWriter = new BinaryWriter(myFileStream);
                SaveToFile(myBinaryWriter);
            }
        }

        public void IncrementStarCount()
        {
            m_starCount++;
            // Each star also adds 10 power, capped at 100: 95 becomes 100.
            m_power += 10;
            if (m_power > 100)
            {
                m_power = 100;
            }
        }

        public static void ResetStarCount()
        {
            m_starCount = 0;
        }


        public static void SaveToFile(BinaryWriter writer)
        {
            writer.Write(g_ConfigVersionNo);
            // The second field is written from NetManager's purchased perks, while LoadFromFile
            // reads it back into g_boughtPerks as a 64-bit value.
            writer.Write(NetManager.Instance.m_purchasedPerks);
            writer.Write(m_selectedPerkId[0]);
            writer.Write(m_selectedPerkId[1]);
            writer.Write(m_selectedPerkId[2]);
            writer.Write(m_starCount);
        }

        void DecodeV01()
        {
        }


    }
}
