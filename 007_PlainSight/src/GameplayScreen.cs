/*
 * Runs one match. LoadContent builds renderers, effects and particles, then either hosts or asks
 * NetManager to connect; when hosting, SetUpSelf creates the characters, level, PSServer, ruleset
 * and camera, and bots are added. Each Update takes character states from the server's state
 * stacks or the client's proxies, layers the local player's in-progress change on top, and applies
 * them to the shared PSCharacter array before advancing rules, particles, camera and 3D audio.
 * Draw3D renders the deferred scene and transparent effects before bloom or a plain colour-map
 * copy, and Draw2D shows UI or a connecting message. A local index of 255 means no slot yet, and
 * input, simulation and drawing wait on it.
 */
#region using statements

using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

using Lidgren.Network;

using FenmeNia;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using MessageBox = FenmeNia.ScreenSystem.MessageBox;
using FenmeNia.Entities;
using FenmeNia.Entities.Cameras;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.Lighting;
using DirectionalLight = FenmeNia.Entities.Lighting.DirectionalLight;
using FenmeNia.Graphics;
using FenmeNia.Graphics.Particles;
using FenmeNia.Collision;

using PlainSight.Network;
using AdvancedModelSystem;

using FenmeNia.Graphics.Bloom;
using FenmeNia.Entities.GameEntities;

#endregion

namespace PlainSight
{
    /// <summary>
    /// Match screen shared through the static Instance. SetRuleSet writes its ruleset into Instance
    /// and then reads this screen's RuleSet, so a ruleset only lands on the object Instance
    /// currently refers to.
    /// </summary>
    public class GameplayScreen : GameScreen, IPSGameScreen
    {
        /// <summary>
        /// Change in laserAlpha per UpdateLaserFade call: starting from 0, ten fading-in calls
        /// reach the 1.0 cap, and ten fading-out calls from 1 reach the 0 floor.
        /// </summary>
        private const float LASER_FADE_RATE = 0.1f;

        private IDeferredRenderer m_deferredRenderer;
        private UILayer m_uiLayer;

        /// <summary>
        /// Index into m_characters of this machine's player. LoadContent sets it to 255, meaning
        /// not assigned, and the hosting path sets it to 0. HandleInput, the local part of Update,
        /// Draw3D and Draw2D all test for 255 first.
        /// </summary>
        private byte m_localPlayerIndex;

        private PSServer m_server;
        private PSClient m_client;
        /// <summary>
        /// One entry per player slot, sized to GameInfo.MaxPlayers by InitialiseCharacters and
        /// indexed by the byte player index that the server, client, ranking and drawing code all
        /// use.
        /// </summary>
        private PSCharacter[] m_characters;
        /// <summary>
        /// Created in SetUpSelf before SetupPlayer, which adds every set-up character to it; Update
        /// refreshes the rankings each frame once the local index is known.
        /// </summary>
        public PSRanking Ranking;
        /// <summary>
        /// Local-player controller built in SetUpSelf with the index known at that moment. Update
        /// runs it each frame and reads its in-progress state change, and UpdateLaserFade reads its
        /// target IDs.
        /// </summary>
        private PSLocal m_local;
        /// <summary>
        /// Chosen by SetRuleSet from GameInfo.RuleSetType. SetupPlayer needs it set already,
        /// because it indexes the ruleset's Teams by team ID.
        /// </summary>
        private IRuleSet m_ruleSet;
        /// <summary>
        /// Rebuilt in LoadContent and DisplayChanged at the bottom-left of the screen. While it has
        /// input focus, HandleInput skips every game action.
        /// </summary>
        private ChatManager m_chat;

        /// <summary>
        /// Created when the type initialises and replaced by a new screen in UnloadContent unless
        /// the exit is hard, so the next match starts from constructor state.
        /// </summary>
        public static GameplayScreen Instance = new GameplayScreen();

        public byte LocalPlayerIndex
        {
            get { return m_localPlayerIndex; }
            set { m_localPlayerIndex = value; }
        }
        /// <summary>
        /// Indexes the character array with the local index, so it only means something once that
        /// index is no longer 255 and the characters exist.
        /// </summary>
        public PSCharacter LocalPlayer { get { return m_characters[m_localPlayerIndex]; } }
        public PSCharacter[] Characters { get { return m_characters; } }
        public PSServer Server { get { return m_server; }}
        public PSClient Client { get { return m_client; } }
        public PSLocal Local { get { return m_local; } }
        public IRuleSet RuleSet { get { return m_ruleSet; } }
        public ChatManager Chat { get { return m_chat; } }
      
        public GameRoundStatus CurrentRoundStatus { get; set; }
        public double CurrentRoundStarted { get; set; }
        public double CurrentRoundLength { get; set; }
        /// <summary>
        /// Always false here; UpdatePowerUp hands it to Level.UpdatePowerUps.
        /// </summary>
        public bool IsDedicatedServer { get { return false; } }

        //Camera information
        private Camera camera;
        /// <summary>
        /// Set by ShowDeathScreen and cleared when the player asks to respawn. While it is set, a
        /// left-click release over the death screen's bot element can open the perk screen.
        /// </summary>
        private bool drawDeathInfo;
        public bool DrawDeathInfo
        {
            get { return drawDeathInfo; }
            set { drawDeathInfo = value; }
        }
        public UILayer UI { get { return m_uiLayer; } }
        public Camera Camera { get { return camera; } }

        /// <summary>
        /// Holds the level asset name after ChangeMap maps the requested name through
        /// PSConstants.levelNameMap. SetUpLevel loads "Levels/" plus this value, and ToggleSound
        /// picks its ambient cue by it.
        /// </summary>
        private string m_levelToLoad;
        /// <summary>
        /// Returns the mapped asset name, while ChangeMap stores the unmapped name in
        /// GameInfo.CurrentMapName.
        /// </summary>
        public string LevelName{get {return m_levelToLoad;}}

        //Environment
        public AdvancedModel skySphere;
        /// <summary>
        /// Exists only when bloom is enabled in dev data. Draw3D also requires its isDrawable flag,
        /// which BloomOff clears.
        /// </summary>
        private BloomComponent bloom;

        //Effects and Textures
        private Effect objectEffect;
        private BasicEffect basicEffect;
        /// <summary>
        /// LoadContent allocates three slots, but ChangeMap replaces the array through
        /// SetupLevelEnvironment's out parameter. SetEnvironmentLights reads indices 2 down to 0,
        /// so whatever array arrives must hold at least three lights.
        /// </summary>
        private DirectionalLight[] environmentLights;
        private Texture2D redLaser;
        private Texture2D whiteLaser;
        /// <summary>
        /// Opacity of the player end of the lock-on laser, kept within 0 to 1 by UpdateLaserFade;
        /// DrawLaser draws the target end at alpha 0 regardless.
        /// </summary>
        private float laserAlpha;

        /// <summary>
        /// Polled at the end of every Update, which calls Quit(false) while it is true; Quit clears
        /// it on the tutorial path.
        /// </summary>
        public bool QuitTutorial { get; set; }

        /// <summary>
        /// Built from VertexPositionColorTexture's element list in LoadTextures and passed to
        /// DrawUserPrimitives with each laser strip.
        /// </summary>
        private VertexDeclaration laserVertDeclaration;

        //Particle Systems
        private ParticleSystem explosionSmoke;
        private ParticleSystem explosionDebris;
        private ParticleSystem explosionParticles;
        private ParticleSystem detonateSparks;
        private ParticleSystem repulsionSparks;
        /// <summary>
        /// Created by the first SetUpLevel and kept across map changes; PowerUpVisualPickUp emits
        /// into it.
        /// </summary>
        private ParticleSystem m_powerUpSparkles;

        //3d Model For Repulsion Effect
        private AdvancedModel repulsionShape;
        /// <summary>
        /// Warning mark that DrawTargetedMark draws over characters who own a Warning perk.
        /// </summary>
        private AdvancedModel m_playerTargetedModel;

        //Audio Cues for environment
        private Cue ambient;
        /// <summary>
        /// One looping cue per power-up slot, parallel to the emitter array and to
        /// Level.Instance.PowerUps. SetUpLevel rebuilds both arrays when a level's power-up count
        /// differs.
        /// </summary>
        private Cue[] m_powerUpLocator;

        //Audio Emitters for power ups
        private AudioEmitter[] m_powerupLocation;

        //Music after end of round
        private SoundEffect m_resultMusic;
        /// <summary>
        /// Playing instance of the round-result track. GameOver starts it looped, and ChangeMap,
        /// Quit, Kicked and UnloadContent stop it.
        /// </summary>
        private SoundEffectInstance m_musicInstance;

        //Level settings
        private float spawnHeight;

        //Score Screen
        private ScoreScreen m_scoresScreen;

        //Death Screen
        private DeathScreen m_deathScreen;

        //Options Screen
        private OptionsScreen m_optionsScreen;

        //Perk Screen
        private PerkScreen m_perkScreen;

        //Team Screen
        private WelcomeScreen m_welcomeScreen;

        //Tracking the state of the game between updates.
        private bool wasDeadLastTick;
        /// <summary>
        /// Set by GameOver and cleared by ChangeMap. While it is set, Update skips all character
        /// simulation and only runs the server and manual camera input.
        /// </summary>
        private bool gameOver;
        /// <summary>
        /// True only between ShowScores and HideScores, so releasing the scores key removes the
        /// screen only when it was shown.
        /// </summary>
        private bool drawScores;
        /// <summary>
        /// Respawn gate. It is cleared when a respawn request is made, and HandleInput reopens it
        /// after more than 1.0 of accumulated ElapsedTime, so holding or repeating the key cannot
        /// send a request every frame.
        /// </summary>
        private bool m_isAbleToSpawn;
        /// <summary>
        /// Accumulates ElapsedTime while the gate is closed and is reset to 0 on each request.
        /// </summary>
        private float m_respawnTimer;

        //Spectator Mode
        public AdvancedModel TriggerModel;

        //update frequency counter
        private FrequencyCounter m_updateFpsCounter;

        /// <summary>
        /// Render and update blocking flags are set for the screen manager. The respawn gate starts
        /// open with a zero timer, so the first respawn press after dying is accepted.
        /// </summary>
        public GameplayScreen() : base(true)
        {
            BlockDraw = true;
            BlockUpdate = true;
            drawDeathInfo = false;
            m_respawnTimer = 0.0f;
            m_isAbleToSpawn = true;
        }

        /// <summary>
        /// Writes the update-frequency counter to the log each time its averaged frequency changes.
        /// </summary>
        private void m_updateFpsCounter_AverageFrequencyChanged(object sender, EventArgs e)
        {
            PSLog.Info("Update frequency: " + m_updateFpsCounter);
        }

        /// <summary>
        /// Order matters here. The screen registers as CurrentGame.GameScreen and the index becomes
        /// 255 before any networking. LoadEffects runs before objectEffect's Alpha is set, and the
        /// character array only exists once the hosting branch has called SetUpSelf. On the client
        /// branch no characters or level are built here, so the guarded input, update and draw
        /// paths wait for the 255 sentinel to change.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();

            // Registered first because the one-player branch below reaches the server through
            // CurrentGame.GameScreen; UnloadContent sets this back to null.
            CurrentGame.GameScreen = this;
            this.CurrentRoundStatus = GameRoundStatus.WaitingForPlayers;

            // Fed with the total time at the start of each Update.
            m_updateFpsCounter = new FrequencyCounter(1f);

            //Default LocalPlayerIndex is not set.
            m_localPlayerIndex = 255;

            ContentManager.RootDirectory = "Content";

