#region Using Statements
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Media;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

using FenmeNia;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using MasterServerCommon;
using MasterServerClient;
#endregion

namespace PlainSight
{
    /// <summary>
    /// This is the main type for your game
    /// </summary>
    public class PlainSight : Microsoft.Xna.Framework.Game
    {
        public GraphicsDeviceManager graphics;
        ContentManager content;
        static private Texture2D cur;

        private ScreenManager manager;
        private static MouseCursor c;

        public void LoadConfigs()
        {
            //Load in key mappings.
            InputState.LoadMappings();
            // This runs after LoadMappings so the freshly loaded mappings replace any temporary
            // input save.
            Global.config.ResetInput(); // overwrite temp save

            // Load in Developer options.
            DevMenuState.LoadVariables();
        }

        // Reference to the game instance for other things to use.
        public static PlainSight CurrentGame;

        // Tell the draw thread to draw
        AutoResetEvent _DrawRequiredEvent = new AutoResetEvent(false);

        // Tell the main thread that we can swap buffers
        ManualResetEvent _DrawCompleteEvent = new ManualResetEvent(true);

        #region Construction
        public PlainSight()
        {
            CurrentGame = this;
            // Configs load before the graphics setup because full screen, resolution and EULA
            // state come from Global.devData.
            LoadConfigs();

            graphics = new GraphicsDeviceManager(this);
            // The multiple-render-target path needs the HiDef profile.
            if (GraphicsAdapter.DefaultAdapter.IsProfileSupported(GraphicsProfile.HiDef)) graphics.GraphicsProfile = GraphicsProfile.HiDef;
            graphics.IsFullScreen = Global.devData.fullScreen.active;
            PSConstants.SetRuleSetDescriptions(); // used from here.
            PSConstants.SetLevelDescriptions(); // used from here.

            NetManager.Instance.GetMessageOfTheDay();

            SurfaceFormat format = GraphicsAdapter.DefaultAdapter.CurrentDisplayMode.Format;

            // Populate display modes
            foreach (DisplayMode supported in GraphicsAdapter.DefaultAdapter.SupportedDisplayModes)
            {
                // Only modes in the desktop's surface format and at least 600 pixels tall are
                // listed. An aspect ratio below 1.5 counts as standard, anything else as
                // widescreen.
                if (supported.Format == format && supported.Height >= 600)
                {
                    if (supported.AspectRatio < 1.5)
                    {
                        Global.displayModes.Add(new Resolution(supported));
                    }
                    else
                    {
                        Global.displayModesWide.Add(new Resolution(supported));
                    }
                }

            }

            // An aspect ratio of 0 marks a resolution that was never set. It and any resolution
            // the adapter no longer lists fall back to the current desktop mode.
            if (Global.devData.currentResolution.AspectRatio == 0 || !Global.IsResolutionSupported(Global.devData.currentResolution))
            {
                Global.devData.currentResolution = new Resolution(GraphicsAdapter.DefaultAdapter.CurrentDisplayMode);
            }

            // The widescreen flag always follows the chosen resolution, using the same 1.5 split
            // as the mode lists.
            if (Global.devData.currentResolution.AspectRatio < 1.50)
            {
                Global.devData.wideScreen.active = false;
            }
            else
            {
                Global.devData.wideScreen.active = true;
            }

            // Toggling widescreen needs at least one mode in each list.
            if (Global.displayModes.Count < 1 || Global.displayModesWide.Count < 1)
            {
                Global.devData.wideScreen.enabled = false;
            }

            graphics.PreferredBackBufferWidth = Global.devData.currentResolution.Width;
            graphics.PreferredBackBufferHeight = Global.devData.currentResolution.Height;
            graphics.PreferMultiSampling = false; // this setting makes things look bad.

            this.Exiting += PlainSight_Exiting;

            // The handler runs before each device creation or reset, including the ApplyChanges
            // call in SetDisplaySettings.
            graphics.PreparingDeviceSettings +=
                new EventHandler<PreparingDeviceSettingsEventArgs>(graphics_PreparingDeviceSettings);
            // Turn vsync off by default.
            graphics.SynchronizeWithVerticalRetrace = false;

            IsFixedTimeStep = true;
            // The fixed step matches the 1/60 s delta that Update passes to ScreenManager.SetTime.
            TargetElapsedTime = TimeSpan.FromSeconds(PSConstants.TickSpan);

            // Load our stats and acheivements for this profile
            PSAchievement.LoadAchievements();
            PSStatistics.LoadFromFile();
            content = new ContentManager(Services);

            manager = new ScreenManager(this);
            manager.ChangeDisplayNow += new EventHandler(SetDisplaySettings);
            ScreenManager.textInput = new TextInput(Window);

            Components.Add(manager);

            // A player who hasn't accepted the EULA gets the language screen before anything else.
            if (Global.devData.acceptedEULA)
            {
                manager.AddScreen(new BackgroundScreen());
                manager.AddScreen(new SplashScreen());
            }
            else
            {
                manager.AddScreen(new LanguageSelectScreen());
            }
        }

