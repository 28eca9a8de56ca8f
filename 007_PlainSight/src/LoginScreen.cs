/*
 * Collects a username and password, logs in to the master server through NetManager, and changes
 * screens according to the login status that the master client reports. LoadContent builds the
 * menu items. It wires the Login button and the password field's trigger to ConnectToMasterServer,
 * which starts a 20-second timer and pushes a Connecting box. The outcome then arrives through
 * MasterServerClient_StatusChanged. If the timer elapses first, Timeout sets the volatile
 * m_timedOut flag on a timer thread, and Update acts on it on the game thread. Other buttons lead
 * to LAN-only play, registration, a lost-password message, language selection through the flag
 * image, or quitting.
 */
using System;
using System.Linq;
using FenmeNia;
using FenmeNia.ScreenSystem;
using MessageBox = FenmeNia.ScreenSystem.MessageBox;
using Microsoft.Xna.Framework;
using FenmeNia.Graphics.UI;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using FenmeNia.IO;
using MasterServerClient;
using System.Threading;

namespace PlainSight
{
    public class LoginScreen : BaseListMenuScreen
    {
        private TextEntryObject username;
        private TextEntryObject  password;
        private StringOption passwordString;

        private TriggerObject login;

        private TriggerObject skip;

        private ToggleObject remember;

        private TextTickerObject m_messageTicker;

        private System.Timers.Timer timeoutTimer;
        /// <summary>
        /// Written by Timeout on a timer thread and read and cleared by Update on the game thread,
        /// hence volatile.
        /// </summary>
        private volatile bool m_timedOut;

        /// <summary>
        /// The hitbox is sized from 15% of the screen width and the drawn box from 10%, both
        /// anchored at the top-left corner, so clicks slightly outside the drawn flags still count.
        /// </summary>
        private Rectangle m_flagsHitbox;
        private Rectangle m_flagsRenderbox;
        private Texture2D m_flagsTex;

        public LoginScreen()
            : base(true)
        {
            // The interval is in milliseconds, so a login attempt gets 20 seconds; Timeout stops
            // the timer on its first tick, so each start raises the flag at most once.
            timeoutTimer = new System.Timers.Timer(20000);
            timeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(Timeout);

            fadeCentre = false;
            fadeLeft = true;
            fadeRight = false;
            logo = true;

            passwordString = new StringOption(Global.m_UIText["Password"], 16);

            // The handler stays attached to the master client until a successful login, where it
            // removes itself; it ignores events while this screen is inactive.
            NetManager.Instance.MasterClient.StatusChanged += new EventHandler<EventArgs>(MasterServerClient_StatusChanged);
        }

