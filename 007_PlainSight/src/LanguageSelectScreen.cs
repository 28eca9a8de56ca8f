/*
 * Shows five flag images in a row across the middle of the screen and lets the player choose the
 * game's text language by clicking one. Each Update recomputes flag sizes and hitboxes from the
 * current screen size, then looks for a released left click inside a hitbox. A hit sets the
 * language code in both BEText and Global.devData, reloads input mappings with dev variables saved
 * before and loaded after, rebuilds rule-set and level descriptions, and requests the message of
 * the day. This screen then gives way to the EULA or the login screen, and Draw2D draws using the
 * hitboxes that Update filled in.
 */
using System;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using FenmeNia;
using FenmeNia.Graphics;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;

namespace PlainSight
{
    class LanguageSelectScreen : BaseListMenuScreen
    {        
        /// <summary>
        /// When true, only the English flag reacts to clicks and every other flag gets an extra
        /// dark overlay.
        /// </summary>
        static bool g_EnglishOnly = false;

        /// <summary>
        /// MaxLanguages serves as the flag count (5) for loop bounds and width division, while the
        /// arrays are sized with a literal 5, so the two must stay equal.
        /// </summary>
        enum Languages
        {
            English = 0,
            French,
            Italian,
            German,
            Spanish,
            MaxLanguages,
        }

        private Texture2D[] m_flagTextures;
        private Vector2[] m_flagPositions;
        private Vector2[] m_flagSize;
        private Rectangle[] m_flagHitbox;

        /// <summary>
        /// Static, so it is shared by all instances: it is set true after a choice and cleared by
        /// each new constructor.
        /// </summary>
        static bool m_languageSelected;
        public static bool HasSelectedLangage()
        {
            return m_languageSelected;
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // Array indices follow the Languages enum order, so each texture below must sit at its
            // enum value.
            m_flagTextures = new Texture2D[5];
            m_flagPositions = new Vector2[5];
            m_flagSize = new Vector2[5];
            m_flagHitbox = new Rectangle[5];

            m_flagTextures[0]= ContentManager.Load<Texture2D>("Content/Textures/Flags/E");
            m_flagTextures[1]= ContentManager.Load<Texture2D>("Content/Textures/Flags/F");
            m_flagTextures[2]= ContentManager.Load<Texture2D>("Content/Textures/Flags/I");
            m_flagTextures[3]= ContentManager.Load<Texture2D>("Content/Textures/Flags/G");
            m_flagTextures[4]= ContentManager.Load<Texture2D>("Content/Textures/Flags/S");
        }

        /// <summary>
        /// Uses strict comparisons, so a mouse exactly on a region's edge counts as outside.
        /// </summary>
        public bool IsMouseWithinRegion(Rectangle region)
        {
            return  (InputState.MousePosition.X > region.Left &&
                    InputState.MousePosition.X < region.Right &&
                    InputState.MousePosition.Y < region.Bottom &&
                    InputState.MousePosition.Y > region.Top);
        }

        /// <summary>
        /// Flags take 90% of the screen width and gaps take 10%, split over five slots. For a width
        /// of 1000, the gap is 20 and each flag is 180 wide; the first starts at X 10 and the next
        /// at 210, and the last ends at 990.
        /// </summary>
        private void UpdateFlagPositions()
        {
            float totalWidth = FenmeNia.ScreenSystem.ScreenManager.ScreenWidth;

            float gap = totalWidth * 0.1f;
            gap /= (int)Languages.MaxLanguages;

            Vector2 startPos = Vector2.Zero;
            startPos.X = gap * 0.5f;

            for (int i = 0; i < (int)Languages.MaxLanguages; i++)
            {
                m_flagSize[i] = Vector2.Zero;
                m_flagSize[i].X = totalWidth * 0.9f;
                m_flagSize[i].X /= (int)Languages.MaxLanguages;

                // Scales height by the same factor as width to keep the texture's aspect, so a
                // 360x240 texture becomes 180x120.
                float ratio = m_flagSize[i].X / m_flagTextures[i].Width;
                m_flagSize[i].Y = m_flagTextures[i].Height * ratio;

                // Centres each flag vertically on its own height, so flags of different aspect
                // share a middle line.
                startPos.Y = FenmeNia.ScreenSystem.ScreenManager.ScreenHeight * 0.5f - (m_flagSize[i].Y * 0.5f);

                m_flagPositions[i] = startPos;
                m_flagHitbox[i] = new Rectangle((int)m_flagPositions[i].X, (int)m_flagPositions[i].Y,
                                                (int)m_flagSize[i].X, (int)m_flagSize[i].Y);

                startPos.X += gap + m_flagSize[i].X;
            }

            
        }