        void PlainSight_Exiting(object sender, EventArgs e)
        {
            FenmeNia.CSteamAchievements.SteamShutdown();
        }
        #endregion
        #region Cursor Stuff
        public static void SetCursor(Microsoft.Xna.Framework.Game game)
        {
            if (cur == null)
            {
                string curLoc = Path.GetFullPath("Content/Textures/UI/cursor.bmp");
                // The texture is cached in a static field. Each call still creates a new
                // MouseCursor from it.
                using (Stream s = File.OpenRead(curLoc)) cur = Texture2D.FromStream(game.GraphicsDevice, s);
                // As Bitmap.MakeTransparent: the bottom-left pixel's colour becomes transparent.
                Color[] px = new Color[cur.Width * cur.Height];
                cur.GetData(px);
                Color key = px[px.Length - cur.Width];
                for (int i = 0; i < px.Length; i++) if (px[i] == key) px[i] = Color.Transparent;
                cur.SetData(px);
            }

            // The hot spot is the centre, as it was for the icon handle made from the bitmap.
            c = MouseCursor.FromTexture2D(cur, cur.Width / 2, cur.Height / 2);

            Mouse.SetCursor(c);
            game.IsMouseVisible = true;
        }

        /// <summary>
        /// event method, which updates the mouse position
        /// </summary>
        /// <param name="e"></param>
        void PlainSight_MouseMove(MouseState e)
        {
            // The position comes from MonoGame's mouse state, in client coordinates of the game
            // window.
            FenmeNia.IO.InputState.mousePos.X = e.X;
            FenmeNia.IO.InputState.mousePos.Y = e.Y;
        }
        #endregion

        /// <summary>
        /// Allows the game to perform any initialization it needs to before starting to run.
        /// This is where it can query for any required services and load any non-graphic
        /// related content.  Calling base.Initialize will enumerate through any components
        /// and initialize them as well.
        /// </summary>
        protected override void Initialize()
        {
            // The cursor texture needs the graphics device, which exists from here on.
            PlainSight.SetCursor(this);
            base.Initialize();
        }

        /// <summary>
        /// LoadContent will be called once per game and is the place to load
        /// all of your content.
        /// </summary>
        protected override void LoadContent()
        {
        }

        /// <summary>
        /// UnloadContent will be called once per game and is the place to unload
        /// all content.
        /// </summary>
        protected override void UnloadContent()
        {
            content.Unload();
        }

        /// <summary>
        /// Allows the game to run logic such as updating the world,
        /// checking for collisions, gathering input, and playing audio.
        /// </summary>
        /// <param name="gameTime">Provides a snapshot of timing values.</param>
        protected override void Update(GameTime gameTime)
        {
            PlainSight_MouseMove(Mouse.GetState());
            //Get input state
            if (IsActive)
            {
                // While the window is inactive, InputState.Update isn't called and input is
                // flagged as not allowed, so background keys don't act on the game.
                InputState.isInputAllowed = true;
                InputState.Update();
            }
            else
            {
                InputState.isInputAllowed = false;
            }

            //Manage game timing
            ScreenManager.SetTime(gameTime.TotalGameTime.TotalSeconds, PSConstants.TickSpan);
            // The heartbeat and Steam callbacks run every frame, even when the window is inactive.
            NetManager.Instance.Heartbeat(ScreenManager.TotalTime);
            CSteamAchievements.SteamCallbacks();

            base.Update(gameTime);
            // The 1 ms sleep gives CPU time back each frame, since vsync is off by default.
            Thread.Sleep(1);
        }