        public override void LoadContent()
        {
            base.LoadContent();

            // Every button shares this width: two default button widths plus the measured width of
            // the Register label.
            int width = (int)(2 *ScreenManager.ButtonDefault[0].Width + ScreenManager.ButtonFont.MeasureString(Global.m_UIText["Register"]).X);
            int height =  ScreenManager.ButtonDefault[0].Height;

            Vector2 position = startPos;

            position.Y += ScreenManager.TitleFont.LineSpacing;
            // Text fields are indented past the Username label plus a space, with a 30-pixel
            // margin, so their left-side titles fit.
            position.X += 30 + ScreenManager.TextFont.MeasureString(Global.m_UIText["Username"] + " ").X;

            username = new TextEntryObject(
                Global.devData.username, 
                position,
                ScreenManager.ScreenWidth / 4,
                false, 
                true,
                InputType.AlphaNumericDash,
                TextEntryObject.TitlePosition.Left);

            position.Y += username.Region.Height + 10;

            password = new TextEntryObject(
                passwordString, 
                position,
                ScreenManager.ScreenWidth / 4,
                true, 
                true,
                InputType.All,
                TextEntryObject.TitlePosition.Left);
            // Pressing the trigger in the password field logs in the same way as the Login button.
            password.triggerFired += new EventHandler(ConnectToMasterServer);

            // A stored password is filled in only when auto-login is on; the same flag decides in
            // MasterServerClient_StatusChanged whether a successful password is kept.
            if (Global.devData.autoLogin.active)
            {
                password.CurrentString = Global.devData.password;
            }

            position.X += password.Region.Width + 10;

            // The toggle is bound to Global.devData.autoLogin itself, so the remember choice is
            // the auto-login flag.
            remember = new ToggleObject(Global.devData.autoLogin, position);

            position.X = startPos.X + 30;
            position.Y += password.Region.Height + 10;
            
            login = new TriggerObject(Global.m_UIText["Login"], new Rectangle((int)position.X, (int)position.Y, width, height), ButtonTypes.Normal);
            login.triggerFired += new EventHandler(ConnectToMasterServer);

            // Quit sits on the same row as Login, right-aligned with the password field's right
            // edge.
            position.X = password.Region.Right - width;

            TriggerObject
                quit = new TriggerObject(Global.m_UIText["Quit"], new Rectangle((int)position.X, (int)position.Y, width, height), ButtonTypes.Normal);
            quit.triggerFired += new EventHandler(Quit);

            position.X = startPos.X + 30;
            position.Y += ScreenManager.TextFont.LineSpacing + 7;
            skip = new TriggerObject(Global.m_UIText["LANOnly"], new Rectangle((int)position.X, (int)position.Y, width, height), ButtonTypes.Normal);
            skip.triggerFired += new EventHandler(SkipToLAN);

            position.Y += (ScreenManager.TextFont.LineSpacing * 2);
            TriggerObject
                register = new TriggerObject(Global.m_UIText["Register"], new Rectangle((int)position.X, (int)position.Y, width, height), ButtonTypes.Normal);
            register.triggerFired += new EventHandler(registerAccount);

            position.Y += ScreenManager.TextFont.LineSpacing + 7;

            width = (int)(2 * ScreenManager.ButtonDefault[0].Width + ScreenManager.ButtonFont.MeasureString("Lost Password").X);
            TriggerObject
                lostPassword = new TriggerObject("Lost Password", new Rectangle((int)position.X, (int)position.Y, width, height), ButtonTypes.Normal);
            lostPassword.triggerFired += new EventHandler(ForgottenPassword);

            m_flagsTex = ContentManager.Load<Texture2D>("Content/Textures/Flags/allflags");
            // Example: a 1280-pixel screen and a 640-pixel texture give a hitbox scale of 0.3 (192
            // pixels wide) and then a render scale of 0.2 (128 pixels wide); both keep the
            // texture's aspect ratio.
            float scaleFactor = (ScreenManager.ScreenWidth * 0.15f) / m_flagsTex.Width;

            m_flagsHitbox = new Rectangle(0, 0, (int)(m_flagsTex.Width * scaleFactor), (int)(m_flagsTex.Height * scaleFactor));

            scaleFactor = (ScreenManager.ScreenWidth * 0.1f) / m_flagsTex.Width;
            m_flagsRenderbox = new Rectangle(0, 0, (int)(m_flagsTex.Width * scaleFactor), (int)(m_flagsTex.Height * scaleFactor));

            // Order matters: selectedItem 0 and 1 below refer to username and password, and the
            // ticker must stay last because Update replaces menuItems[Count - 1].
            menuItems.Add(username);         
            menuItems.Add(password);
            menuItems.Add(remember);
            menuItems.Add(login);
            menuItems.Add(quit);
            menuItems.Add(register);
            menuItems.Add(lostPassword);

            // With no saved username, focus starts on the username field; otherwise it starts on
            // the password field.
            if (Global.devData.username.heldString.Length == 0)
            {
                selectedItem = 0;
                username.HasInputFocus = true;
                username.IsHighlighted = true;
            }
            else
            {
                selectedItem = 1;
                password.IsHighlighted = true;
                password.HasInputFocus = true;
            }

            // The ticker's top sits its text height plus 5 pixels above the bottom of the screen.
            m_messageTicker = new TextTickerObject(NetManager.Instance.MessageOfTheDay, ScreenManager.ScreenHeight - (ScreenManager.TextFont.MeasureString(NetManager.Instance.MessageOfTheDay).Y + 5.0f));
            menuItems.Add(m_messageTicker);
        }

        private void registerAccount(object sender, EventArgs e)
        {
            // Replaces this screen rather than stacking on it, as the LAN, language and
            // successful-login paths also do.
            ParentScreenManager.RemoveScreensToCount(1, true);
            ParentScreenManager.AddScreen(new RegisterScreen());
        }