            //Screen Renderers
            if (Global.CanUseMRT) m_deferredRenderer = new DeferredRenderer();
            else m_deferredRenderer = new SRTDeferredRenderer();
            // With multiple render target support the full DeferredRenderer is used, otherwise the
            // single-render-target variant; the rest of the screen only calls IDeferredRenderer
            // members.
            m_deferredRenderer.LoadContent(ContentManager);

            m_uiLayer = new UILayer();
            m_uiLayer.LoadTextures(ContentManager);

            //Effects and Textures
            LoadEffects();
            // LoadEffects has just run, so objectEffect exists when its Alpha parameter is set a
            // few lines below.
            LoadTextures();

            //Particle Systems
            explosionSmoke = new ExplosionSmokeParticleSystem(ContentManager);
            explosionDebris = new ExplosionParticleSystem(ContentManager);
            explosionParticles = new Sparks(ContentManager);
            // Separate Sparks systems let death and detonation sparks carry different colours:
            // PlayerVisualDeath sets a colour on explosionParticles, and PlayerVisualDetonation
            // sets a minimum colour from the player on detonateSparks.
            detonateSparks = new Sparks(ContentManager);
            repulsionSparks = new RepelSparks(ContentManager);

            // Loaded before any death so that PlayerVisualDeath's SpawnBrokenRobot has content;
            // UnloadContent calls the matching Unload.
            RobotPieceController.Load(ContentManager, 25);

            //Make sure the special effects are correct to start with..
            objectEffect.Parameters["Alpha"].SetValue(1.0f);

            //Chat
            m_chat = new ChatManager(new Vector2(2.0f,
                (ScreenManager.ScreenHeight - ScreenManager.ButtonFont.LineSpacing - 2)),false);

            // Placeholder array; ChangeMap swaps in the level's own lights through an out
            // parameter.
            environmentLights = new DirectionalLight[3];
            // Hosting path: this machine becomes slot 0 and builds everything at once, with
            // characters, level, server, ruleset and camera coming from SetUpSelf.
            if (NetManager.Instance.IsHosting)
            {
                // Set local player data when hosting.
                m_localPlayerIndex = 0;

                // Team 0 for the host; SetUpSelf passes it to SetupPlayer, which indexes the
                // ruleset's Teams with it.
                SetUpSelf(0);

                // Counts start at one, the host itself.
                NetManager.Instance.GameInfo.NumberOfPlayers = 1;
                NetManager.Instance.ActiveCharacters = 1;

                // Start the server
                NetManager.Instance.Peer.Start();

                // Single-player: every remaining slot gets a bot and the round starts at once.
                // With MaxPlayers 8, the loop adds bots to slots 1 to 7 and ActiveCharacters
                // becomes 8.
                if (NetManager.Instance.IsOnePlayerGame)
                {
                    for (byte i = 1; i < NetManager.Instance.GameInfo.MaxPlayers; i++)
                        m_server.AddBot(i,-1);//The teamID for bots is arbitrary in this case.
                    NetManager.Instance.ActiveCharacters = NetManager.Instance.GameInfo.MaxPlayers;
                    // Round length is StartingRoundTime multiplied by 60, so a value of 5 gives
                    // 300.
                    CurrentGame.GameScreen.Server.SetRound(GameRoundStatus.InProgress, PSTime.Now, NetManager.Instance.StartingRoundTime * 60);
                }
                else
                {
                    // Network host with bots: the loop runs from 1 while below MaxBots, so MaxBots
                    // of 4 fills slots 1, 2 and 3 next to the host in slot 0.
                    if (NetManager.Instance.MaxBots > 0)
                    {
                        for (byte i = 1; i < NetManager.Instance.MaxBots; i++)
                            m_server.AddBot(i,-1);//The teamID for bots is arbitrary in this case.

                        this.CurrentRoundStatus = GameRoundStatus.WaitingForPlayers;
                        NetManager.Instance.SetupHosting();
                    }
                    else if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.Tutorial)  //Don't want this for tutorial
                    {
                        // ChangeMap inside SetUpSelf sets a host's round status to Other, so these
                        // branches put it back to WaitingForPlayers before SetupHosting. A
                        // tutorial host without bots takes neither branch and keeps Other.
                        this.CurrentRoundStatus = GameRoundStatus.WaitingForPlayers;
                        NetManager.Instance.SetupHosting();
                    }
                }
                // Runs after all bots have been added on either hosting branch.
                BotNamer.UnloadNames();
            }
            else
            {
                // Joining path: only a connection request is made here. The local index stays 255
                // until it is assigned, so input, simulation and 3D drawing stay idle and Draw2D
                // shows the connecting text.
                NetManager.Instance.ConnectToHost(NetManager.Instance.LocalPlayerName);
            }

            // Exports content for a dedicated server: the power-up and flag models, each full
            // level under its mapped name, and the first character's data. Earlier in this method,
            // m_characters is built only on the hosting path.
            if (Global.devData.ExportDedicatedData)
            {
                AdvancedModel model = ContentManager.Load<AdvancedModel>("Models/star");
                GameObject go = new GameObject(model);
                go.SaveAsFile("powerup");
                AdvancedModel flag = ContentManager.Load<AdvancedModel>("Models/flag");
                GameObject flagGO = new GameObject(flag);
                flagGO.SaveAsFile("flag");

                
                // Short level names from fullLevels are mapped to asset names, and each level is
                // loaded and saved under its asset name.
                foreach(string levelShortName in PSConstants.fullLevels)
                {
                    string obj = PSConstants.levelNameMap[levelShortName];
                    Level levelObj = ContentManager.Load<Level>("Levels/" + obj);
                    levelObj.SaveAsFile(obj);
                }

                //Save default character info
                SerializationHelper.SaveCharacter(m_characters[0], "default");
            }

            //Variables
            laserAlpha = 0f;

            //Bloom!
            if (Global.devData.bloom.active)
            {
                // Built here only when enabled; DisplayChanged either creates it or reloads its
                // content.
                bloom = new BloomComponent(this);
            }

            //Models
            //Create collisionsphere vertices
            CollisionSphere.GenerateVertices(30, GraphicsDevice);
            // Sphere vertices are generated before the shared vertex declaration is set on the
            // collision shapes.
            CollisionShape.SetVertexDeclaration(GraphicsDevice);

            // Cuboid vertices are generated with a downward offset of half a unit on Y.
            Cuboid.GenerateVertices(GraphicsDevice, new Vector3(0, -0.5f, 0));

            //UI Screens
            m_optionsScreen = new OptionsScreen(true);
            // Death and perk screens are made once per load. UnloadContent unloads them but keeps
            // the references, while the options and scores screens are dropped.
            m_deathScreen = new DeathScreen();
            m_perkScreen = new PerkScreen();