        protected override void Draw(GameTime gameTime)
        {
            // Nothing is drawn while the window is inactive.
            if (IsActive)
            {
                graphics.GraphicsDevice.Clear(Microsoft.Xna.Framework.Color.Black);

                base.Draw(gameTime);
            }
        }

        /// <summary>
        /// This loop is started nowhere in the code shown here. It waits for _DrawRequiredEvent and
        /// then presents with EndDraw.
        /// </summary>
        protected void DrawThreadFunc()
        {
            while (true)
            {
                // wait until the main thread signals us
                _DrawRequiredEvent.WaitOne();

                // render a frame
                EndDraw();
                // let the sync context know we are done drawing the current frame
                _DrawCompleteEvent.Set();
            }
        }

        private void graphics_PreparingDeviceSettings(object sender, PreparingDeviceSettingsEventArgs e)
        {
            // MonoGame has no refresh-rate setting: full screen runs at the desktop's rate.
            if (manager != null)
            {
                manager.DisplayChanged();
            }
        }

        public void SetDisplaySettings(object sender, EventArgs e)
        {
          
            // The device is reset only when a setting actually differs, because ApplyChanges
            // recreates or resets the device.
            if (graphics.IsFullScreen != Global.devData.fullScreen.active ||
                    graphics.PreferredBackBufferWidth != Global.devData.currentResolution.Width ||
                    graphics.PreferredBackBufferHeight != Global.devData.currentResolution.Height ||
                    graphics.SynchronizeWithVerticalRetrace != Global.devData.vsync.active)
            {
                if (GameplayScreen.Instance != null)
                {
                    // Bloom is turned off before the device changes. Its render targets depend on
                    // the back buffer.
                    GameplayScreen.Instance.BloomOff();
                }
                //set all the properties
                graphics.IsFullScreen = Global.devData.fullScreen.active;

                graphics.PreferredBackBufferWidth = Global.devData.currentResolution.Width;
                graphics.PreferredBackBufferHeight = Global.devData.currentResolution.Height;
                graphics.SynchronizeWithVerticalRetrace = Global.devData.vsync.active;

                //commit the changes
                graphics.ApplyChanges();
            }
        }

    }


    // And a static class to log debug messages.
    public static class PSLog
    {
        static StreamWriter s_logWriter = null;

        static PSLog()
        {
            FileStream logStream = null;
            try
            {
                // FileMode.Create empties the log on each run, and FileShare.Read lets the log be
                // viewed while the game holds it. If the main file can't be opened, for example
                // because a second instance is running, the alternate name is used.
                logStream = new FileStream("plainsight.log", FileMode.Create, FileAccess.Write, FileShare.Read);
            }
            catch (Exception e)
            {
                logStream = new FileStream("plainsight-alt.log", FileMode.Create, FileAccess.Write, FileShare.Read);
                // This runs inside the static constructor. Info checks for a null writer, so this
                // message isn't written to the file.
                PSLog.Info(e.ToString());
            }
            s_logWriter = new StreamWriter(logStream);
        }

        /// <summary>
        /// Calls to Debug, and their argument expressions, are removed from non-DEBUG builds.
        /// </summary>
        [System.Diagnostics.Conditional("DEBUG")]
        public static void Debug(string str)
        {
            Console.WriteLine(str);
            if (s_logWriter != null)
            {
                // Each line is prefixed with ScreenManager.TotalTime in milliseconds and flushed
                // right away, so lines survive a crash.
                s_logWriter.WriteLine((int)(ScreenManager.TotalTime * 1000.0f) + " " + str);
                s_logWriter.Flush();
            }
        }

        public static void Info(string str)
        {
            Console.WriteLine(str);
            if (s_logWriter != null)
            {
                s_logWriter.WriteLine((int)(ScreenManager.TotalTime * 1000.0f) + " " + str);
                s_logWriter.Flush();
            }
        }
    }
}