        public LanguageSelectScreen()
            : base(true)
        {
            m_languageSelected = false;
        }

        public override void Update()
        {
            base.Update();

            // Runs every frame so the layout follows changes in screen size before any click is
            // tested.
            UpdateFlagPositions();

            for (int i = 0; i < (int)Languages.MaxLanguages; i++)
            {
                if (Input.MouseLeft.TestSingleRelease()
                    && IsMouseWithinRegion(m_flagHitbox[i]))
                {
                    // Disabled flags are skipped, so the click is ignored rather than falling back
                    // to English.
                    if (g_EnglishOnly && i != (int)Languages.English)
                    {
                        continue;
                    }

                    switch(i)
                    {
                        case (int)Languages.English:
                            {
                                BEText.SetLanguage("E");
                                Global.devData.language = "E";
                                break;
                            }
                        case (int)Languages.French:
                            {
                                BEText.SetLanguage("F");
                                Global.devData.language = "F";
                                break;
                            }
                        case (int)Languages.Italian:
                            {
                                BEText.SetLanguage("I");
                                Global.devData.language = "I";
                                break;
                            }
                        case (int)Languages.German:
                            {
                                BEText.SetLanguage("G");
                                Global.devData.language = "G";
                                break;
                            }
                        case (int)Languages.Spanish:
                            {
                                BEText.SetLanguage("S");
                                Global.devData.language = "S";
                                break;
                            }
                        // Only reached for an index outside the enum, which falls back to English.
                        default:
                            {
                                //English
                                BEText.SetLanguage("E");
                                Global.devData.language = "E";
                                break;
                            }
                    }

                    //reload key setttings for language sp issues
                    DevMenuState.SaveVariables();

                    // Sits between saving and loading the dev variables, so their values survive
                    // the mapping reload.
                    InputState.LoadMappings();

                    DevMenuState.LoadVariables();

                    // Rebuilt after the language change so these descriptions use the new
                    // language.
                    PSConstants.SetRuleSetDescriptions();
                    PSConstants.SetLevelDescriptions();

                    m_languageSelected = true;

                    //Message Of The Day
                    NetManager.Instance.GetMessageOfTheDay();

                    // The loop keeps running after removal, but the flags have gaps between them,
                    // so no other hitbox can match the same click.
                    ParentScreenManager.RemoveScreen(this, true);

                    // A player who has not accepted the EULA is sent there before login.
                    if (!Global.devData.acceptedEULA)
                    {
                        ParentScreenManager.AddScreen(new EULA());
                    }
                    else
                    {
                        ParentScreenManager.AddScreen(new LoginScreen());
                    }
                }
            }
        }

        public override void Draw2D()
        {
            base.Draw2D();

            Color backgroundColor = Color.Black;
            // Drawing the texture again with a translucent black tint dims non-hovered flags,
            // leaving the hovered one at full brightness.
            backgroundColor.A = 80;
            for (int i = 0; i < (int)Languages.MaxLanguages; i++)
            {                
                FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw(m_flagTextures[i], m_flagHitbox[i], Color.White);
                if (!IsMouseWithinRegion(m_flagHitbox[i]))
                {
                    FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw(m_flagTextures[i], m_flagHitbox[i], backgroundColor);
                }

                if(g_EnglishOnly && i != (int)Languages.English)
                {
                    Color overlay = Color.Black;
                    // A stronger tint marks flags disabled by g_EnglishOnly and stacks with the
                    // hover dimming.
                    overlay.A = 130;
                    FenmeNia.ScreenSystem.ScreenManager.SpriteBatch.Draw(m_flagTextures[i], m_flagHitbox[i], overlay);
                }
            }
        }

        public override void Draw3D()
        {
            base.Draw3D();
        }

        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
        }
    }
}