            // Round and quit flags start cleared for each load.
            gameOver = false;
            QuitTutorial = false;
            wasDeadLastTick = false;
        }

        /// <summary>
        /// objectEffect is the single effect used for all transparent drawing.
        /// DrawTransparentObjects, DrawTargetedMark and DrawLaser switch between its Standard,
        /// Pulse, Solid_Colour, Colour, Rayleigh and Textured techniques.
        /// </summary>
        private void LoadEffects()
        {
            objectEffect = ContentManager.Load<Effect>("Effects/MRT_Transparency");

            basicEffect = new BasicEffect(GraphicsDevice);
            basicEffect.Alpha = 1.0f;
            basicEffect.AmbientLightColor = new Vector3(0.75f, 0.75f, 0.75f);
            basicEffect.VertexColorEnabled = true;
            basicEffect.LightingEnabled = true;
        }

        /// <summary>
        /// Each effect is disposed and nulled behind a null check, so a second call, or a call
        /// before loading, does nothing.
        /// </summary>
        private void UnloadEffects()
        {
            if (objectEffect != null)
            {
                objectEffect.Dispose();
                objectEffect = null;
            }
            if (basicEffect != null)
            {
                basicEffect.Dispose();
                basicEffect = null;
            }
        }

        /// <summary>
        /// Red and white laser textures are both kept; DrawTargetLines chooses between them each
        /// frame.
        /// </summary>
        private void LoadTextures()
        {
            redLaser = ContentManager.Load<Texture2D>("Textures/laser_red");
            whiteLaser = ContentManager.Load<Texture2D>("Textures/laser_white");
            laserVertDeclaration = new VertexDeclaration(VertexPositionColorTexture.VertexDeclaration.GetVertexElements());
        }

        /// <summary>
        /// Mirrors LoadTextures, with null checks so repeated calls do nothing.
        /// </summary>
        private void UnloadTextures()
        {
            if (redLaser != null)
            {
                redLaser.Dispose();
                redLaser = null;
            }
            if (whiteLaser != null)
            {
                whiteLaser.Dispose();
                whiteLaser = null;
            }
            if (laserVertDeclaration != null)
            {
                laserVertDeclaration.Dispose();
                laserVertDeclaration = null;
            }
        }

        /// <summary>
        /// Teardown order: camera, renderers, effects, bloom and sub-screens; then the level and
        /// particles; then the server, client and local controller, the characters, audio and
        /// ruleset. Last come the network connection and the CurrentGame registration. A hard exit
        /// hands over to NetManager.HardExit instead of creating a fresh Instance.
        /// </summary>
        public override void UnloadContent(bool hardExit)
        {

            base.UnloadContent(hardExit);

            // The camera is unloaded and dropped first; DisplayChanged and the draw code use it,
            // so they must not run after this.
            if (camera != null)
            {
                camera.Unload();
                camera = null;
            }

            // Drops the lights that ChangeMap supplied.
            environmentLights = null;

            //Renderers
            if (m_deferredRenderer != null)
            {
                m_deferredRenderer.Unload();
                m_deferredRenderer = null;
            }
            if (m_uiLayer != null)
            {
                m_uiLayer.UnloadTextures();
                m_uiLayer = null;
            }


            UnloadEffects();
            UnloadTextures();

            // Unload bloom effect


            if (bloom != null)
            {
                bloom.UnloadContent();
                bloom = null;
            }

            // Only the references are dropped; the models came from the content manager.
            skySphere = null;

            repulsionShape = null;

          
            if (m_optionsScreen != null)
            {
                m_optionsScreen.UnloadContent(hardExit);
                m_optionsScreen = null;
            }
            // Unloaded but left referenced, unlike the options and scores screens.
            if (m_deathScreen != null)
            {
                m_deathScreen.UnloadContent(hardExit);
            }
            if (m_perkScreen != null)
            {
                m_perkScreen.UnloadContent(hardExit);
            }
            if (m_scoresScreen != null)
            {
                m_scoresScreen.UnloadContent(hardExit);
                m_scoresScreen = null;
            }

            //Unload particle systems
            if (Level.Instance != null)
            {
                // The static level is cleared so the next load gets a fresh level through
                // ChangeMap.
                Level.Instance.Unload();
                Level.Instance = null;
            }

            // Releases every particle system registered with the particle manager.
            ParticleManager.UnloadParticleSystems();

            //Networking stuff.
            if (m_server != null)
            {
                // Server and client records wrap characters, so they are unloaded before the
                // character array.
                m_server.Unload();
                m_server = null;
            }

            if (m_client != null)
            {
                m_client.Unload();
                m_client = null;
            }

            if (m_local != null)
            {
                m_local.Unload();
                m_local = null;
            }

            if (m_characters != null)
            {
                // Active characters are removed as players before each slot is unloaded and
                // emptied.
                for (byte i = 0; i < m_characters.Length; i++)
                {
                    if (m_characters[i].IsActive)
                        m_characters[i].RemovePlayer();
                    if (m_characters[i] != null)
                        m_characters[i].Unload();
                    m_characters[i] = null;
                }
                // Shared character model data is cleared once every slot has been unloaded.
                PSCharacter.ClearModel();
                m_characters = null;
            }

            RobotPieceController.Unload();

            //Audio
            if (ambient != null)
            {
                // The IsDisposed check avoids stopping a cue that was already released.
                if (!ambient.IsDisposed)
                {
                    ambient.Stop(AudioStopOptions.AsAuthored);
                    ambient.Dispose();
                }
                ambient = null;
            }
            if (m_musicInstance != null)
            {
                if (!m_musicInstance.IsDisposed)
                {
                    m_musicInstance.Stop();
                    m_musicInstance.Dispose();
                }
                m_musicInstance = null;
            }
            if (m_resultMusic != null)
            {
                m_resultMusic.Dispose();
                m_resultMusic = null;
            }
            if (m_powerUpLocator != null)
            {
                // Every power-up loop is stopped immediately and disposed before the array is
                // dropped.
                for (byte i = 0; i < m_powerUpLocator.Length; i++)
                {
                    if (m_powerUpLocator[i] != null)
                    {
                        m_powerUpLocator[i].Stop(AudioStopOptions.Immediate);
                        m_powerUpLocator[i].Dispose();
                        m_powerUpLocator[i] = null;
                    }
                }
                m_powerUpLocator = null;
            }

            // The ruleset unloads whatever it loaded in SetRuleSet's LoadContent call.
            if (m_ruleSet != null)
            {
                m_ruleSet.Unload();
                m_ruleSet = null;
            }

            // Closes the game connection whether this machine hosted or joined.
            NetManager.Instance.QuitGameConnection();

            // Undoes the registration made at the start of LoadContent.
            CurrentGame.GameScreen = null;

            // A hard exit hands over to NetManager; otherwise Instance gets a freshly constructed
            // screen for the next match.
            if (hardExit)
                NetManager.Instance.HardExit();
            else
                Instance = new GameplayScreen();

        }

        /// <summary>
        /// Rebuilds everything that depends on the back-buffer size. HideScores runs before the new
        /// ScoreScreen is made, so the removal targets the instance that was actually on screen.
        /// </summary>
        public override void DisplayChanged()
        {
            // Turn on bloom if specified in dev settings
            if (Global.devData.bloom.active)
            {
                // Creates bloom on first need, otherwise reloads its size-dependent content.
                if (bloom == null)
                    bloom = new BloomComponent(this);
                else
                    bloom.LoadContent();
            }

            m_deferredRenderer.DisplayChanged();

            // For a 1280 by 720 screen the ratio is 1280 / 720 ≈ 1.78; both operands are cast, so
            // the division is not integer.
            camera.AspectRatio = (float)ScreenManager.ScreenWidth / (float)ScreenManager.ScreenHeight;

            this.HideScores();

            m_optionsScreen = new OptionsScreen(true);
            // Fresh options and scores screens are built for the new size.
            m_scoresScreen = new ScoreScreen();

            // UI elements are repositioned for the new screen size.
            m_uiLayer.SetPositions();
            // Chat sits 2 pixels from the left and one line plus 2 pixels above the bottom; with
            // height 720 and LineSpacing 20 it is at y = 698.
            m_chat = new ChatManager(new Vector2(2.0f,
                (ScreenManager.ScreenHeight - ScreenManager.ButtonFont.LineSpacing - 2)),false);
        }

        /// <summary>
        /// Only hides bloom; the component stays loaded, and Draw3D then draws the plain colour
        /// map.
        /// </summary>
        public void BloomOff()
        {
            if (bloom != null)
                bloom.isDrawable = false;
        }

        /// <summary>
        /// Despite the name, the dev soundEffects flag decides the direction. When it is on, an
        /// ambient cue is started if none is playing; when it is off, the ambient cue, every
        /// power-up loop and the local player's loops are stopped.
        /// </summary>
        public void ToggleSound()
        {
            if (Global.devData.soundEffects.active)
            {
                if(ambient == null || ambient.IsStopped)
                {
                    // Matches against the mapped asset name set by ChangeMap. The listed Ring,
                    // Tag, Disc and facing_castles names share the default electro cue with every
                    // unlisted level.
                    switch (this.m_levelToLoad)
                    {
                        case ("Upside_Town"):
                        case ("asteroid_Belt"):
                        case ("Arena"):
                        case ("Interior"):
                            ambient = ScreenManager.soundBank.GetCue("ambient_city");
                            break;
                        case ("Little_Bang"):
                        case ("Thats_No_Moon"):
                        case ("space_station"):
                        case ("Get_Over_Yourself"):
                            ambient = ScreenManager.soundBank.GetCue("ambient_planet");
                            break;
                        case ("Ring"):
                        case ("Tag"):
                        case ("Disc"):
                        case ("facing_castles"):
                        default:
                            ambient = ScreenManager.soundBank.GetCue("ambient_electro");
                            break;
                    }

                    // A fresh cue from the sound bank is played, replacing the reference to any
                    // stopped one.
                    ambient.Play();
                }
            }   
            else
            {
                //turn off sound
                if (ambient != null)
                {
                    ambient.Stop(AudioStopOptions.Immediate);
                }
                if (m_powerUpLocator != null)
                {
                    for (byte i = 0; i < m_powerUpLocator.Length; i++)
                    {

                        if (m_powerUpLocator[i] != null)
                            m_powerUpLocator[i].Stop(AudioStopOptions.Immediate);
                    }
                }

                // Indexes with the local index, so this branch expects a player slot to be
                // assigned.
                Characters[this.LocalPlayerIndex].StopLoops();
            }
        }

        /// <summary>
        /// Deathmatch, TeamDeathmatch and any value outside the listed cases all get a
        /// DeathmatchRuleSet; the new ruleset then loads its content through this screen's
        /// ContentManager.
        /// </summary>
        private void SetRuleSet()
        {
            switch ((RuleSetTypes)NetManager.Instance.GameInfo.RuleSetType)
            {
                case RuleSetTypes.Tutorial:
                    GameplayScreen.Instance.m_ruleSet = new TutorialRuleset();
                    break;
                case RuleSetTypes.Deathmatch:
                case RuleSetTypes.TeamDeathmatch:
                default:
                    GameplayScreen.Instance.m_ruleSet = new DeathmatchRuleSet();
                    break;
                case RuleSetTypes.WeakestLink:
                    GameplayScreen.Instance.m_ruleSet = new WeakestLinkRuleset();
                    break;
                case RuleSetTypes.RedVersusBlues:
                    GameplayScreen.Instance.m_ruleSet = new RedVsBluesRuleset();
                    break;
                case RuleSetTypes.CTF:
                    GameplayScreen.Instance.m_ruleSet = new CTFRuleset();
                    break;
                case RuleSetTypes.Horse:
                    GameplayScreen.Instance.m_ruleSet = new HorseRuleset();
                    break;
            }
            //We need to load things this rule set has changed.
            if (RuleSet != null)
                RuleSet.LoadContent(ContentManager);
        }

        /// <summary>
        /// Order matters. Characters exist before ChangeMap resets their perks, and the server or
        /// client exists before SetupPlayer fills its records. Ranking and the ruleset exist before
        /// SetupPlayer uses them. The camera comes last because it follows the already set-up local
        /// character. ChangeMap also returns the level's ambient cue, which is played at the end.
        /// </summary>
        public void SetUpSelf(byte teamID)
        {
            InitialiseCharacters();

            // Takes the index as it is now, which is 0 when called from the hosting path of
            // LoadContent.
            m_local = new PSLocal(m_localPlayerIndex);

            // On this first call the camera and ruleset are still null, so ChangeMap skips their
            // resets.
            ChangeMap(NetManager.Instance.GameInfo.CurrentMapName);

            // A host gets a PSServer bound to this screen; any other machine gets a PSClient.
            if (NetManager.Instance.IsHosting)
                m_server = new PSServer(this);
            else
                m_client = new PSClient(0.13333334f);

            // Must exist before SetupPlayer, which adds the player to it.
            Ranking = new PSRanking();

            // Must run before SetupPlayer, which reads the ruleset's Teams.
            SetRuleSet();

            // The local player has no connection object, so conn is null; weapon and hat come from
            // dev data.
            SetupPlayer(m_localPlayerIndex, null, NetManager.Instance.LocalPlayerName, teamID, Global.devData.OwnerWeapon, Global.devData.OwnerHat);

            // The camera is built after the local slot is set up, then handed to that character.
            SetUpCamera();
            Characters[LocalPlayerIndex].Camera = camera;

            // The ambient cue was filled by ChangeMap through SetupLevelEnvironment.
            if (Global.devData.soundEffects.active)
                this.ambient.Play();
        }

        /// <summary>
        /// Loads the level named by m_levelToLoad and applies settings that ChangeMap prepared, so
        /// it must run after SetupLevelEnvironment has filled spawnHeight.
        /// </summary>
        private void SetUpLevel()
        {
            // Load relevant content
            // These get unloaded when the screen is unloaded
            Level.Instance = ContentManager.Load<Level>("Levels/" + m_levelToLoad);

            // Spawn distance comes from the environment set up for this level in ChangeMap.
            Level.Instance.m_playerSpawnDistance = spawnHeight;

            // Gravity influences are chosen by the mapped level name.
            LevelEnvironments.SetGravityInfluences(m_levelToLoad);

            // Trigger points only receive TriggerModel if it was set before the level loaded.
            if (Level.Instance.TriggerPoints != null)
                if (null != TriggerModel)
                    foreach (TriggerPoint tp in Level.Instance.TriggerPoints)
                        tp.model = this.TriggerModel;

            Level mapDetails = Level.Instance;
            
            // A level without power-ups gets MaxPowerups new star power-ups; with MaxPowerups 3
            // the array holds three, all sharing one loaded model.
            if (mapDetails.PowerUps == null)
            {
                AdvancedModel model = ContentManager.Load<AdvancedModel>("Models/star");
                //create as per max power ups
                mapDetails.PowerUps = new PowerUp[NetManager.Instance.GameInfo.MaxPowerups];
                for (int j = 0; j < mapDetails.PowerUps.Length; j++)
                {
                    mapDetails.PowerUps[j] = new PowerUp(model);
                }
            }

            //temp code for pickupup sparkles
            if (m_powerUpSparkles == null)
                m_powerUpSparkles = new SparkleTrail(ContentManager);
            // A new ring system is made on every call, while the sparkle trail is reused across
            // levels.
            ParticleSystem SparkleRing = new SparkleRing();
            Level.Instance.SetPowerUpParticles(ContentManager, m_powerUpSparkles, SparkleRing);

            // Without a sound bank, neither audio array is created or resized.
            if (ScreenManager.soundBank != null)
            {
                // The emitter and cue arrays are sized again whenever a level has a different
                // number of power-ups.
                if (m_powerupLocation == null || m_powerupLocation.Length != Level.Instance.PowerUps.Length)
                {
                    // Resized only when the count changes, so a level with the same count keeps
                    // the previous emitters.
                    m_powerupLocation = new AudioEmitter[Level.Instance.PowerUps.Length];
                }
                // Old cues are stopped and disposed before the array is replaced. Each slot then
                // gets a new emitter and a new pickup loop cue.
                if (m_powerUpLocator == null || m_powerUpLocator.Length != Level.Instance.PowerUps.Length)
                {
                    if (m_powerUpLocator != null)
                    {
                        foreach (Cue oldCue in m_powerUpLocator)
                        {
                            if (oldCue != null && !oldCue.IsDisposed)
                            {
                                oldCue.Stop(AudioStopOptions.Immediate);
                                oldCue.Dispose();
                            }
                        }
                    }
                    m_powerUpLocator = new Cue[Level.Instance.PowerUps.Length];
                    for (int i = 0; i < Level.Instance.PowerUps.Length; i++)
                    {
                        m_powerupLocation[i] = new AudioEmitter();
                        m_powerUpLocator[i] = ScreenManager.soundBank.GetCue("pup_pickuploop");
                    }
                }
            }
        }
        /// <summary>
        /// Loads the robot model, two armour pieces, the repel shape and the target mark. It then
        /// creates a character for every one of MaxPlayers slots, each handed the same models.
        /// </summary>
        private void InitialiseCharacters()
        {
            // Load in character information
            AdvancedModel advModel = ContentManager.Load<AdvancedModel>("Models/robot");
                List<AdvancedModel> armourSets = new List<AdvancedModel>();
                armourSets.Add(ContentManager.Load<AdvancedModel>("Models/RobotPieces/beam_body"));
                armourSets.Add(ContentManager.Load<AdvancedModel>("Models/RobotPieces/beam_head"));
            repulsionShape = ContentManager.Load<AdvancedModel>("Models/RobotPieces/repel");
            m_playerTargetedModel = ContentManager.Load<AdvancedModel>("Models/UI/targeted");

            // The array length is the maximum player count, not the number currently connected.
            m_characters = new PSCharacter[NetManager.Instance.GameInfo.MaxPlayers];

            for (byte i = 0; i < NetManager.Instance.GameInfo.MaxPlayers; i++)
            {
                // advModel is passed by ref, so each constructor receives the same local variable.
                m_characters[i] = new PSCharacter(i,ref advModel,
                    armourSets, 
                    repulsionShape);
            }
        }

        /// <summary>
        /// Fills one player slot: name, index, loadout, active and player-controlled flags, colour,
        /// level initialisation and team membership. Next come the host-side server record or, on a
        /// client, a proxy for a remote player, and finally a ranking entry.
        /// </summary>
        public void SetupPlayer(byte playerIndex, NetConnection conn, string name, byte teamID, byte weaponID, byte hatID)
        {
            PSLog.Info("GameplayScreen - Setting up player " + playerIndex + " conn " + conn + " name " + name + " (localplayerindex is " + this.LocalPlayerIndex + ")");

            Characters[playerIndex].Name = name;
            Characters[playerIndex].PlayerIndex = playerIndex;
            Characters[playerIndex].weaponID = weaponID;
            Characters[playerIndex].hatID = hatID;
            Characters[playerIndex].IsActive = true;
            Characters[playerIndex].IsPlayerControlled = true;
            // Without team play every player gets scoring colour 0; with it, the team's colour.
            // Either way teamID must be a valid index into the ruleset's Teams.
            if (!NetManager.Instance.GameInfo.TeamPlay )
                Characters[playerIndex].Colour = PSScoring.GetColor(0);
            else
                Characters[playerIndex].Colour = m_ruleSet.Teams[teamID].TeamColour;
            Characters[playerIndex].InitialiseToLevel(ContentManager, teamID);

            // The team's member list receives the slot index, not the character.
            m_ruleSet.Teams[teamID].AddMember(playerIndex);

            // Server is null on clients, so only the host builds a PSServerCharacter; the last
            // argument marks the host's own slot.
            if (Server != null)
            {
                // This is a multi-player game, and we are the host.

                Server.Players[playerIndex] = new PSServerCharacter(
                                                    Characters[playerIndex],
                                                    conn,
                                                    (this.LocalPlayerIndex == playerIndex));

                // Tutorial players spawn at index 0 and may spawn at once. Other modes use -1 and
                // wait until Spawnable is set by a respawn request.
                if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.Tutorial)
                {
                    Server.Players[playerIndex].SpawnIndex = 0;
                    Server.Players[playerIndex].Spawnable = true;
                }
                else
                {
                    Server.Players[playerIndex].SpawnIndex = -1;
                  
                }

                // Called for every new server record, in tutorial and other modes alike.
                Server.Players[playerIndex].PrepareToSpawn();
            }

            // On a client, slots other than the local one get a PSProxyCharacter using the
            // client's InterpolationSeconds. The local slot's PSSelfCharacter is built in Update
            // once the slot is known.
            if (Client != null)
            {
                // This is a multi-player game, and we are not the host.
                if (playerIndex != LocalPlayerIndex)
                {
                    if (playerIndex == LocalPlayerIndex)
                    {
                        // This represents the player on this machine.
                        Client.Self = new PSSelfCharacter(Characters[playerIndex]);
                    }
                    else
                    {
                        // This represents another player on the network.
                        Client.Others[playerIndex] = new PSProxyCharacter(Characters[playerIndex], Client.InterpolationSeconds);
                    }
                }
            }
            // Add to ranking
            Ranking.AddPlayer(Characters[playerIndex]);
        }

        /// <summary>
        /// The camera follows the local character, so SetupPlayer must have run for that slot
        /// first.
        /// </summary>
        private void SetUpCamera()
        {
            //Camera
            camera = new Camera(
                Characters[LocalPlayerIndex],
                LocalPlayerIndex,
                20f,
                PSConstants.CameraLookAtOffset,
                PSConstants.CameraTargetOffset);
            // Aspect ratio from the current screen size; DisplayChanged recomputes it after a
            // resize.
            camera.AspectRatio = (float)ScreenManager.ScreenWidth / (float)ScreenManager.ScreenHeight;
        }

        /// <summary>
        /// Input is ignored until the local slot is assigned. Game actions form one else-if chain,
        /// so at most one runs per call, in the priority pause, scores held, scores released,
        /// respawn, perk click. Chat input is handled in every case.
        /// </summary>
        public override void HandleInput()
        {
            if (m_localPlayerIndex == 255)
            {
                return;
            }

            if (!m_isAbleToSpawn)
            {
                // Example: with ElapsedTime 0.5 per call, the timer reads 0.5, 1.0 and then 1.5,
                // so the gate reopens on the third call.
                m_respawnTimer += ScreenManager.ElapsedTime;

                if (m_respawnTimer > 1.0f)
                {
                    m_isAbleToSpawn = true;
                }
            }


            // Game actions are skipped while the chat box has focus, so typed keys do not trigger
            // them.
            if (Chat == null || !Chat.HasInputFocus)
            {
        		// Pause opens the options screen built in LoadContent or DisplayChanged.
        		if (InputState.TestActionSinglePress("Pause", 0))
                {
                    if (this.LocalPlayerIndex == 255)
                    {
                        // player has not been set as a character yet
                        Quit(false);
                    }
                    else
                    {
                        ParentScreenManager.AddScreen(m_optionsScreen);
                    }
                }
				// If the input clarifies we want to display the ScoreScreen draw it.
                //show no scores for tutorial!
                else if (InputState.TestActionDown("ToggleScores", 0)
                    && NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.Tutorial)
                {
                    // Holding the scores key shows scores, except in the tutorial.
                    this.ShowScores();
                }
                else if (InputState.TestActionUp("ToggleScores", 0) && drawScores)
                {
                    // Releasing the key removes the scores only if ShowScores put them up.
                    this.HideScores();
                }
                else if (LocalPlayer.IsDead && m_isAbleToSpawn && Input.Space.TestSinglePress())
                {
                    // This is used when the player presses space to resurrect themselves.
                    // We are telling the server to spawn us
                    if (!NetManager.Instance.IsHosting)
                    {//Send message to server to spawn us.

                        //message structure
                            //Byte attempt to spawn
                            //byte id of intended ==spawning player
                        NetBuffer msg = NetManager.Instance.Peer.CreateBuffer(2);
                        msg.Write((byte)14);//Byte attempt to spawn
                        msg.Write(CurrentGame.GameScreen.LocalPlayerIndex);//byte id of intended spawning player
                        // The request is two bytes, the spawn code and then the local index. The
                        // host instead marks its own record Spawnable directly, since it decides
                        // spawning itself.
                        NetManager.Instance.SendToHost(msg, NetChannel.ReliableUnordered);
                    }
                    else
                    {
                        //We don't need to send a message if we are hosting,
                        // because it is the server that determines it.
                        Server.Players[CurrentGame.GameScreen.LocalPlayerIndex].Spawnable = true;
                    }

                    // Closes the gate and restarts the timer, so the next request needs more than
                    // 1.0 of elapsed time.
                    m_isAbleToSpawn = false;
                    m_respawnTimer = 0.0f;

                    // Clearing death info also stops the perk-click branch from firing until the
                    // next death.
                    drawDeathInfo = false;
                    ParentScreenManager.RemoveScreen(m_deathScreen, false);
                    ParentScreenManager.RemoveScreen(m_perkScreen, false);
                    ParentScreenManager.RemoveScreen(m_welcomeScreen, false);
                }
                else if (drawDeathInfo && Input.MouseLeft.TestSingleRelease()
                    && m_deathScreen.HasMouseOverFonzeBot() && CurrentGame.GameScreen.RuleSet.AllowPerks)
                {
                    /*Medal screen, Mouse Click*/
                    ParentScreenManager.RemoveScreen(m_deathScreen, false);
                    // Happens only after a mouse release over the death screen's bot element while
                    // death info shows and the ruleset allows perks.
                    ParentScreenManager.AddScreen(m_perkScreen);
                }
            }

            if (Chat != null)
                Chat.HandleInput();

            // Marks input as received for this frame after both game and chat handling.
            InputState.SetIsInputReceived();
        }

        /// <summary>
        /// Creates the score screen if needed so RemoveScreen always gets an instance, then clears
        /// drawScores.
        /// </summary>
        public void HideScores()
        {
            //in case we have no screen.
            if (m_scoresScreen == null)
                m_scoresScreen = new ScoreScreen();
            ParentScreenManager.RemoveScreen(m_scoresScreen, false);
            drawScores = false;
        }
        /// <summary>
        /// Creates the score screen on first use, adds it and records that it is shown.
        /// </summary>
        public void ShowScores()
        {
            if (m_scoresScreen == null)
                m_scoresScreen = new ScoreScreen();
            ParentScreenManager.AddScreen(m_scoresScreen);
            drawScores = true;
        }

        /// <summary>
        /// Switches the running match to another level. It drops the old level's particles, stops
        /// result music and clears gameOver, then resolves the asset name and loads environment and
        /// level. Finally it resets camera mesh, perks and rules and shows the welcome screen.
        /// </summary>
        public void ChangeMap(string mapName)
        {
            // We need to unload all particles, because
            // each level has its own meshes.
            if (Level.Instance != null)
            {
                // The old level's particles go before a new level is loaded.
                Level.Instance.UnloadParticles();
                Level.Instance = null;
            }

            this.ParentScreenManager.RemoveScreen(m_scoresScreen, false);
            if (m_musicInstance != null)
            {
                m_musicInstance.Stop();
            }

            // Clearing gameOver lets Update resume full simulation for the new level.
            gameOver = false;

            // Only the host changes the round status here.
            if (NetManager.Instance.IsHosting)
                this.CurrentRoundStatus = GameRoundStatus.Other;

            m_levelToLoad = mapName;

            // A short name found in levelNameMap is replaced by its asset name; any other name is
            // used as given.
            if (PSConstants.levelNameMap.ContainsKey(m_levelToLoad))
                m_levelToLoad = PSConstants.levelNameMap[m_levelToLoad];

            // Lights, sky sphere, ambient cue and spawn height all come back through out
            // parameters, and SetUpLevel reads spawnHeight next.
            LevelEnvironments.SetupLevelEnvironment(m_levelToLoad, ContentManager, out environmentLights,  out skySphere, out ambient, out spawnHeight);
            
            SetUpLevel();           
                        
            // The camera is null during the first call from SetUpSelf, because SetUpCamera runs
            // afterwards.
            if (camera != null)
            {
                camera.InitialiseMesh();
                camera.Tracking = true;
            }

            // reset all perks
            if (m_characters != null)
            {
                // Every slot's stored contact mesh part is reset to -1 along with its perks.
                for (int i = 0; i < m_characters.Length; ++i)
                {
                    m_characters[i].contactMeshPart = -1;
                    m_characters[i].ResetAllPerks();
                }
            }

            // GameInfo keeps the name as requested, before mapping.
            NetManager.Instance.GameInfo.CurrentMapName = mapName;

            // Shows the welcome screen for every map outside the tutorial.
            WelcomeScreen();

            // The ruleset is null during the first call from SetUpSelf, because SetRuleSet runs
            // afterwards.
            if (m_ruleSet != null)
                m_ruleSet.Reset();

            // Each map change counts as one more play in the statistics.
            PSStatistics.Instance.IncrementPlayCount();
		}

        public void ChangeRules(RuleSetTypes rules)
        {
            switch ((RuleSetTypes)rules)
            {
                case RuleSetTypes.Deathmatch:
                case RuleSetTypes.TeamDeathmatch:
                    DeathmatchRuleSet DMMatch = new DeathmatchRuleSet();
                    break;
                case RuleSetTypes.Horse:
                    HorseRuleset hRules = new HorseRuleset();
                    break;
                case RuleSetTypes.RedVersusBlues:
                    RedVsBluesRuleset rvb = new RedVsBluesRuleset();
                    break;
                case RuleSetTypes.WeakestLink:
                    WeakestLinkRuleset wrules = new WeakestLinkRuleset();
                    break;
                case RuleSetTypes.CTF:
                    CTFRuleset cRules = new CTFRuleset();
                    break;
            }
        }

		public override void Update()
		{
            // Total time drives the frequency counter, server and client updates and proxy
            // interpolation; ElapsedTime drives the per-frame systems.
            double totalTime = ScreenManager.TotalTime;

            m_updateFpsCounter.Count(totalTime);

            if (Chat != null)
                Chat.Update();

            base.Update();

            if(LocalPlayerIndex != 255)
            {
                // Alive now but dead on the previous tick, so the scores screen is hidden.
                // wasDeadLastTick is set further down when the death is first seen.
                if (!Characters[LocalPlayerIndex].TestActionState(ActionStates.Dead) && wasDeadLastTick)
                {
                    //New life mate!
                    this.HideScores();
                    wasDeadLastTick = false;
                }
            }

			// If the game is still running, we need to update everything
    		if(!gameOver)
    		{
                // Runs before the round check so power-ups advance even on the frame the round
                // ends.
                UpdatePowerUp();

                // GameOver sets gameOver, so this block runs once per round end; later updates
                // take the else branch until ChangeMap.
                if (this.CurrentRoundStatus == GameRoundStatus.GameOver)
                {
                    //Opposites of show - per player.
                    ParentScreenManager.RemoveScreen(m_deathScreen, false);
                    ParentScreenManager.RemoveScreen(m_perkScreen, false);
                    ParentScreenManager.RemoveScreen(m_welcomeScreen, false);
                    GameOver();
                }

    			// In a multi-user game, if we are the host we need to simulate the state
    			// of the game - if we are a remote client we try to extrapolate from the
    			// information we get from the server.
				if(Server != null)
				{
                    // This simulates all PSCharacters for which there is record of peer connection
					for(int i = Server.Players.Length - 1; i >= 0; i--)
					{
						if(Server.Players[i] != null)
						{
                            // Zones are checked before the frame state is applied, setting perk
                            // deactivation for this slot.
                            CheckVoidZones((byte)i);

							// Setup the current frame state by cloning the last state put
							// through "Update" this frame.
							Server.Players[i].CurrentFrameState.CloneFrom(
								Server.Players[i].StateStack.PeekState());

                            // Only the host's own slot gets the local in-progress change; other
                            // slots use the stack state alone.
                            if (LocalPlayerIndex == i)
                            {
                                // We also need to make modifications based on local state that
                                // the server doesn't know about, such as target lock.
                                PSCharacterStateChange localStateChange = m_local.GetInProgressChange(Server.Players[i].CurrentFrameState);
                                localStateChange.Apply(Server.Players[i].CurrentFrameState);
                            }

							// Apply the current state to the character.
							Server.Players[i].CurrentFrameState.Apply(Characters[i]);




                            // Characters not flagged as player-controlled run their own local
                            // controller here with the total time.
                            if (!Server.Players[i].Character.IsPlayerControlled)
                            {
                                Server.Players[i].Local.Update(totalTime);
                            }
						}
					}
					// The server updates after every recorded character has had this frame's state
					// applied.
					Server.Update(totalTime);
				}
				else if(Client != null && NetManager.Instance.HostConnection != null && LocalPlayerIndex != 255)
				{
					// Built here on first use, because SetupPlayer skips the local slot on
					// clients.
					if (Client.Self == null && Characters[LocalPlayerIndex] != null)
					{
						Client.Self = new PSSelfCharacter(Characters[LocalPlayerIndex]);
					}

					// Set up the CurrentFrameState for all the other characters we know about.
					for(int i = Client.Others.Length - 1; i >= 0; i--)
					{
						if(Client.Others[i] != null)
						{
							// The local slot is skipped because Self handles it below.
							if(i != LocalPlayerIndex)
							{
                                CheckVoidZones((byte)i);

								// Each remote character's state is sampled from its proxy at the
								// current total time and then applied.
								Client.Others[i].CurrentFrameState = Client.Others[i].GetCurrentState(totalTime, false);
								Client.Others[i].CurrentFrameState.Apply(Characters[i]);
							}
						}
					}

					// Setup the Self's CurrentFrameState.
                    CheckVoidZones(LocalPlayerIndex);
					// The local player's zones are checked just before its own state is sampled.
					Client.Self.CurrentFrameState = Client.Self.GetCurrentState(totalTime);

					// As on the host, the local in-progress change is applied on top of the self
					// state before it reaches the character.
					PSCharacterStateChange localStateChange = m_local.GetInProgressChange(Client.Self.CurrentFrameState);
					localStateChange.Apply(Client.Self.CurrentFrameState);

					Client.Self.CurrentFrameState.Apply(Characters[LocalPlayerIndex]);
				}

                if (LocalPlayerIndex != 255)
                {
                    // Runs on host and client alike once a slot is assigned.
                    m_local.Update(totalTime);
                    m_uiLayer.Update();
                }
                
				// Bring the camera for the player on this machine into view.
				if (LocalPlayerIndex != 255) 
					
                {
                    // Alive-to-dead edge: the camera switches to spectating without tracking, once
                    // per death.
                    if (Characters[LocalPlayerIndex].TestActionState(ActionStates.Dead) && !wasDeadLastTick)
                    {
                        //Death mate!
                        camera.Spectating = true;
                        camera.Tracking = false;
                        wasDeadLastTick = true;
                    }
                    if (camera == null)
                    {
                        PSLog.Info("GameplayScreen.camera is null!");
                    }
                    
                    // The ruleset advances by elapsed time only after all character states are
                    // applied.
                    RuleSet.Update(ScreenManager.ElapsedTime);
                    ParticleManager.Update(ScreenManager.ElapsedTime);

                    RobotPieceController.Update(ScreenManager.ElapsedTime);
                    
                    // Runs after m_local.Update, so the fade sees this frame's target IDs.
                    UpdateLaserFade();

                    Ranking.UpdateRankings();
                }
				
			}
			else
			{
				// During the end-of-round state the host keeps running Server.Update while
				// characters are no longer simulated.
				if(Server != null)
				{
					Server.Update(totalTime);
				}
                if (camera != null)
                {
                    // With tracking off after GameOver, the camera moves from the player's camera
                    // input.
                    Vector2 cameraMove = InputState.CameraMove(0);

                    camera.HandleInput(cameraMove);
                }
			}

			//The Camera
			if (camera != null)
			{
				// Update the camera
				camera.Update(ScreenManager.ElapsedTime);
                // work out whether it is within a building and if so make adjustments.
                ActionStates stateResult = 0;

                // The camera is collided with the level mesh octree. Its previous position and
                // velocity are tested against the new simulation state, which is passed by
                // reference so the test can adjust it; the action state result is not used
                // afterwards.
                if (Level.Instance != null && Level.Instance.MeshPartOctree != null)
                {
                    OctreeCollisionSystem.TestTargetWithEntities(camera.previousSimulationState.Position,
                                                 camera.previousSimulationState.Velocity,
                                                 ref camera.simulationState.Position,
                                                 ref camera.simulationState.Velocity,
                                                 ref camera.simulationState.Rotation,
                                                 ref stateResult,
                                                 ref camera.contactMeshPart,
                                                 camera,
                                                 CollisionTypes.MapMesh,
                                                 ScreenManager.ElapsedTime);
                }
                
                // Find the distance the sound has travelled
				camera.SetActualState();
                // The audio listener copies the camera's state, so every Apply3D cue, such as the
                // power-up loops, is heard relative to the view.
                if (Global.devData.soundEffects.active)
                {
                    ScreenManager.listener.Position = camera.actualState.Position;
                    ScreenManager.listener.Velocity = camera.actualState.Velocity;
                    ScreenManager.listener.Up = camera.actualState.Up;
                    ScreenManager.listener.Forward = camera.actualState.Forward;  	        
                }
				
				// The sky sphere is centred on the camera each frame, so it never shifts relative
				// to the view.
				skySphere.World = Matrix.CreateTranslation(camera.actualState.Position);
			}

            // If we are connected to the server but don't appear to have any contact,
            // we should return to the main menu.
            if (NetManager.Instance.IsHosting == false
                && NetManager.Instance.HostEndPoint == null
                && gameOver == false) //More or less not applicable here
            {
                // A client whose host end point is gone and whose round is not over leaves with
                // the host-disconnected message.
                Quit(true);
            }

            // Checked after all updates, so the tutorial quits at the end of the frame that set
            // the flag.
            if (QuitTutorial)
            {
                Quit(false);
            }
		}

        /// <summary>
        /// Perks switch off for a player standing in a type 1 zone owned by a player on another
        /// team, and on the host that player also loses a power-up; otherwise the ruleset decides.
        /// Example: a team 2 player inside a zone owned by a team 1 player is zoned, while a zone
        /// owned by a teammate has no effect.
        /// </summary>
        private void CheckVoidZones(byte playerID)
        {
            bool hasZoning = false;

            for (byte i = 0; i < Level.Instance.ZoneObjects.Count; i++)
            {
                if (Level.Instance.ZoneObjects[i].ObjectType == 1)
                {
                    // Owners are compared by team, so a zone never affects its owner's team; the
                    // first match ends the search.
                    if (CurrentGame.GameScreen.Characters[Level.Instance.ZoneObjects[i].Owner].TeamID != Characters[playerID].TeamID)
                    {
                        if (Level.Instance.ZoneObjects[i].IsWithinZone(Characters[playerID].actualState.Position))
                        {
                            //two people can't be in a void at once.
                            hasZoning = true;
                            break;
                        }
                    }
                }
            }

            // When zoned, perks are forced off no matter what the ruleset says.
            if (hasZoning)
            {
                // disable perks for this player
                Characters[playerID].m_perkSystem.DeactivatePerks = hasZoning;

                // get rid of this player's power up when stuck in a zone.
                if(NetManager.Instance.IsHosting)
                    Server.Players[playerID].UnsetPowerUp();
            }
            else
            {
                // we are OK to enable perks if the gamerules say so.
                Characters[playerID].m_perkSystem.DeactivatePerks = RuleSet.AreCharacterPerksDisabled(playerID);
            }
        }

        /// <summary>
        /// Advances the level's power-ups and keeps each active one's looping 3D cue at its
        /// position; inactive slots have their cue stopped.
        /// </summary>
        private void UpdatePowerUp()
        {
            if (Level.Instance == null)
                return;

            // Power-ups advance even when sound is off; only the cue handling depends on the sound
            // flag.
            Level.Instance.UpdatePowerUps(ScreenManager.ElapsedTime, CurrentGame.GameScreen.IsDedicatedServer);

            //handle powerup emitters.
            if (Level.Instance.PowerUps != null)
            {
                for (int i = Level.Instance.PowerUps.Length - 1; i >= 0; i--)
                {
                    {
                        // Slots are walked from last to first and treated as inactive when empty.
                        if (Level.Instance.PowerUps[i] != null && Level.Instance.PowerUps[i].IsActive)
                        {
                            if (Global.devData.soundEffects.active)
                            {
                                // The emitter copies the power-up's state, and Apply3D pairs it
                                // with the listener that Update positions at the camera.
                                m_powerupLocation[i].Position = Level.Instance.PowerUps[i].actualState.Position;
                                m_powerupLocation[i].Velocity = Level.Instance.PowerUps[i].actualState.Velocity;
                                m_powerupLocation[i].Up = Level.Instance.PowerUps[i].actualState.Up;
                                m_powerupLocation[i].Forward = Level.Instance.PowerUps[i].actualState.Forward;
                                
                                // A cue that is not playing is replaced by a new one from the
                                // sound bank before being positioned and played.
                                if (!m_powerUpLocator[i].IsPlaying)
                                {
                                    m_powerUpLocator[i] = ScreenManager.soundBank.GetCue("pup_pickuploop");
                                    m_powerUpLocator[i].Apply3D(ScreenManager.listener, m_powerupLocation[i]);
                                    m_powerUpLocator[i].Play();
                                }
                                else
                                {
                                    m_powerUpLocator[i].Apply3D(ScreenManager.listener, m_powerupLocation[i]);
                                }
                            }
                        }
                        else
                        {
                            // Inactive or empty slots stop their loop as authored, letting it end
                            // in its own way.
                            if (m_powerUpLocator != null)
                            {
                                if (m_powerUpLocator[i] != null && m_powerUpLocator[i].IsPlaying)
                                {
                                    m_powerUpLocator[i].Stop(AudioStopOptions.AsAuthored);
                                }
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// The death screen with killer, kill count and self-explosion flag appears only when UI
        /// display is on, but drawDeathInfo is set either way.
        /// </summary>
        public void ShowDeathScreen()
        {
            if (m_deathScreen == null)
                return;


            if (Global.devData.displayUI.active)
            {
                //Puts final message like FotN
                this.ParentScreenManager.AddScreen(m_deathScreen);
                // Killer details come from the local controller's record of the last death and are
                // set after the screen is added.
                m_deathScreen.SetKiller(CurrentGame.GameScreen.Local.LastAttackerIndex,
                    CurrentGame.GameScreen.Local.LastKills,
                    CurrentGame.GameScreen.Local.LastDeathSelfExplosion);
            }
            drawDeathInfo = true;
        }

        /// <summary>
        /// Skipped in the tutorial. Otherwise the screen is created once and added on every map
        /// change, and the local controller is marked as waiting to play.
        /// </summary>
        public void WelcomeScreen()
        {
            if (NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.Tutorial)
            {
                if (m_welcomeScreen == null)
                {
                    m_welcomeScreen = new WelcomeScreen(true);
                }
                this.ParentScreenManager.AddScreen(m_welcomeScreen);
                if (Local != null)
                    Local.WaitingToPlay = true;
            }
        }
        /// <summary>
        /// With a lock the laser is fully opaque. Without one, it fades in by LASER_FADE_RATE
        /// toward a steady potential target. It fades out when that target changes or disappears,
        /// and forgets the old target on reaching 0. Example: from 0.3, a target switch goes 0.2,
        /// 0.1, then about 0; after that OldPotentialTargetID is 255 and the next call fades in.
        /// </summary>
        private void UpdateLaserFade()
        {
            if (m_local.CurrentFrameState.LockTarget == 255)
            {
                //Fade alpha in / out;
                if (m_local.PotentialTargetID != 255)
                {
                    // Fades in when there was no previous target or the target is unchanged.
                    if (m_local.OldPotentialTargetID == 255 || m_local.PotentialTargetID == m_local.OldPotentialTargetID)
                    {
                        laserAlpha += LASER_FADE_RATE;
                        if (laserAlpha > 1.0f) laserAlpha = 1.0f;
                    }
                    else
                    {
                        laserAlpha -= LASER_FADE_RATE;
                        // A different target fades the beam out first; the old ID is cleared only
                        // at zero.
                        if (laserAlpha <= 0)
                        {
                            m_local.OldPotentialTargetID = 255;
                            laserAlpha = 0.0f;
                        }
                    }
                }
                else
                {
                    //Fade Out!
                    if (m_local.OldPotentialTargetID != 255)
                    {
                        // No potential target now: fade out only while an old one is remembered.
                        laserAlpha -= LASER_FADE_RATE;
                        if (laserAlpha <= 0)
                        {
                            m_local.OldPotentialTargetID = 255;
                            laserAlpha = 0.0f;
                        }
                    }
                }
            }
            else
            {
                // A held lock shows the beam at full opacity straight away.
                laserAlpha = 1.0f;
            }
        }

        /// <summary>
        /// Emits 20 sparkles from the power-up's position with random directions scaled by
        /// FastRandom.Next(20, 40), then plays the pickup cue if sound is on. An index of 99 draws
        /// nothing.
        /// </summary>
        public void PowerUpVisualPickUp(byte powerUpIndex)
        {
            // show emitter
            if (powerUpIndex == 99)
                return;

            // Twenty particles, each with its own random direction and speed.
            for (byte i = 0; i < 20; i++)
            {
                Vector3 velocity = FastRandom.Instance.NextUniformVector3();
                velocity *= FastRandom.Instance.Next(20, 40);
                m_powerUpSparkles.AddParticle(Level.Instance.PowerUps[powerUpIndex].actualState.Position, velocity);
            }
            if (Global.devData.soundEffects.active)
                ScreenManager.soundBank.PlayCue("Powerup");
        }

        /// <summary>
        /// All particles start at the character's outer collision sphere: 10 debris and 30 smoke
        /// particles with zero velocity, then 30 sparks with random velocities. Broken robot pieces
        /// follow, at the character's scale.
        /// </summary>
        public void PlayerVisualDeath(byte playerID)
        {
            for (int i = 9; i >= 0; i--)
            {
                explosionDebris.AddParticle(Characters[playerID].OuterCollisionSphere.actualState.Position, Vector3.Zero);
            }
            //Spawn explosion particles.
            for (int i = 29; i >= 0; i--)
            {
                explosionSmoke.AddParticle(Characters[playerID].OuterCollisionSphere.actualState.Position,Vector3.Zero);
            }
            // The colour is set before the sparks are added.
            explosionParticles.SetNewColor(new Vector4(210f, 210f, 210f, 255f));
            for (int i = 29; i >= 0; i--)
            {
                Vector3 velocity = FastRandom.Instance.NextUniformVector3();
                velocity *= FastRandom.Instance.Next(30);
                explosionParticles.AddParticle(Characters[playerID].OuterCollisionSphere.actualState.Position, velocity);
            }

            // Robot pieces spawn at the same centre as the particles.
            RobotPieceController.SpawnBrokenRobot(Characters[playerID].OuterCollisionSphere.actualState.Position, Characters[playerID].Scale);
        }

        /// <summary>
        /// Shakes the camera by 2.5 and emits 500 sparks (499 down to 0) from the character, using
        /// the character's colour as the minimum spark colour.
        /// </summary>
        public void PlayerVisualDetonation(byte playerID)
        {
            camera.ShakeCamera(2.5f);
            detonateSparks.SetNewMinColor(Characters[playerID].Colour);
            for (int i = 499; i >= 0; i--)
            {
                Vector3 velocity = FastRandom.Instance.NextUniformVector3();
                velocity *= FastRandom.Instance.Next(80);
                detonateSparks.AddParticle(Characters[playerID].OuterCollisionSphere.actualState.Position, velocity);
            }
        }

        public void PlayerVisualChargeRelease(byte playerID)
        {
        }

        /// <summary>
        /// Builds a shield effect on the repelled character, placed on the blocker's sphere surface
        /// and facing the repelled one, then sprays 50 sparks along that direction. Example: a
        /// blocker at the origin with radius 2 and a repelled character at (10, 0, 0) give
        /// direction (1, 0, 0) and a shield centre at (2, 0, 0).
        /// </summary>
        public void PlayerVisualRepulsion(byte repelledID, byte blockerID)
        {
            if (repelledID == LocalPlayerIndex)
            {
                // Only the local player's own repulsion shakes the camera, harder than a
                // detonation's 2.5.
                camera.ShakeCamera(5f);
            }
            // Sparks take the blocker's colour as their minimum.
            repulsionSparks.SetNewMinColor(Characters[blockerID].Colour);
            double rot;
            Matrix newRotation;
            Vector3 tempVelocity;
                        
            // Direction points from the blocker's centre to the repelled character's centre.
            Vector3 repelDirection = Global.SafeNormalise(
                Characters[repelledID].OuterCollisionSphere.actualState.Position -
                Characters[blockerID].OuterCollisionSphere.actualState.Position);

            //Draw repulsion with the vector to repelled player
            Characters[repelledID].RepulsionWorld = Matrix.CreateScale(Characters[blockerID].Scale);
            Characters[repelledID].RepulsionWorld.Forward = repelDirection;

            // Rotate the effect around
            Characters[repelledID].RepulsionWorld.Right = FastRandom.Instance.NextUniformVector3();            
            // A random Right vector gives a random spin about Forward; Up and then Right are
            // rebuilt by cross products so the three axes are perpendicular.
            Characters[repelledID].RepulsionWorld.Up = Vector3.Cross(Characters[repelledID].RepulsionWorld.Right, Characters[repelledID].RepulsionWorld.Forward);
            Characters[repelledID].RepulsionWorld.Right = Vector3.Cross(Characters[repelledID].RepulsionWorld.Forward, Characters[repelledID].RepulsionWorld.Up);

            // The centre sits on the blocker's sphere, one radius along the repel direction.
            Characters[repelledID].RepulsionWorld.Translation = 
                Characters[blockerID].OuterCollisionSphere.actualState.Position +
                repelDirection * Characters[blockerID].OuterCollisionSphere.Radius;
            // The shape starts at full size and is marked visible for DrawTransparentObjects.
            Characters[repelledID].RepulsionShapeSize = 1.0f;
            Characters[repelledID].RepulsionVisible = true;

            for(int i = 49; i >= 0; i--)
            {
                // A random angle is converted to radians, e.g. 30 becomes π·30/180 ≈ 0.524, and
                // the same angle is applied about X, Y and Z in turn to tilt each spark away from
                // the repel direction.
                rot = FastRandom.Instance.Next(0, 45);
                rot = (Math.PI * rot) / 180;

                newRotation = Matrix.CreateRotationX((float)rot);
                newRotation = newRotation * Matrix.CreateRotationY((float)rot);
                newRotation = newRotation * Matrix.CreateRotationZ((float)rot);

                tempVelocity = Global.SafeTransform(repelDirection, newRotation);
                Global.SafeNormalise(ref tempVelocity);
                // Speed comes from Lidgren's NetRandom rather than FastRandom.
                float mag = Lidgren.Network.NetRandom.Instance.Next(20, 40);
                tempVelocity.X = (tempVelocity.X) * mag;
                tempVelocity.Y = (tempVelocity.Y) * mag;
                tempVelocity.Z = (tempVelocity.Z) * mag;

                repulsionSparks.AddParticle(Characters[repelledID].RepulsionWorld.Translation, tempVelocity);
            }
        }

        /// <summary>
        /// Ends the round locally: shows scores, records the match end and clears bling. When music
        /// is enabled it swaps ambient for looping win or lose music at volume 0.35. It then sets
        /// gameOver and stops camera tracking.
        /// </summary>
        public void GameOver()
        {
            if (m_scoresScreen == null)
                m_scoresScreen = new ScoreScreen();

            PSStatistics.Instance.MatchEnd();

            this.ParentScreenManager.AddScreen(m_scoresScreen);

            //clears the blings list
            m_uiLayer.Bling.ClearBling();

            if (Global.devData.music.active)
            {
                //Stop ambient effects
                if (ambient != null)
                    ambient.Stop(AudioStopOptions.Immediate);

                LocalPlayer.StopLoops();

                // The ranking picks the win or lose track; the instance loops until ChangeMap,
                // Quit, Kicked or UnloadContent stops it.
                if (Ranking.PlayWinMusic())
                {
                   m_resultMusic = ContentManager.Load<SoundEffect>("Sounds/MP3/PlainSight_win_postrec");
                }
                else
                {
                    m_resultMusic = ContentManager.Load<SoundEffect>("Sounds/MP3/PlainSight_lose_swing");
                }
                
                m_musicInstance = m_resultMusic.CreateInstance();
                m_musicInstance.IsLooped = true;
                m_musicInstance.Volume = 0.35f;
                m_musicInstance.Play();
            }

            // From here Update takes its game-over branch until ChangeMap clears the flag.
            gameOver = true;
            camera.Tracking = false;
        }

        /// <summary>
        /// Leaves the match for a screen that depends on the mode: a non-tutorial host goes to
        /// CreateGameScreen, a tutorial to MainMenuScreen, anyone else to JoinGameScreen. Stars are
        /// credited and perks, statistics and achievements saved. All screens are removed, then the
        /// background, the destination and, when the host vanished, a message box are added in that
        /// order.
        /// </summary>
        public void Quit(bool hostDisconnect)
        {
            //Stop all cues, they may be paused.
            if (ambient != null)
                ambient.Stop(AudioStopOptions.Immediate);
            if (m_musicInstance != null)
                m_musicInstance.Stop();

            // Reset motherfucking everything!
            GameScreen removeThis;

            if (NetManager.Instance.IsHosting && NetManager.Instance.GameInfo.RuleSetType != (byte)RuleSetTypes.Tutorial)
            {
                removeThis = new CreateGameScreen();
            }
            else if (NetManager.Instance.GameInfo.RuleSetType == (byte)RuleSetTypes.Tutorial)
            {
                // Cleared so that Update, which calls Quit while the flag is set, does not call it
                // again.
                QuitTutorial = false;
                removeThis = new MainMenuScreen();
            }
            else
            {
                removeThis = new JoinGameScreen();
            }

            // Stars collected this session are credited before perk variables are saved.
            NetManager.Instance.UpdatePurchaseCurrency(PSPersistentPerkSystem.GetLastCollectedStars());
            PSPersistentPerkSystem.SaveVariables();
            PSStatistics.Instance.Quit();
            // Clears every screen, this one included, before the menu screens are added.
            this.ParentScreenManager.RemoveAllScreens(true);
            ParentScreenManager.AddScreen(new BackgroundScreen());
            this.ParentScreenManager.AddScreen(removeThis);

            // The connection closes after the menu screens are in place.
            NetManager.Instance.QuitGameConnection();

            if (hostDisconnect)
            {
                ParentScreenManager.AddScreen(new MessageBox("The host has disconnected"));
            }

            //file saving of game now dynamic
            PSAchievement.SaveAchievements();
        }

        /// <summary>
        /// Like Quit, but always goes to JoinGameScreen with the kicked message, and neither
        /// credits stars nor saves perk variables.
        /// </summary>
        public void Kicked()
        {
            //Stop all cues, they may be paused.
            if (ambient != null)
                ambient.Stop(AudioStopOptions.Immediate);
            if (m_musicInstance != null)
                m_musicInstance.Stop();

            // Reset motherfucking everything!
            MultiPlayerScreen removeThis;
            removeThis = new JoinGameScreen();

            PSStatistics.Instance.Quit();
            this.ParentScreenManager.RemoveAllScreens(true);
            ParentScreenManager.AddScreen(new BackgroundScreen());
            this.ParentScreenManager.AddScreen(removeThis);

            NetManager.Instance.QuitGameConnection();

            ParentScreenManager.AddScreen(new MessageBox("You were kicked from the server"));
            
            //file saving of game now dynamic
            PSAchievement.SaveAchievements();
        }
        
		/// <summary>
		/// Draws see-through effects with non-premultiplied blending, switching objectEffect
		/// techniques in this order: Standard for the camera's transparent scene and detonation
		/// beams, then repulsion shapes, Pulse, Solid_Colour explosions, Colour for warnings and
		/// zone objects, and Rayleigh for shields and trigger points. Each technique's first pass
		/// is applied before its draws.
		/// </summary>
		private void DrawTransparentObjects()
		{
			GraphicsDevice.BlendState = BlendState.NonPremultiplied;
			
			objectEffect.CurrentTechnique = objectEffect.Techniques["Standard"];
			objectEffect.CurrentTechnique.Passes[0].Apply();
			
			// The camera draws its transparent scene with the Standard technique just applied.
			camera.DrawTransparentScene(ref objectEffect);
			
			for(int i = Characters.Length - 1; i >= 0; i--)
			{
				// Charge beams are drawn only for active characters in the DetonateCharge state.
				if(Characters[i].IsActive && Characters[i].TestActionState(ActionStates.DetonateCharge))
				{
					Characters[i].DrawDetonationChargeBeams(ref objectEffect);
				}
			}

			// Culling is off so both faces of the repulsion shapes render; default
			// counter-clockwise culling is restored afterwards.
			GraphicsDevice.RasterizerState = RasterizerState.CullNone;
			for (int i = Characters.Length - 1; i >= 0; i--)
			{
                if (Characters[i].IsActive && Characters[i].RepulsionVisible)
                {
                    Characters[i].DrawRepulsionFX(ref objectEffect);
                }
			}	

			GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
			
			// Draw the Pulses
			objectEffect.CurrentTechnique = objectEffect.Techniques["Pulse"];
			objectEffect.CurrentTechnique.Passes[0].Apply();
			// Level pulses use the Pulse technique.
			Level.Instance.DrawPulses(ref objectEffect);
			
			// Draw Solid Colour Meshes
			objectEffect.CurrentTechnique = objectEffect.Techniques["Solid_Colour"];
			objectEffect.CurrentTechnique.Passes[0].Apply();
			
			for(int i = Characters.Length - 1; i >= 0; i--)
			{
				// Explosions are drawn only for active characters in the Detonate state.
				if(Characters[i].IsActive && Characters[i].TestActionState(ActionStates.Detonate))
				{
					Characters[i].DrawExplosion(GraphicsDevice, ref objectEffect);
				}
			}
		
			// Draw FX that use the BloomShader
			
			objectEffect.CurrentTechnique = objectEffect.Techniques["Colour"];
			
            // Colour technique serves both the warning marks and the zone objects below.
            objectEffect.CurrentTechnique.Passes[0].Apply();


            // Draw enemy target lock warning
            int targetCount = 0;
            for (int i = Characters.Length - 1; i >= 0; i--)
            {
                if (Characters[i].IsActive)
                {
                    // A mark appears over a locked target only when that target owns the Warning1
                    // perk.
                    if (Characters[i].CurrentState.LockTarget != 255
                        && Characters[Characters[i].CurrentState.LockTarget].m_perkSystem.HasPerk("Warning1"))
                    {
                        DrawTargetedMark(Characters[i].CurrentState.LockTarget, i);

                        // count how many are locked onto us
                        if (Characters[i].CurrentState.LockTarget == LocalPlayerIndex)
                        {
                            ++targetCount;
                        }
                    }

                    // Potential targets are marked too, but are not counted toward the
                    // achievement.
                    if (Characters[i].CurrentState.PotentialTarget != 255
                        && Characters[Characters[i].CurrentState.PotentialTarget].m_perkSystem.HasPerk("Warning1"))
                    {
                        DrawTargetedMark(Characters[i].CurrentState.PotentialTarget, i);
                    }
                }
            }

            // Zone objects are drawn in two calls, 1 under no culling and 2 under
            // counter-clockwise culling.
            GraphicsDevice.RasterizerState = RasterizerState.CullNone;
            
            Level.Instance.DrawZoneObjects(ref objectEffect, 1);

            GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;

            Level.Instance.DrawZoneObjects(ref objectEffect, 2);
           
            // award achievement for many warnings
            // hack! Challengers get their medal for rules typeId 4
            if (4 <= targetCount && (byte)RuleSetTypes.RedVersusBlues != NetManager.Instance.GameInfo.RuleSetType)
            {
                // Four or more locks on the local player in one frame award the achievement, in
                // any mode but RedVersusBlues.
                PSAchievement.SetAchievement(EAchievements.ACH_MANY_WARNINGS);
            }

			objectEffect.CurrentTechnique = objectEffect.Techniques["Rayleigh"];
			
			objectEffect.CurrentTechnique.Passes[0].Apply();
			
            for(int i = Characters.Length - 1; i >= 0; i--)
            {
                if (Characters[i].IsActive)
                {
                    // Block shields of every active character use the Rayleigh technique.
                    Characters[i].DrawBlockShield(GraphicsDevice, ref objectEffect);
                }
            }

            // Trigger points draw with the same Rayleigh technique when the level has any.
            if (Level.Instance.TriggerPoints != null)
                foreach (TriggerPoint tp in Level.Instance.TriggerPoints)
                    tp.Draw(GraphicsDevice, ref objectEffect);
		}

        /// <summary>
        /// Builds a rotation matrix from points O and P and up vector U, with rows -E, -D and N.
        /// Example: O at the origin, P at (0, 0, 10) and U = (0, 1, 0) give E = (-1, 0, 0), D = (0,
        /// 0, -1) and N = (0, 1, 0), so the rows are (1, 0, 0), (0, 0, 1) and (0, 1, 0).
        /// </summary>
        private Matrix RotateToFace(Vector3 O, Vector3 P, Vector3 U)
        {
            Vector3 OP = O - P;// Direction from P to O
            Vector3 E = Vector3.Cross(U, OP);// Find Y vector
            Global.SafeNormalise(ref E);
            Vector3 D = Vector3.Cross(E, U);// Find X
            // Normalize equlalisation to obtain a pure rotation matrix
            Global.SafeNormalise(ref D);
            // N is rebuilt from D and E so the third row is perpendicular to both.
            Vector3 N = Vector3.Cross(D, E);// Recompute Z
            Matrix NE = new Matrix(
                -E.X, -E.Y, -E.Z, 0,
                -D.X, -D.Y, -D.Z, 0,
                N.X, N.Y, N.Z, 0,
                0, 0, 0, 1
                );
            return NE;
        }

        // mark targeted characters
        private void DrawTargetedMark(byte targetID, int lockedID)
        {
            // size of warning mark
            float baseZoom = 5.0f;
            // Warning2 ties the fade and mark size to targeter distance. Warning3 moves the mark
            // above and in front of the target and turns it toward the targeter; without Warning3
            // the mark uses the target's world matrix.
            float fade = 1.0f;

            PSCharacter target = Characters[targetID];

            if (target.m_perkSystem.HasPerk("Warning2") && target.IsTarget())
            {
                // Distance 40 gives (100 - 40) / 100 = 0.6, so fade 0.6 and baseZoom 5 + 6 = 11;
                // distance 0 gives fade 1 and zoom 15.
                float zoomOut = (100.0f - target.m_targeterDistance) / 100.0f;

                fade = zoomOut;
                baseZoom += zoomOut * 10;

            }

            if (target.m_perkSystem.HasPerk("Warning3") && target.IsTarget())
            {
                // calculate translation matrix to position it near the target

                Vector3 targetPosition = target.CurrentState.Position;
                Vector3 targeterPosition = Characters[lockedID].CurrentState.Position;

                Vector3 up = target.CurrentState.Up;
                // Direction from the targeter to the target, normalised.
                Vector3 vecToTarget = targetPosition - targeterPosition;
                Global.SafeNormalise(ref vecToTarget);

                // match it to robot's head
                Vector3 translation = up * 3.0f;

                // add a little bit of front bias
                Vector3 frontBias = vecToTarget * 3.0f;

                // The offset is 3 units along the target's up plus 3 along the targeter-to-target
                // direction.
                translation += frontBias;

                
                // Rotation is built from target, targeter and the target's up vector.
                Matrix rotation = RotateToFace(targetPosition, targeterPosition, up);

                Matrix translationMatrix = Matrix.Identity;
                // Position copies the translation row of the target's world matrix plus the
                // offset.
                translationMatrix.M41 = target.CurrentWorld.M41 + translation.X;
                translationMatrix.M42 = target.CurrentWorld.M42 + translation.Y;
                translationMatrix.M43 = target.CurrentWorld.M43 + translation.Z;

                Matrix scale = Matrix.CreateScale(target.Scale);
                
                // XNA multiplies row vectors left to right, so the mark is rotated, then scaled by
                // the target's scale, then moved.
                Matrix testMarkMatrix = rotation * scale * translationMatrix;

                objectEffect.Parameters["World"].SetValue(testMarkMatrix);    
            }
            else
            {
            // Without Warning3 the mark takes the target's full world matrix.
            objectEffect.Parameters["World"].SetValue(target.CurrentWorld);
            }


            // set alpha to 0 to fade out

            EffectParameterManager.SetParameter(ref objectEffect, EffectParameterName.Alpha, fade);
            // baseZoom travels in the X component of ColorA, and fade in the Alpha parameter.
            EffectParameterManager.SetParameter(ref objectEffect, EffectParameterName.ColorA,
                new Vector4(baseZoom, 0.0f, 0.0f, 1.0f));

            // Every part of the mark model is drawn in a single pass with the current
            // objectEffect.
            foreach (AdvancedModelMesh mesh in m_playerTargetedModel.Meshes)
            {
                foreach (AdvancedModelMeshPart mp in mesh.MeshParts)
                {
                    mp.DrawPresetSinglePass(ref objectEffect);
                }
            }
        }

        /// <summary>
        /// Draws the lock-on laser only for a living local player with a lock, choosing the red or
        /// white laser texture by the local controller's m_redLockon.
        /// </summary>
        private void DrawTargetLines()
        {
            // Draw the line from the local player to its locked target.
			if(CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex] != null
				&& CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].CurrentState != null)
			{
				if(!ActionStateHelper.Test(CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].CurrentState.Actions, ActionStates.Dead)
					&& CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].CurrentState.LockTarget != 255)
				{
                    //call redlock change for all players. Red locked players see redlockon.
                    if (CurrentGame.GameScreen.Local.m_redLockon)
                        EffectParameterManager.SetParameter(ref objectEffect, EffectParameterName.LaserTexture, ref redLaser);
                    else
                        EffectParameterManager.SetParameter(ref objectEffect, EffectParameterName.LaserTexture, ref whiteLaser);

					// The beam runs from the local player to its locked target.
					DrawLaser(LocalPlayerIndex, CurrentGame.GameScreen.Characters[CurrentGame.GameScreen.LocalPlayerIndex].CurrentState.LockTarget);
				}
			}
        }

        /// <summary>
        /// 255 on either side means no player or no target, so nothing is drawn. The laser runs
        /// from the head bone to the target's collision sphere centre with an identity world
        /// matrix, since its vertices are already in world space.
        /// </summary>
        private void DrawLaser(byte playerID, byte targetID)
        {
            if (playerID == 255 || targetID == 255)
                 return;
           
            objectEffect.CurrentTechnique = objectEffect.Techniques["Textured"];
            objectEffect.Parameters["World"].SetValue(Matrix.Identity);            

            Vector3 targetPosition = Characters[targetID].OuterCollisionSphere.actualState.Position;
            // The beam starts at the translation of the head bone's absolute transform.
            Vector3 playerPosition = Characters[playerID].GetAbsoluteBoneTransform("Bip01_Head").Translation;

            DrawLaser(playerPosition, targetPosition);
        }

        /// <summary>
        /// Builds a camera-facing strip. The cross product of the camera-to-player vector and the
        /// beam gives a sideways vector, scaled to 0.2 so the strip is 0.4 wide. The player end
        /// takes laserAlpha and the target end alpha 0, so the beam fades along its length.
        /// </summary>
        private void DrawLaser(Vector3 playerPosition, Vector3 targetPosition)
        {
            Vector3 laserVector = targetPosition - playerPosition;
            Vector3 cameraToPlayer = (playerPosition - camera.actualState.Position);

            Vector3 laserPerp;
            Vector3.Cross(ref cameraToPlayer, ref laserVector, out laserPerp);
            Global.SafeNormalise(ref laserPerp);
            laserPerp *= 0.2f;

            // Six vertices form two triangles, (0, 1, 2) and (3, 0, 2), with U running across the
            // strip and V along it.
            VertexPositionColorTexture[] laser = new VertexPositionColorTexture[6];
            laser[0] = new VertexPositionColorTexture(playerPosition + laserPerp, new Color(Color.Black, laserAlpha), new Vector2(1, 0));
            laser[1] = new VertexPositionColorTexture(playerPosition - laserPerp, new Color(Color.Black, laserAlpha), new Vector2(0, 0));
            laser[2] = new VertexPositionColorTexture(targetPosition - laserPerp, new Color(Color.Black, 0), new Vector2(0, 1));
            laser[3] = new VertexPositionColorTexture(targetPosition + laserPerp, new Color(Color.Black, 0), new Vector2(1, 1));
            laser[4] = laser[0];
            laser[5] = laser[2];

           
            // Applies the Textured technique chosen by the byte overload.
            objectEffect.CurrentTechnique.Passes[0].Apply();
            GraphicsDevice.DrawUserPrimitives<VertexPositionColorTexture>(PrimitiveType.TriangleList, laser, 0, 2, laserVertDeclaration);
        }

		/// <summary>
		/// Turns culling off while each active character draws its sword trail with the camera,
		/// then restores counter-clockwise culling.
		/// </summary>
		private void DrawSwordTrails()
		{
			ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullNone;
			for(int i = Characters.Length - 1; i >= 0; i--)
			{
				if(Characters[i].IsActive)
				{
					Characters[i].DrawSwordTrail(camera);
				}
			}
			ScreenManager.GraphicsDevice.RasterizerState = RasterizerState.CullCounterClockwise;
		}
		
		/// <summary>
		/// XNA 3.1 shared CameraViewProjection through the effect pool; MonoGame has none, so the
		/// renderer's effects, objectEffect and the sky's part effects each get the camera's value.
		/// </summary>
		public void SetSharedViewProjection(params Effect[] rendererEffects)
		{
			// Read once so every listed effect, objectEffect and each sky mesh part receive the
			// same matrix; call it after the camera has updated.
			Matrix viewProjection = camera.ViewProjection;
			foreach (Effect effect in rendererEffects)
				effect.Parameters["CameraViewProjection"].SetValue(viewProjection);
			objectEffect.Parameters["CameraViewProjection"].SetValue(viewProjection);
			foreach (AdvancedModelMesh mesh in skySphere.Meshes)
				foreach (AdvancedModelMeshPart part in mesh.MeshParts)
					part.Effect.Parameters["CameraViewProjection"].SetValue(viewProjection);
		}

		/// <summary>
		/// Updates elements 2, 1 and 0 of the effect's environmentLights array from the three level
		/// lights and the camera, so both the array and the effect parameter need at least three
		/// entries.
		/// </summary>
		public void SetEnvironmentLights(Effect effect)
		{
			for(int i = 2; i >= 0; i--)
			{
				environmentLights[i].UpdateLight (effect.Parameters["environmentLights"].Elements[i],camera);
			}
		}

        /// <summary>
        /// Skipped until the local slot is assigned. The deferred scene draws first, then
        /// particles, transparent effects and the laser on top. The render target is then reset to
        /// the back buffer, and the colour map goes out through bloom or directly.
        /// </summary>
        public override void Draw3D()
		{
            if (LocalPlayerIndex != 255) 
            {
                m_deferredRenderer.Draw();

                ParticleManager.Draw(ref camera);

                DrawTransparentObjects();
                DrawTargetLines();

                // Later passes draw to the back buffer rather than an offscreen target.
                GraphicsDevice.SetRenderTarget(null);

                // Bloom!
                if (Global.devData.bloom.active && bloom != null && bloom.isDrawable)
                {
                    // The colour map is handed to bloom, which then draws the result.
                    m_deferredRenderer.SetColourMap();
                    bloom.Draw();
                }
                else
                {
                    m_deferredRenderer.DrawColourMap();
                }
            }
        }

        /// <summary>
        /// Draws the in-game UI once a slot is assigned; before that, it clears to black and
        /// centres a connection message. Example: a 1280 by 720 screen and a 400 by 30 text give
        /// ((1280 - 400) / 2, (720 - 30) / 2) = (440, 345).
        /// </summary>
        public override void Draw2D()
        {
            if (LocalPlayerIndex != 255)
            {
                m_uiLayer.Draw();
            }
            else
            {
                float width = ScreenManager.ScreenWidth;
                float height = ScreenManager.ScreenHeight;

                // place connectiing message on screen
                string connectText = "Attempting to connect to host...";

                // LAN games show a search message instead of a connection message.
                if (NetManager.Instance.IsLANGame)
                {
                    connectText = "Searching for an available host...";
                }

                Vector2 connectTextSize = ScreenManager.TextFont.MeasureString(connectText);
                Vector2 connectTextPos = new Vector2((width - connectTextSize.X) / 2.0f, (height - connectTextSize.Y) / 2.0f);
                GraphicsDevice.Clear(Color.Black);
                ScreenManager.SpriteBatch.DrawString(ScreenManager.TextFont, connectText, connectTextPos, Color.White);
            }
        }

        /// <summary>
        /// Passes the character state to the UI layer's debug text.
        /// </summary>
        public void UpdateDebugText(PSCharacterState state)
        {
            m_uiLayer.UpdateDebugText(state);
        }
    }
}
