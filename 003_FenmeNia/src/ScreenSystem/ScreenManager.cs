/*
 * Keeps an ordered stack of GameScreen objects, where the last entry is the top, and drives it as
 * an XNA drawable component. LoadContent sets up shared fonts, UI textures, audio and a screenshot
 * texture. Update walks the stack from the top, gives input to one focused screen, and updates
 * screens until one blocks. Draw starts at the topmost draw-blocking screen and goes upward,
 * running every 3D pass before a single shared 2D sprite batch. Drawing resources and frame timing
 * are static, so screens and the helper methods read them through ScreenManager without an
 * instance. AddScreen and RemoveScreen keep mouse visibility and mouse locking in step, and
 * DisplayChanged reloads the size-dependent graphics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using System.IO;
using FenmeNia.Graphics;
using FenmeNia.IO;

namespace FenmeNia.ScreenSystem
{
    public class ScreenManager : DrawableGameComponent
    {
        /// <summary>
        /// Raised by ChangeDisplay with this manager as sender and null event arguments, so
        /// handlers get no data from the event itself.
        /// </summary>
        public event EventHandler ChangeDisplayNow;

        /// <summary>
        /// Index 0 is drawn first and updated last; the last index is the top and gets the first
        /// chance at input. AddScreen keeps KeepOnTop screens above the screens it adds.
        /// </summary>
        List<GameScreen> gameScreens;
        /// <summary>
        /// Update copies gameScreens into this list at the start of each frame, so input and
        /// blocking checks walk a list that screens cannot change while they handle input.
        /// </summary>
        List<GameScreen> screensToUpdate;
        /// <summary>
        /// Update reads its Tab flag while the overlay is enabled and Shift is held, so it has to
        /// be assigned before that happens.
        /// </summary>
        public static TextInput textInput;

        /// <summary>
        /// Shared by every screen and by the static draw helpers below. Draw wraps all Draw2D calls
        /// in one Begin/End on it, so helpers called from Draw2D need no Begin/End of their own.
        /// </summary>
        static SpriteBatch spriteBatch;
        static SpriteFont textFont;
        static SpriteFont titleFont;
        static SpriteFont buttonFont;
        static SpriteFont hudFont;
        static SpriteFont hudSmallFont;
        static SpriteFont hudMedFont;
        Texture2D mousePointer;
        /// <summary>
        /// DrawRectangle stretches this texture over any rectangle and tints it with the given
        /// colour.
        /// </summary>
        static Texture2D pixel;

        ContentManager content;

        public static AudioEngine audioEngine;
        public static AudioListener listener;
        static WaveBank waveBank;
        static WaveBank waveBankAmbience;
        public static SoundBank soundBank;

        /// <summary>
        /// Fetched in the constructor. The static GraphicsDevice property reads through it, so that
        /// property throws if no ScreenManager has been built yet.
        /// </summary>
        static IGraphicsDeviceService graphicsDeviceService;
        static GameWindow window;
        /// <summary>
        /// Set from the viewport in LoadContent and from Global.devData.currentResolution in
        /// DisplayChanged. LoadGraphics uses screenHeight to pick the lowres or highres asset set.
        /// </summary>
        static int screenWidth;
        static int screenHeight;
        /// <summary>
        /// SetTime writes these timing values, not Update. They stay zero or out of date unless
        /// SetTime is called each frame.
        /// </summary>
        static float elapsedTime;
        static float totalTime;
        /// <summary>
        /// Zero means no time has been recorded yet. SetTime then takes the current time as the
        /// previous one, so the first elapsed time is zero.
        /// </summary>
        static double lastTime;
        static uint elapsedTicks;
        static uint totalTicks;

        public Game Game
        {
            get { return base.Game; }
        }
        public static GraphicsDevice GraphicsDevice
        {
            get { return graphicsDeviceService.GraphicsDevice; }
        }
        public static GameWindow Window
        {
            get { return window; }
        }
        public ContentManager Content
        {
            get { return content; }
        }
        public static SpriteBatch SpriteBatch
        {
            get { return spriteBatch; }
        }
        public static SpriteFont TextFont
        {
            get { return textFont; }
        }
        public static SpriteFont TitleFont
        {
            get { return titleFont; }
        }
        public static SpriteFont ButtonFont
        {
            get { return buttonFont; }
        }
        public static SpriteFont HudFont
        {
            get { return hudFont; }
        }
        public static SpriteFont HudSmallFont
        {
            get { return hudSmallFont; }
        }
        public static SpriteFont HudMedFont
        {
            get { return hudMedFont; }
        }

        static string uiResolution;
        public static string UIResolution
        {
            get { return uiResolution; }
        }

        /// <summary>
        /// LoadGraphics fills each array from the assets named in its paths. Button and input box:
        /// left, middle, right. Selector arrow: off, on, click. tickBox: off, off hover, on, on
        /// hover. tab: off, on, corner, repeating border. The arrays are created once and refilled
        /// in place, so references handed out by the properties stay valid after a reload.
        /// </summary>
        static Texture2D[] buttonDefault = new Texture2D[3];
        static Texture2D[] buttonHover = new Texture2D[3];
        static Texture2D[] buttonClick = new Texture2D[3];
        static Texture2D[] selectorArrow = new Texture2D[3];
        static Texture2D[] inputBox = new Texture2D[3];
        static Texture2D[] tickBox = new Texture2D[4];
        static Texture2D[] tab = new Texture2D[4];
        static Texture2D[] infoBox = new Texture2D[5];
        static Texture2D[] mainMenu = new Texture2D[4];
        public static Texture2D[] ButtonDefault
        {
            get { return buttonDefault; }
        }
        public static Texture2D[] ButtonHover
        {
            get { return buttonHover; }
        }
        public static Texture2D[] ButtonClick
        {
            get { return buttonClick; }
        }
        public static Texture2D[] SelectorArrow
        {
            get { return selectorArrow; }
        }
        public static Texture2D[] InputBox
        {
            get { return inputBox; }
        }
        public static Texture2D[] TickBox
        {
            get { return tickBox; }
        }
        public static Texture2D[] Tab
        {
            get { return tab; }
        }
        public static Texture2D[] InfoBox
        {
            get { return infoBox; }
        }
        public static Texture2D[] MainMenu
        {
            get { return mainMenu; }
        }
        public List<GameScreen> Screens
        {
            get { return gameScreens; }
        }
        public static int ScreenWidth
        {
            get { return screenWidth; }
        }
        public static int ScreenHeight
        {
            get { return screenHeight; }
        }
        /// <summary>
        /// Read from the device viewport on every call rather than cached like ScreenWidth and
        /// ScreenHeight.
        /// </summary>
        public static int WindowStartX
        {
            get { return GraphicsDevice.Viewport.X; }
        }
        public static int WindowStartY
        {
            get { return GraphicsDevice.Viewport.Y; }
        }
        public static float ElapsedTime
        {
            get { return elapsedTime; }
        }
        public static uint ElapsedTicks
        {
            get { return elapsedTicks; }
        }
        public static uint TotalTicks
        {
            get { return totalTicks; }
        }
        public static float TotalTime
        {
            get { return totalTime; }
        }

        /// <summary>
        /// Created at the back buffer size in LoadContent and DisplayChanged. Draw sizes its pixel
        /// array from this texture, and that array is filled by GetBackBufferData, so the two sizes
        /// have to match.
        /// </summary>
        Texture2D m_screenshotTexture;
        /// <summary>
        /// Update sets this when Print is pressed, and the next Draw clears it after capturing the
        /// frame that all screens have drawn.
        /// </summary>
        bool m_printScreen = false;

        /// <summary>
        /// Throws InvalidOperationException when the game has no IGraphicsDeviceService, though
        /// window and content are already assigned by then. Resetting lastTime makes the next
        /// SetTime start a fresh elapsed time.
        /// </summary>
        public ScreenManager(Game game) : base(game)
        {
            gameScreens = new List<GameScreen>();
            screensToUpdate = new List<GameScreen>();
            lastTime = 0;

            content = new ContentManager(game.Services);
            graphicsDeviceService = game.Services.GetService(typeof(IGraphicsDeviceService)) as IGraphicsDeviceService;
            window = game.Window;
            if (graphicsDeviceService == null)
            {
                throw new InvalidOperationException("No graphics device service.");
            }
        }



        protected override void LoadContent()
        {
            // Multiple render targets are turned off unless the device is already running the
            // HiDef profile.
            if (GraphicsDevice.GraphicsProfile != GraphicsProfile.HiDef)
                Global.CanUseMRT = false;

            // Separately, when the default adapter cannot run HiDef at all, the graphics quality
            // option is switched off and greyed out.
            if (!GraphicsAdapter.DefaultAdapter.IsProfileSupported(GraphicsProfile.HiDef))
            {
                Global.devData.gfxQuality.active = false;
                Global.devData.gfxQuality.isGrayedOut = true;
            }
            // The screen size has to be set before LoadGraphics, which picks its asset folder from
            // screenHeight.
            Viewport vp = GraphicsDevice.Viewport;
            screenWidth = vp.Width;
            screenHeight = GraphicsDevice.Viewport.Height;
            spriteBatch = new SpriteBatch(GraphicsDevice);

            LoadGraphics();

            QuadRenderer.Initialise(GraphicsDevice);

            // If creating the engine or any bank throws, sound effects and music are both switched
            // off. Update only calls audioEngine.Update while one of those is active, so it never
            // touches a missing engine.
            try
            {
                audioEngine = new AudioEngine(Path.Combine("Content", "Sounds", "Plain Sounds.xgs"));
                soundBank = new SoundBank(audioEngine, Path.Combine("Content", "Sounds", "PS_SoundBank_01.xsb"));
                waveBank = new WaveBank(audioEngine, Path.Combine("Content", "Sounds", "PS_WaveBank_01.xwb"));
                waveBankAmbience = new WaveBank(audioEngine, Path.Combine("Content", "Sounds", "PS_WaveBank_02_Ambience.xwb"));
                listener = new AudioListener();
            }
            catch (Exception)
            {
                Global.devData.soundEffects.active = false;
                Global.devData.soundEffects.enabled = false;
                Global.devData.music.active = false;
                Global.devData.music.enabled = false;
            }

            // One texture at the back buffer size, reused for every screenshot.
            m_screenshotTexture = new Texture2D(GraphicsDevice, GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight);
            // Every screen already on the stack loads here, including screens that AddScreen could
            // not load because there was no graphics device yet.
            foreach (GameScreen screen in gameScreens)
            {
                screen.LoadContent();
            }
        }

        /// <summary>
        /// Example: screenHeight 720 gives "lowres" and 1080 gives "highres", and that word becomes
        /// a folder in every font path and per-resolution texture path. The main menu, tab, info
        /// box and pixel textures come from fixed paths either way. Everything loads through the
        /// manager's own ContentManager, so UnloadContent releases it all together.
        /// </summary>
        private void LoadGraphics()
        {
            if (screenHeight <= 800)
            {
                uiResolution = "lowres";
            }
            else
            {
                uiResolution = "highres";
            }
            textFont = content.Load<SpriteFont>("Content/Fonts/" + uiResolution + "/menufont");
            titleFont = content.Load<SpriteFont>("Content/Fonts/" + uiResolution + "/titlefont");
            buttonFont = content.Load<SpriteFont>("Content/Fonts/" + uiResolution + "/buttonfont");
            hudFont = content.Load<SpriteFont>("Content/Fonts/" + uiResolution + "/hudfont");
            hudSmallFont = content.Load<SpriteFont>("Content/Fonts/" + uiResolution + "/hudsmallfont");
            hudMedFont = content.Load<SpriteFont>("Content/Fonts/" + uiResolution + "/hudmedfont");

            mousePointer = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/cursor");
            pixel = content.Load<Texture2D>("Content/Textures/pixel");

            buttonDefault[0] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_left");
            buttonDefault[1] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_middle");
            buttonDefault[2] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_right");
            buttonHover[0] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_left_on");
            buttonHover[1] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_middle_on");
            buttonHover[2] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_right_on");
            buttonClick[0] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_left_click");
            buttonClick[1] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_middle_click");
            buttonClick[2] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/button/button_right_click");

            inputBox[0] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/inputbox/inputbox_left");
            inputBox[1] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/inputbox/inputbox_middle");
            inputBox[2] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/inputbox/inputbox_right");

            selectorArrow[0] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/arrow/arrow_off");
            selectorArrow[1] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/arrow/arrow_on");
            selectorArrow[2] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/arrow/arrow_click");

            tickBox[0] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/tickbox/tickbox_off");
            tickBox[1] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/tickbox/tickbox_off_hover");
            tickBox[2] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/tickbox/tickbox_on");
            tickBox[3] = content.Load<Texture2D>("Content/Textures/UI/" + uiResolution + "/tickbox/tickbox_on_hover");

            mainMenu[0] = content.Load<Texture2D>("Content/Textures/UI/mainmenu/off");
            mainMenu[1] = content.Load<Texture2D>("Content/Textures/UI/mainmenu/on");
            mainMenu[2] = content.Load<Texture2D>("Content/Textures/UI/mainmenu/top");
            mainMenu[3] = content.Load<Texture2D>("Content/Textures/UI/mainmenu/bottom");

            tab[0] = content.Load<Texture2D>("Content/Textures/UI/tabs/tab_off");
            tab[1] = content.Load<Texture2D>("Content/Textures/UI/tabs/tab_on");
            tab[2] = content.Load<Texture2D>("Content/Textures/UI/tabs/border_corner");
            tab[3] = content.Load<Texture2D>("Content/Textures/UI/tabs/border_repeat");

            infoBox[0] = content.Load<Texture2D>("Content/Textures/UI/infobox/centerflourish");
            infoBox[1] = content.Load<Texture2D>("Content/Textures/UI/infobox/textflourish");
            infoBox[2] = content.Load<Texture2D>("Content/Textures/UI/infobox/bottomcorner");
            infoBox[3] = content.Load<Texture2D>("Content/Textures/UI/infobox/top");
            infoBox[4] = content.Load<Texture2D>("Content/Textures/UI/infobox/topcorner");
        }

        /// <summary>
        /// Releases the manager's fonts and textures first. Then every screen unloads with true
        /// (RemoveScreen passes false instead), and the stack is emptied.
        /// </summary>
        protected override void UnloadContent()
        {
            content.Unload();
            foreach (GameScreen screen in gameScreens)
            {
                screen.UnloadContent(true);
            }
            gameScreens.Clear();

        }

        public override void Update(GameTime gameTime)
        {
            // Snapshot of the stack, taken before any screen runs this frame.
            screensToUpdate.Clear();
            foreach (GameScreen screen in gameScreens)
            {
                screensToUpdate.Add(screen);
            }
            // Becomes true once one screen has handled input, or after Alt+Enter, so at most one
            // screen handles input each frame.
            bool HasFocusOccurred = false;
            // Alt+Enter flips the fullScreen setting, saves the settings and raises
            // ChangeDisplayNow. Marking focus as used keeps every screen from handling input this
            // frame, so the same press does nothing else.
            if (Input.LAlt.TestDown() || Input.RAlt.TestDown())
            {
                if (Input.Return.TestSinglePress())
                {
                    Global.devData.fullScreen.active = !Global.devData.fullScreen.active;
                    FenmeNia.IO.DevMenuState.SaveVariables();
                    ChangeDisplay();
                    HasFocusOccurred = true;
                }
            }

            // While the overlay is enabled, Shift together with textInput.Tab opens it with an
            // empty argument.
            if(CSteamAchievements.IsOverlayEnabled())
            {
                if (Input.LShift.TestDown() || Input.RShift.TestDown())
                {
                    if (ScreenManager.textInput.Tab == true)
                    {
                        CSteamAchievements.ActivateOverlay("");
                    }
                }
            }

            if (screensToUpdate.Count > 0)
            {
                // Walks from the top down. Example: with [A, B, C], where B has focus and
                // B.BlockUpdate is true, C updates, B handles input and updates, and the loop
                // stops so A is not updated. Input goes to the first focused screen met on the way
                // down, and to none while the overlay is active.
                for (int screenNum = screensToUpdate.Count - 1; screenNum >= 0; screenNum--)
                {
                    if (!CSteamAchievements.IsOverlayActive() && screensToUpdate[screenNum].HasFocus && HasFocusOccurred == false)
                    {
                        screensToUpdate[screenNum].HandleInput();
                        HasFocusOccurred = true;
                    }

                    // Input and BlockUpdate use the snapshot, but updating indexes the live list.
                    // The bounds check skips indices left empty by screens removed during
                    // HandleInput, and screens without loaded content are not updated.
                    if (screenNum < gameScreens.Count && gameScreens[screenNum].ContentLoaded)
                        gameScreens[screenNum].Update();

                    if (screensToUpdate[screenNum].BlockUpdate)
                        break;
                }
            }

            if (Global.devData.soundEffects.active || Global.devData.music.active)
                audioEngine.Update();

            // Only the flag is set here; the capture waits for Draw, after the frame is rendered.
            if (Input.Print.TestSinglePress())
            {
                m_printScreen = true;
            }
        }

        /// <summary>
        /// Example with tickSpan 0.5. A call with now 10.0 sets elapsedTime 0 and totalTicks 20. A
        /// later call with 10.5 gives elapsedTime 0.5, elapsedTicks 1 and totalTicks 21. The uint
        /// casts truncate, so an elapsed 0.9 counts as 1 tick. now and tickSpan must use the same
        /// unit, and a now of exactly 0 is treated as having no previous time.
        /// </summary>
        public static void SetTime(double now, double tickSpan)
        {
            if (lastTime == 0)
            {
                lastTime = now;
            }

            elapsedTime = (float)(now - lastTime);
            elapsedTicks = (uint)(elapsedTime / tickSpan);
            totalTicks = (uint)(now / tickSpan);
            totalTime = (float)now;
            lastTime = now;
        }

        public override void Draw(GameTime gameTime)
        {
            // With no screens there is nothing to draw, and the downward search below needs at
            // least one entry.
            if (gameScreens.Count < 1)
            {
                return;
            }
            // Searches down from the top for the first BlockDraw screen, stopping at index 0.
            // Example: [A, B(BlockDraw), C] starts at B, so A is not drawn. If no screen blocks,
            // drawing starts at index 0; a blocking top screen is drawn alone.
            int i = gameScreens.Count - 1;
            while (!gameScreens[i].BlockDraw && i-1 >= 0)
            {
                i--;
            }
            // Remembers the start index, because the 3D loop moves i to the end and the 2D loop
            // has to start over from the same place.
            int firstScreen = i;
            // Every 3D pass runs before any 2D pass, so each screen's 2D output lies over the 3D
            // output of every screen.
            for (; i < gameScreens.Count; i++)
            {
                if(gameScreens[i].ContentLoaded)
                    gameScreens[i].Draw3D();
            }
            // One Begin/End spans every Draw2D, so screens and the static helpers all draw into
            // the same batch.
            SpriteBatch.Begin();
            for (; firstScreen < gameScreens.Count; firstScreen++ )
            {
                if(gameScreens[firstScreen].ContentLoaded)
                    gameScreens[firstScreen].Draw2D();
            }
            SpriteBatch.End();

            // PRINTSCREEN
            if(m_printScreen)
            {
                // The array holds one Color per pixel of the screenshot texture and reads the back
                // buffer after this frame's drawing. The Screenshots folder is created on first
                // use, and the file is named from the current time as a file time number.
                m_printScreen = false;
                Color[] backBuffer = new Color[m_screenshotTexture.Width * m_screenshotTexture.Height];
                GraphicsDevice.GetBackBufferData(backBuffer);
                m_screenshotTexture.SetData(backBuffer);
                if (!Directory.Exists("Screenshots"))
                    Directory.CreateDirectory("Screenshots");
                using (Stream file = File.Create(string.Format("Screenshots/{0}.png", DateTime.Now.ToFileTime())))
                    m_screenshotTexture.SaveAsPng(file, m_screenshotTexture.Width, m_screenshotTexture.Height);
            }
        }

        /// <summary>
        /// Returns unchanged for a screen already on the stack or already marked active. Otherwise
        /// the screen goes below the first KeepOnTop screen, or on top when there is none. Example:
        /// adding C to [A, B(KeepOnTop)] gives [A, C, B].
        /// </summary>
        public void AddScreen(GameScreen screen)
        {
            if (gameScreens.Contains(screen) || screen.isActive)
            {
                return;
            }
            screen.ParentScreenManager = this;
            int i=0;
            bool found = false;
            for (i = 0; i < gameScreens.Count; i++)
            {
                if (gameScreens[i].KeepOnTop)
                {
                    found = true;
                    break;
                }
            }
            if(found)
            {
                gameScreens.Insert(i, screen);
            }
            else
            {
                gameScreens.Add(screen);
            }

            // Mouse visibility follows the added screen even when it lands below a KeepOnTop
            // screen. A visible mouse unlocks the mouse position and a hidden one locks it; the
            // lock changes only when visibility actually changes.
            if (screen.VisibleMouse)
            {
                if (!Game.IsMouseVisible)
                {
                    Game.IsMouseVisible = true;
                    FenmeNia.IO.InputState.MousePositionLocked = false;
                }
            }
            else
            {
                if (Game.IsMouseVisible == true)
                {
                    Game.IsMouseVisible = false;
                    FenmeNia.IO.InputState.MousePositionLocked = true;
                }
            }

            // A screen not yet loaded gets its own ContentManager. Without a graphics device its
            // loading waits for this manager's LoadContent.
            if (!screen.ContentLoaded)
            {
                screen.ContentManager = new ContentManager(Game.Services);
                if (graphicsDeviceService != null)
                {
                    if (graphicsDeviceService.GraphicsDevice != null)
                    {
                        screen.LoadContent();
                    }
                }
            }

            // isActive stays set until RemoveScreen clears it, and AddScreen refuses an active
            // screen, so a screen cannot be added twice.
            screen.isActive = true;
        }

        /// <summary>
        /// Removes the last screen in the list; does nothing on an empty stack.
        /// </summary>
        public void RemoveTopScreen(bool unload)
        {
            if (gameScreens.Count > 0)
                RemoveScreen(gameScreens[gameScreens.Count - 1], unload);
        }

        /// <summary>
        /// Keeps removing the current top, so screens leave in reverse of stack order and each
        /// removal resets the mouse for the new top.
        /// </summary>
        public void RemoveAllScreens(bool unload)
        {
            while (gameScreens.Count > 0)
            {
                RemoveScreen(gameScreens[gameScreens.Count - 1], unload);
            }
        }

        /// <summary>
        /// Removes top screens until at most screenCount remain. Example: with five screens and
        /// screenCount 2, the top three go. A count of 0 acts like RemoveAllScreens, and a count at
        /// or above the current size removes nothing.
        /// </summary>
        public void RemoveScreensToCount(uint screenCount, bool unload)
        {
            while (gameScreens.Count > screenCount)
            {
                RemoveScreen(gameScreens[gameScreens.Count - 1], unload);
            }
        }

        /// <summary>
        /// Does nothing without a graphics device or for a screen that is not on the stack. With
        /// unload it calls UnloadContent(false), where the manager's own UnloadContent passes true.
        /// Either way the screen is marked inactive, so it can be added again.
        /// </summary>
        public void RemoveScreen(GameScreen screen, bool unload)
        {
            // If we have a graphics device, tell the screen to unload content.
            if (graphicsDeviceService != null && graphicsDeviceService.GraphicsDevice != null)
            {
                if (gameScreens.Contains(screen))
                {
                    if (unload)
                        screen.UnloadContent(false);
                    screen.isActive = false;
                    gameScreens.Remove(screen);
                    // The mouse follows the new top screen: shown and unlocked if that screen
                    // wants it, otherwise hidden and locked. An empty stack also hides and locks
                    // it.
                    if (gameScreens.Count > 0 && gameScreens[gameScreens.Count - 1].VisibleMouse)
                    {
                        if (!Game.IsMouseVisible)
                        {
                            Game.IsMouseVisible = true;
                            FenmeNia.IO.InputState.MousePositionLocked = false;
                        }
                    }
                    else
                    {
                        if (Game.IsMouseVisible == true)
                        {
                            Game.IsMouseVisible = false;
                            FenmeNia.IO.InputState.MousePositionLocked = true;
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Draws the text four times, one pixel left, right, up and down, in outerColour. It then
        /// draws once at position in innerColour, so the fill covers the middle and leaves a
        /// one-pixel outline. This needs the shared batch to be begun, as it is during Draw2D.
        /// </summary>
        public static void DrawOutlinedString(SpriteFont font, string stringToDraw, Vector2 position, Color innerColour, Color outerColour)
        {
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(1, 0), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(-1, 0), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(0, -1), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(0, 1), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position, innerColour);
        }

        /// <summary>
        /// Same five draws as the string overload, for text held in a StringBuilder.
        /// </summary>
        public static void DrawOutlinedString(SpriteFont font, StringBuilder stringToDraw, Vector2 position, Color innerColour, Color outerColour)
        {
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(1, 0), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(-1, 0), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(0, -1), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(0, 1), outerColour);
            spriteBatch.DrawString(font, stringToDraw, position, innerColour);
        }

        /// <summary>
        /// Two copies at (1,1) and (2,2) make a two-pixel diagonal shadow down and to the right.
        /// They are drawn first so the text covers their overlap.
        /// </summary>
        public static void DrawShadowedString(SpriteFont font, string stringToDraw, Vector2 position, Color textColour, Color shadowColour)
        {
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(1, 1), shadowColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(2, 2), shadowColour);
            spriteBatch.DrawString(font, stringToDraw, position, textColour);
        }

        /// <summary>
        /// Same shadow as the string overload, for text held in a StringBuilder.
        /// </summary>
        public static void DrawShadowedString(SpriteFont font, StringBuilder stringToDraw, Vector2 position, Color textColour, Color shadowColour)
        {
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(1, 1), shadowColour);
            spriteBatch.DrawString(font, stringToDraw, position + new Vector2(2, 2), shadowColour);
            spriteBatch.DrawString(font, stringToDraw, position, textColour);
        }

        /// <summary>
        /// Uses the static SpriteBatch, so it only draws between Begin and End, for example from
        /// Draw2D.
        /// </summary>
        public static void DrawRectangle(Rectangle rectangle, Color colour)
        {
            SpriteBatch.Draw(pixel, rectangle, colour);
        }

        /// <summary>
        /// Fills the region with black at the given alpha, from 0 (clear) to 255 (solid), using
        /// three stacked rectangles. It then draws the repeating border, the four corner flourishes
        /// and, when drawTitle is set, the title piece. All offsets are derived from the loaded
        /// Tab[3], Tab[2], InfoBox[4] and InfoBox[2] sizes.
        /// </summary>
        public static void DrawFlourishBox(Rectangle boxRegion, byte alpha, bool drawTitle)
        {
            Color backColour = new Color(0, 0, 0, (int)alpha);

            // topRect is inset from each side by a top corner width less two strip widths.
            // middleRect starts under topRect and reaches one pixel past each side. bottomRect
            // sits at the bottom, inset by a bottom corner width less one corner width.
            Rectangle topRect = new Rectangle(boxRegion.X + InfoBox[4].Width - Tab[3].Width*2 + 3, boxRegion.Y,
                boxRegion.Width - InfoBox[4].Width * 2 + Tab[3].Width*2 + 4,InfoBox[4].Height - Tab[3].Width*2 - 1);
            Rectangle middleRect = new Rectangle(boxRegion.X -1, boxRegion.Y + topRect.Height,
                boxRegion.Width + 2,boxRegion.Height - topRect.Height - InfoBox[2].Height + Tab[3].Width - 1);
            Rectangle bottomRect = new Rectangle(boxRegion.Left + InfoBox[2].Width - Tab[2].Width, boxRegion.Bottom - InfoBox[2].Height + Tab[2].Width - 1,
                boxRegion.Width - InfoBox[2].Width * 2 + Tab[2].Width * 2, InfoBox[2].Height);

            // Fills are drawn first so the borders and flourishes sit over them. The horizontal
            // borders next rotate the strip by -90 degrees about its top-left corner, which swaps
            // its extent. A destination w wide and h tall ends up h wide and reaching w upward
            // from its Y. So the bottom strip placed at Bottom + w - 1 lies just under the box,
            // and the top strip at Top + 1 lies just above it.
            DrawRectangle(topRect, backColour);
            DrawRectangle(middleRect, backColour);
            DrawRectangle(bottomRect, backColour);

            //Bottom Border
            SpriteBatch.Draw(Tab[3], new Rectangle(bottomRect.X, boxRegion.Bottom + Tab[3].Width - 1, Tab[3].Width, bottomRect.Width), null, Color.White,
                MathHelper.PiOver2 * -1f, Vector2.Zero, SpriteEffects.None, 0f);
            //Left Border
            SpriteBatch.Draw(Tab[3], new Rectangle(boxRegion.X - Tab[3].Width, middleRect.Y, Tab[3].Width, middleRect.Height), Color.White);
            //Right Border
            SpriteBatch.Draw(Tab[3], new Rectangle(middleRect.Right - 1, middleRect.Y, Tab[3].Width, middleRect.Height), null, Color.White,
                0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);
            //Top Border
            SpriteBatch.Draw(Tab[3], new Rectangle(topRect.X, boxRegion.Top + 1, Tab[3].Width, topRect.Width), null, Color.White,
                MathHelper.PiOver2 * -1f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);

            //Main Flourishes
            SpriteBatch.Draw(InfoBox[4], new Rectangle(boxRegion.Left - Tab[3].Width - 2, boxRegion.Top - 6 - Tab[3].Width,
                InfoBox[4].Width, InfoBox[4].Height), Color.White);
            // The right top flourish is mirrored and placed so it overhangs the right edge by one
            // strip width plus two pixels, matching how far the left one overhangs the left edge.
            SpriteBatch.Draw(InfoBox[4], new Rectangle(boxRegion.Right - InfoBox[4].Width + Tab[3].Width + 2, boxRegion.Top - 6 - Tab[3].Width,
                InfoBox[4].Width, InfoBox[4].Height), null, Color.White, 0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);
            // Bottom corners: the left one is drawn plain and the right one mirrored. Both
            // overhang by one strip width and end where the bottom border starts.
            SpriteBatch.Draw(InfoBox[2], new Rectangle(boxRegion.Left - Tab[3].Width, boxRegion.Bottom - InfoBox[2].Height + Tab[3].Width - 1, 
                InfoBox[2].Width, InfoBox[2].Height), null, Color.White, 0f, Vector2.Zero, SpriteEffects.None, 0f);
            SpriteBatch.Draw(InfoBox[2], new Rectangle(boxRegion.Right - InfoBox[2].Width + Tab[3].Width, boxRegion.Bottom - InfoBox[2].Height + Tab[3].Width - 1,
                InfoBox[2].Width, InfoBox[2].Height), null, Color.White, 0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);

            if (drawTitle)
            {//Text box
                // The title piece is centred with integer division: a 400-wide box and a 200-wide
                // texture put it 100 pixels in. It sits one strip width plus 11 pixels above the
                // box top.
                SpriteBatch.Draw(InfoBox[3], new Vector2(boxRegion.X + ((boxRegion.Width - InfoBox[3].Width) / 2), boxRegion.Y - Tab[3].Width - 12 + 1), Color.White);
            }
        }

        /// <summary>
        /// Alpha runs from 0 to 1 and scales the whole box. The grey fill's alpha channel is 0.941
        /// times alpha, so alpha 0.5 gives about 0.47. The corners and borders use alpha directly.
        /// </summary>
        public static void DrawMessageBox(Rectangle boxRegion, float alpha)
        {
            Color backColour = new Color(0.235f, 0.235f, 0.235f, 0.941f * alpha);
            DrawRectangle(boxRegion, backColour);

            // Corner pieces use Tab[2] flipped per corner: plain top-left, horizontal flip
            // top-right, vertical flip bottom-left, and both flips bottom-right. Each overlaps the
            // box edge by one pixel.
            Color borderColour = new Color(1f, 1f, 1f, alpha);
            //Flourishes
            SpriteBatch.Draw(Tab[2], new Rectangle(boxRegion.Left - Tab[2].Width + 1, boxRegion.Top - Tab[2].Height + 1,
                Tab[2].Width, Tab[2].Height) , borderColour);
            SpriteBatch.Draw(Tab[2], new Rectangle(boxRegion.Right - 1, boxRegion.Top - Tab[2].Height + 1,
                Tab[2].Width, Tab[2].Height), null, borderColour, 0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);
            SpriteBatch.Draw(Tab[2], new Rectangle(boxRegion.Left - Tab[2].Width + 1, boxRegion.Bottom - 1,
                Tab[2].Width, Tab[2].Height), null, borderColour, 0f, Vector2.Zero, SpriteEffects.FlipVertically, 0f);
            SpriteBatch.Draw(Tab[2], new Rectangle(boxRegion.Right - 1, boxRegion.Bottom - 1,
                Tab[2].Width, Tab[2].Height), null, borderColour, 0f, Vector2.Zero, SpriteEffects.FlipHorizontally | SpriteEffects.FlipVertically, 0f);

            //Borders
            SpriteBatch.Draw(Tab[3], new Rectangle(boxRegion.Left + 1, boxRegion.Bottom + Tab[3].Width - 1,
                Tab[3].Width, boxRegion.Width), null, borderColour, 
                MathHelper.PiOver2 * -1f, Vector2.Zero, SpriteEffects.None, 0f);
            // The left strip is offset by the corner width, and the right strip is mirrored at
            // Right - 1. Together with the rotated top and bottom strips, the edges run the full
            // length of the box.
            SpriteBatch.Draw(Tab[3], new Rectangle(boxRegion.Left - Tab[2].Width + 1, boxRegion.Top + 1, Tab[3].Width, boxRegion.Height),
                borderColour);
            SpriteBatch.Draw(Tab[3], new Rectangle(boxRegion.Right - 1, boxRegion.Top + 1, Tab[3].Width, boxRegion.Height), null, borderColour,
                0f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);
            SpriteBatch.Draw(Tab[3], new Rectangle(boxRegion.Left + 1, boxRegion.Top + 1, Tab[3].Width, boxRegion.Width), null, borderColour,
                MathHelper.PiOver2 * -1f, Vector2.Zero, SpriteEffects.FlipHorizontally, 0f);
        }

        /// <summary>
        /// The null check lets this be called with no subscribers, in which case nothing happens.
        /// </summary>
        public void ChangeDisplay()
        {
            if (ChangeDisplayNow != null)
                ChangeDisplayNow(this, null);
        }

        /// <summary>
        /// Takes the new size from Global.devData.currentResolution, not from the viewport as
        /// LoadContent does. Example: 1920x1080 sets xLock 480 and yLock 270, a quarter of each via
        /// a two-bit shift.
        /// </summary>
        public void DisplayChanged()
        {
            screenWidth = Global.devData.currentResolution.Width;
            screenHeight = Global.devData.currentResolution.Height;
            InputState.xLock = screenWidth >> 2;
            InputState.yLock = screenHeight >> 2;

            if(GraphicsDevice != null)
            {
                // Reloading can switch between the lowres and highres assets. The screenshot
                // texture is rebuilt at the back buffer size, and each screen is then told, from
                // the bottom of the stack up.
                LoadGraphics();

                m_screenshotTexture = new Texture2D(GraphicsDevice, GraphicsDevice.PresentationParameters.BackBufferWidth, GraphicsDevice.PresentationParameters.BackBufferHeight);
                for (int i = 0; i < gameScreens.Count; i++)
                {
                    gameScreens[i].DisplayChanged();
                }
            }
        }
    }
}