        private void ForgottenPassword(object sender, EventArgs e)
        {
            // Pushed on top, leaving the login screen in place beneath it.
            ParentScreenManager.AddScreen(
                   new MessageBox(Global.m_UIText["LostPassword"], true));
        }

        public override void  UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);

            username = null;
            password = null;
            remember = null;
            login = null;
            skip = null;

            // Stopping the timer here keeps Timeout from firing after the screen is unloaded; a
            // hard exit also shuts the network manager down.
            if (timeoutTimer.Enabled)
            {
                timeoutTimer.Stop();
            }
            timeoutTimer = null;

            if (hardExit)
            {
                NetManager.Instance.HardExit();
            }         
        }

        public override void Draw2D()
        {
            base.Draw2D();
            // Drawn at the smaller render box, not at the hitbox used for clicks.
            ScreenManager.SpriteBatch.Draw(m_flagsTex, m_flagsRenderbox, Color.White);
        }

        /// <summary>
        /// Leaving this screen exits the whole game: the timer is stopped, the network manager is
        /// shut down hard, and Game.Exit is called. Quit routes here too.
        /// </summary>
        public override void BackScreen()
        {
            base.BackScreen();

            if (timeoutTimer.Enabled)
            {
                timeoutTimer.Stop();
            }

            NetManager.Instance.HardExit();
            ParentScreenManager.Game.Exit();
        }

        public override void Update()
        {
            base.Update();

            // Handled here rather than in Timeout so that the screen stack changes on the game
            // thread; the flag is cleared first so the message is pushed once.
            if (m_timedOut)
            {
                m_timedOut = false;
                // Trims with a count of 2, as the failure cases in
                // MasterServerClient_StatusChanged do, before the timed-out message is pushed.
                ParentScreenManager.RemoveScreensToCount(2, true);
                ParentScreenManager.AddScreen(
                        new MessageBox(Global.m_UIText["TimedOut"], true));
            }

            // A click counts when the left button is released inside the flag hitbox.
            if (FenmeNia.Input.MouseLeft.TestSingleRelease() && IsMouseWithinRegion(m_flagsHitbox))
            {
                ParentScreenManager.RemoveScreensToCount(1, true);
                ParentScreenManager.AddScreen(new LanguageSelectScreen());
            }            

            // The message of the day can change after loading; a fresh ticker is built and placed
            // in the last menu slot, where LoadContent added the first one.
            if (m_messageTicker.Text != NetManager.Instance.MessageOfTheDay)
            {
                m_messageTicker = new TextTickerObject(NetManager.Instance.MessageOfTheDay, ScreenManager.ScreenHeight - (ScreenManager.TextFont.MeasureString(NetManager.Instance.MessageOfTheDay).Y + 5.0f));
                menuItems[menuItems.Count - 1] = m_messageTicker;
            }
        }

        private void SkipToLAN(object sender, EventArgs e)
        {
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("fe_select");
            }

            // The typed username also becomes the saved display name; an empty one falls back to
            // the fixed LAN player name.
            Global.devData.displayName.heldString = username.CurrentString;

            if (Global.devData.displayName.heldString.Length < 1)
            {
                NetManager.Instance.LocalPlayerName = "LAN Player";
            }
            else
            {
                NetManager.Instance.LocalPlayerName = Global.devData.displayName.heldString;
            }

            // LAN mode: the master-server connection is dropped before moving to the main menu.
            NetManager.Instance.IsOnePlayerGame = false;
            NetManager.Instance.IsLANGame = true;
            NetManager.Instance.IsDemo = false;

            NetManager.Instance.DisconnectFromMasterServer();

            ParentScreenManager.RemoveScreensToCount(1, true);
            ParentScreenManager.AddScreen(new MainMenuScreen());
        }

        private void Quit(object sender, EventArgs e)
        {
            BackScreen();
        }

        /// <summary>
        /// Raised on a thread-pool thread, so the screen stack is changed later, in Update.
        /// </summary>
        private void Timeout(object sender, System.Timers.ElapsedEventArgs e)
        {
            timeoutTimer.Stop();
            m_timedOut = true;
        }

        private void ConnectToMasterServer(object sender, EventArgs e)
        {
            if (Global.devData.soundEffects.active)
            {
                ScreenManager.soundBank.PlayCue("fe_select");
            }

            // A false result shows the problem message at once; true means the request went out,
            // and the outcome arrives through MasterServerClient_StatusChanged.
            if (!NetManager.Instance.LoginToMasterServer(username.CurrentString, password.CurrentString))
            {
                ParentScreenManager.AddScreen(new MessageBox(Global.m_UIText["ProblemConnecting"], true));
            }
            else
            {
                // A second press while the timer runs calls LoginToMasterServer again, but it
                // neither restarts the timer nor pushes another Connecting box.
                if (!timeoutTimer.Enabled)
                {
                    timeoutTimer.Start();
                    // The box lets this screen update under it, so Update shows the timeout.
                    ParentScreenManager.AddScreen(new MessageBox(Global.m_UIText["Connecting"], false) { BlockUpdate = false });
                }
            }
        }

        public bool IsMouseWithinRegion(Rectangle region)
        {
            // The comparisons are strict, so a point exactly on an edge counts as outside; for
            // example, X equal to region.Left is rejected.
            return (InputState.MousePosition.X > region.Left
                && InputState.MousePosition.X < region.Right
                && InputState.MousePosition.Y < region.Bottom
                && InputState.MousePosition.Y > region.Top);
        }

        void MasterServerClient_StatusChanged(object sender, EventArgs e)
        {
            if (!isActive) return;

            // The challenge answered is only a step of the login, so the timeout keeps running.
            if (timeoutTimer != null && timeoutTimer.Enabled && NetManager.Instance.MasterClient.Status != NetMasterClientStatus.AwaitingAuthentication)
            {
                timeoutTimer.Stop();
            }

            System.Console.Write(NetManager.Instance.MasterClient.Status.ToString() + "\n");

            switch (NetManager.Instance.MasterClient.Status)
            {
                // On success, the code keeps the password only if auto-login is on and takes the
                // player name from the display name, else from the username. It then saves
                // settings, unsubscribes and moves to the main menu.
                case NetMasterClientStatus.Authenticated:
                    if (Global.devData.autoLogin.active)
                    {
                        Global.devData.password = password.CurrentString;
                    }

                    if (Global.devData.displayName.heldString.Length < 1)
                    {
                        NetManager.Instance.LocalPlayerName = username.CurrentString;
                    }
                    else
                    {
                        NetManager.Instance.LocalPlayerName = Global.devData.displayName.heldString;
                    }


                    DevMenuState.SaveVariables();

                    NetManager.Instance.IsLANGame = false;
                    NetManager.Instance.IsDemo = false;

                    // Removing with a new delegate works because delegates for the same target and
                    // method compare equal.
                    NetManager.Instance.MasterClient.StatusChanged -= new EventHandler<EventArgs>(MasterServerClient_StatusChanged);

                    ParentScreenManager.RemoveScreensToCount(1, true);
                    ParentScreenManager.AddScreen(new MainMenuScreen());

                    fadeCentre = true;
                    break;
                case NetMasterClientStatus.AuthenticationFailed:
                    // The failure cases trim with a count of 2 before pushing their message; the
                    // Connecting box was pushed above this screen in ConnectToMasterServer.
                    ParentScreenManager.RemoveScreensToCount(2, true);
                    ParentScreenManager.AddScreen(
                        new MessageBox(Global.m_UIText["LoginFailed"]));
                    // The password is cleared and refocused so it can be retyped.
                    password.CurrentString = "";
                    password.HasInputFocus = true;
                    break;
                case NetMasterClientStatus.RoleCheckFailed:
                    ParentScreenManager.RemoveScreensToCount(2, true);
                    ParentScreenManager.AddScreen(
                        new MessageBox(Global.m_UIText["NotRegistered"]));
                    break;
                case NetMasterClientStatus.VersionCheckFailed:
                    // A version mismatch replaces this screen with the updater instead of showing
                    // a message.
                    ParentScreenManager.RemoveScreensToCount(1, true);
                    ParentScreenManager.AddScreen(new UpdaterScreen());
                     break;
                case NetMasterClientStatus.AlreadyConnected:
                    ParentScreenManager.RemoveScreensToCount(2, true);
                    ParentScreenManager.AddScreen(
                        new MessageBox(Global.m_UIText["AlreadyLoggedIn"]));
                    break;
            }
        }
    }
}
