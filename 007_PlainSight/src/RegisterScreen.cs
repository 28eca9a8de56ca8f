/*
 * Walks a player through creating or upgrading an account on a remote account server, page by
 * page: serial, username, password and, when the name is new, email. LoadContent builds every
 * control for every page once and puts them all in one menu list. Each initXxxPage method disables
 * that whole list, enables only its own page's controls and records currentPage, which BackScreen
 * uses to clear fields and step back. Each OK handler checks input locally, sends a query through
 * the shared master-server client, pushes a connecting message box and starts a 5000 ms timer. The
 * client's result events (subscribed in LoadContent, removed in UnloadContent) stop the timer,
 * drop the box and then either advance the page or show a text from responseMessages; if the timer
 * fires first, Update shows an error box instead.
 */
using System;
using System.Collections.Generic;
using System.Net;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Graphics;
using Lidgren.Network;
using Lidgren.Dynamics;

using FenmeNia;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using MessageBox = FenmeNia.ScreenSystem.MessageBox;
using FenmeNia.Graphics.UI;

using System.Timers;
using AdvancedModelSystem;
using MasterServerCommon;

namespace PlainSight
{
    /// <summary>
    /// Registration menu screen whose pages share one list of UI objects, told apart only by which
    /// objects are enabled at a time.
    /// </summary>
    public class RegisterScreen : BaseListMenuScreen
    {
        /// <summary>
        /// Serial entry field; HandleInput upper-cases its text, and CheckSerialSpaces inserts the
        /// group separators before it is sent.
        /// </summary>
        private TextEntryObject serial1;
        private TextEntryObject username;
        private TextEntryObject password;
        /// <summary>
        /// Shown only when the username is new, because an existing account is not asked to confirm
        /// its password.
        /// </summary>
        private TextEntryObject passwordConfirm;
        private TextEntryObject email;
        /// <summary>
        /// Must match email exactly (ordinal string comparison) before EmailEntered sends the
        /// account request.
        /// </summary>
        private TextEntryObject emailConfirmation;
        /// <summary>
        /// Label and length settings for the serial field; 19 is the length SerialEntered requires
        /// after spacing.
        /// </summary>
        private StringOption serialText1;
        private StringOption usernameText;
        private StringOption passwordText;
        private StringOption passwordConfirmText;
        private StringOption emailText;
        private StringOption emailConfirmText;
        private TriggerObject backButton;
        /// <summary>
        /// OK buttons, one per page, each wired to the handler that validates that page and
        /// contacts the server.
        /// </summary>
        private TriggerObject OKButtonSerial;
        private TriggerObject OKButtonUsername;
        private TriggerObject OKButtonPassword;
        private TriggerObject OKButtonEmail;
        private TriggerObject demoButton;
        private TriggerObject fullButton;
        private TextObject registerInfo;
        private TextObject registerInfo2;
        private TextObject serialInfo;
        /// <summary>
        /// usernameInfo1 and usernameInfo2 occupy the same rectangle; initUsernamePage enables one
        /// or the other depending on demoOption.
        /// </summary>
        private TextObject usernameInfo1;
        private TextObject usernameInfo2;
        /// <summary>
        /// passwordInfo1 (existing name) and passwordInfo2 (new name) share one rectangle, and only
        /// one is enabled at a time.
        /// </summary>
        private TextObject passwordInfo1;
        private TextObject passwordInfo2;
        /// <summary>
        /// Sits on the same row as passwordConfirm and is enabled only when passwordConfirm is not,
        /// so the two never show together.
        /// </summary>
        private TextObject passwordInfo3;
        private TextObject emailInfo;

        /// <summary>
        /// Dark framed panel that all pages lay out inside; LoadContent sizes it before any control
        /// is placed, since ResetUIPosition reads its Top.
        /// </summary>
        private Rectangle boxRegion;

        /// <summary>
        /// Maps each server response code to the text shown to the player; lookups use the indexer,
        /// so a response with no entry here throws KeyNotFoundException.
        /// </summary>
        private Dictionary<NMSResponseMessage, string> responseMessages;
        /// <summary>
        /// Recomputed by ResetUIPosition for each page from the widest label that page's buttons
        /// need.
        /// </summary>
        private int buttonWidth;
        private int buttonHeight;
        /// <summary>
        /// Page being shown: 2 serial, 3 username, 4 password, 5 email; BackScreen switches on it
        /// to decide where Back leads.
        /// </summary>
        private int currentPage = 1;
        /// <summary>
        /// Layout cursor moved down the panel while LoadContent places controls; ResetUIPosition
        /// puts it back at the panel's top-left for each page.
        /// </summary>
        private Vector2 position = new Vector2();
        /// <summary>
        /// True for the demo path; passed to CreateAccount, chooses the username note and rejects
        /// names that already exist.
        /// </summary>
        private bool demoOption = false;
        /// <summary>
        /// Set by RemoteResponseUsername; decides the password page layout and whether the email
        /// page follows or the account request goes out directly.
        /// </summary>
        private bool usernameExists = false;
        /// <summary>
        /// Edge flag for HandleInput: false once no key is held, true after the first frame of a
        /// key press has been handled.
        /// </summary>
        private bool inputGiven = false;
        /// <summary>
        /// Serial as sent in SerialEntered, kept so both CreateAccount calls can send it again
        /// later.
        /// </summary>
        private string serialText;
        /// <summary>
        /// Localised text table; every visible string on this screen is looked up in it by key.
        /// </summary>
        private BEText registerText;

        /// <summary>
        /// Started after each server query; when it elapses it only sets m_timedOut, which Update
        /// then acts on.
        /// </summary>
        private System.Timers.Timer timeOutTimer;
        /// <summary>
        /// Volatile because the timer thread writes it and the game-loop thread reads it in Update.
        /// </summary>
        private volatile bool m_timedOut;
        /// <summary>
        /// Account server address, resolved once at construction and used by every query this
        /// screen sends.
        /// </summary>
        private IPEndPoint acctServerEndpoint;

        public RegisterScreen()
            : base(true)
        {
            
            // Text must load first, because every StringOption and response message below reads
            // keys from it.
            registerText = new BEText("register.txt");
            serialText1 = new StringOption(registerText["ENTER_AUTH"], 19);
            usernameText = new StringOption(registerText["CHOOSE_USER"], 16);
            passwordText = new StringOption(registerText["PSWD"], 16);
            passwordConfirmText = new StringOption(registerText["CONFIRM"], 16);
            emailText = new StringOption(registerText["EMAIL"], 100);
            emailConfirmText = new StringOption(registerText["CONFIRM"], 100);
            buttonHeight = ScreenManager.ButtonDefault[0].Height;

           // Most error texts get "(Error n)" appended, where n is the enum's integer value, so
           // different failures that share one sentence can still be told apart.
           responseMessages = new Dictionary<NMSResponseMessage, string>();
            responseMessages.Add(NMSResponseMessage.NO_NAME, registerText["UN_MAKE_USR"] + "(Error " + (int)NMSResponseMessage.NO_NAME + ")");
            responseMessages.Add(NMSResponseMessage.NO_SERIAL, registerText["UN_MAKE_USR"] + "(Error " + (int)NMSResponseMessage.NO_SERIAL + ")");
            responseMessages.Add(NMSResponseMessage.SERIAL_WRONG_LENGTH, registerText["UN_FIND"] + "(Error " + (int)NMSResponseMessage.SERIAL_WRONG_LENGTH + ")");
            responseMessages.Add(NMSResponseMessage.COULD_NOT_DELETE, registerText["UN_MAKE_ACC"] + "(Error " + (int)NMSResponseMessage.COULD_NOT_DELETE + ")");
            responseMessages.Add(NMSResponseMessage.NAME_NULL, registerText["UN_MAKE_ACC"] + "(Error " + (int)NMSResponseMessage.NAME_NULL + ")");
            responseMessages.Add(NMSResponseMessage.NO_NAME_FOUND, registerText["UN_MAKE_ACC"] + "(Error " + (int)NMSResponseMessage.NO_NAME_FOUND + ")");
            responseMessages.Add(NMSResponseMessage.ACCOUNT_NOT_CREATED, registerText["UN_MAKE_ACC"] + "(Error " + (int)NMSResponseMessage.ACCOUNT_NOT_CREATED + ")");

            responseMessages.Add(NMSResponseMessage.NO_SERIAL_INSERTED, registerText["UN_UPGR"] + "(Error " + (int)NMSResponseMessage.NO_SERIAL_INSERTED + ")");
            responseMessages.Add(NMSResponseMessage.SERIAL_WRONG_LENGHT, registerText["UN_UPGR"] + "(Error " + (int)NMSResponseMessage.SERIAL_WRONG_LENGHT + ")");
            responseMessages.Add(NMSResponseMessage.LOGIN_NOT_VALID, registerText["UN_UPGR"] + "(Error " + (int)NMSResponseMessage.LOGIN_NOT_VALID + ")");
            responseMessages.Add(NMSResponseMessage.SUBSCRIPTION_ALREADY_FULL, registerText["UN_UPGR"] + "(Error " + (int)NMSResponseMessage.SUBSCRIPTION_ALREADY_FULL + ")");
            responseMessages.Add(NMSResponseMessage.SUBSCRIPTION_ALREADY_DEMO, registerText["UN_UPGR"] + "(Error " + (int)NMSResponseMessage.SUBSCRIPTION_ALREADY_DEMO + ")");
            responseMessages.Add(NMSResponseMessage.SERIAL_COULD_NOT_BE_UPGRADED, registerText["UN_UPGR"] + "(Error " + (int)NMSResponseMessage.SERIAL_COULD_NOT_BE_UPGRADED + ")");
            responseMessages.Add(NMSResponseMessage.NAME_NULL_OR_EMPTY, registerText["UN_VRFY"] + "(Error " + (int)NMSResponseMessage.NAME_NULL_OR_EMPTY + ")");
            responseMessages.Add(NMSResponseMessage.EMPTY_LOGIN, registerText["UN_VRFY"] + "(Error " + (int)NMSResponseMessage.EMPTY_LOGIN + ")");
            responseMessages.Add(NMSResponseMessage.CHOSEN_NAME, registerText["UN_LINK"] + "(Error " + (int)NMSResponseMessage.CHOSEN_NAME + ")");
            // From here on the entries are plain texts, including the success messages
            // RemoteResponseAccountCreation shows after a completed request.
            responseMessages.Add(NMSResponseMessage.INVALID_AUTHENTICATION, registerText["INV_AUTH"]);
            responseMessages.Add(NMSResponseMessage.UNUSABLE_AUTHENTICATION, registerText["USED_AUTH"]);
            responseMessages.Add(NMSResponseMessage.UNUSABLE_EMAIL, registerText["USED_EMAIL"]);
            responseMessages.Add(NMSResponseMessage.INVALID_PASSWORD, registerText["BAD_PSWD"]);
            responseMessages.Add(NMSResponseMessage.ARC_ALREADY_EXISTS, registerText["FULL_TRUE"]);
            responseMessages.Add(NMSResponseMessage.DEMO_ALREADY_EXISTS, registerText["DEMO_TRUE"]);
            responseMessages.Add(NMSResponseMessage.UPGRADED_TO_ARC, registerText["UPGR"]);
            responseMessages.Add(NMSResponseMessage.NEW_ACC_ARC, registerText["MADE_ACC"]);
            responseMessages.Add(NMSResponseMessage.UPGRADED_TO_DEMO, registerText["ACC_DEMO"]);
            responseMessages.Add(NMSResponseMessage.NEW_ACC_DEMO, registerText["MADE_DEMO"]);

            // 5000 ms is how long the player waits for a reply before the timeout error appears.
            timeOutTimer = new System.Timers.Timer(5000);
            timeOutTimer.Elapsed += new ElapsedEventHandler(TimeOutTimer_Elapsed);
            // NetUtility.Resolve runs here in the constructor, so the name lookup happens once,
            // before the screen loads.
            acctServerEndpoint = new IPEndPoint(NetUtility.Resolve(PSConstants.accountIP), 24817);

        }

        /// <summary>
        /// Builds all pages' controls top to bottom inside boxRegion, then opens the first page;
        /// the order matters because each control's position is taken from the Region of the one
        /// above it.
        /// </summary>
        public override void LoadContent()
        {
            base.LoadContent();
            // Handlers added here must be removed in UnloadContent; removal with a new delegate
            // works because delegates compare equal by target and method.
            NetManager.Instance.MasterClient.UsernameResult += new EventHandler<MasterServerClient.AccountEventArgs>(RemoteResponseUsername);
            NetManager.Instance.MasterClient.SerialResult += new EventHandler<MasterServerClient.AccountEventArgs>(RemoteResponseSerial);
            NetManager.Instance.MasterClient.AccountCreationResult += new EventHandler<MasterServerClient.AccountEventArgs>(RemoteResponseAccountCreation);
            

            // Only the panel height differs: 300 px for low-resolution UI, 455 px otherwise; the
            // width leaves a startPos.X margin on both sides.
            if (ScreenManager.UIResolution == "lowres")
            {
                boxRegion = new Rectangle(
                    (int)startPos.X,
                    (int)startPos.Y + ScreenManager.TitleFont.LineSpacing + 30,
                    (int)(ScreenManager.ScreenWidth - startPos.X * 2),
                    300);
            }
            else
            {
                boxRegion = new Rectangle(
                    (int)startPos.X,
                    (int)startPos.Y + ScreenManager.TitleFont.LineSpacing + 30,
                    (int)(ScreenManager.ScreenWidth - startPos.X * 2),
                    455);
            }

            this.menuTitles.Add(new TextObject(registerText["REG_ACC"], this.startPos, ScreenManager.TitleFont, false));

            //registration page
            this.ResetUIPosition(registerText["MAKE_DEMO"]);

            // Text width is the panel width minus 30 px padding on each side; later info texts
            // repeat this width.
            this.registerInfo = new TextObject(registerText["WELC_ACC"] + " \n \n ", new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 100), true);
            position.Y = registerInfo.Region.Bottom + 10;
            position.X = registerInfo.Region.Left + 20;
            // Buttons are indented 20 px from the text they follow.
            this.demoButton = new TriggerObject(registerText["MAKE_DEMO"], new Rectangle((int)position.X, (int)position.Y, buttonWidth, buttonHeight), ButtonTypes.Normal);
            this.demoButton.triggerFired += new EventHandler(this.CreateDemo);

            position.Y = demoButton.Region.Bottom + ScreenManager.TextFont.LineSpacing;
            position.X = registerInfo.Region.Left;
            this.registerInfo2 = new TextObject(registerText["REG_2"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 100), true);
            position.Y = registerInfo2.Region.Bottom + 10;
            position.X = registerInfo2.Region.Left + 20;
            this.fullButton = new TriggerObject(registerText["REG_FULL"], new Rectangle((int)position.X, (int)position.Y, buttonWidth, buttonHeight), ButtonTypes.Normal);
            this.fullButton.triggerFired += new EventHandler(this.RegisterGame);

            //serial page
            this.ResetUIPosition(Global.m_UIText["OK"]);

            // Field width is four times the measured width of seven digits, so the box grows with
            // the button font.
            int textWidth = (int)ScreenManager.ButtonFont.MeasureString("0000000").X * 4;
            int labelWidth = (int)ScreenManager.ButtonFont.MeasureString("l.").X;

            // Serial input accepts letters only, as the InputType value passed here sets.
            this.serial1 = new TextEntryObject(serialText1, position, textWidth, false, true, InputType.AlphabeticOnly, TextEntryObject.TitlePosition.Above, labelWidth);

            //button ok
            this.ResetUIPosition(Global.m_UIText["OK"]);

            // The reset above reused the page origin, so the OK button is placed from the serial
            // field's bottom, not from the earlier text.
            position.Y = serial1.Region.Bottom + 10;
            position.X += 20;
            this.OKButtonSerial = new TriggerObject(Global.m_UIText["OK"], new Rectangle((int)position.X, (int)position.Y, buttonWidth, buttonHeight), ButtonTypes.Normal);
            this.OKButtonSerial.triggerFired += new EventHandler(this.SerialEntered);

            position.Y = OKButtonSerial.Region.Bottom + ScreenManager.TextFont.LineSpacing;
            position.X -= 20;
            // serialInfo sits one text line below the OK button.
            this.serialInfo = new TextObject("NOTE: \n" + registerText["REG_3"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 150), true);
            

            //username page
            this.ResetUIPosition(Global.m_UIText["OK"]);

            this.username = new TextEntryObject(usernameText, position, boxRegion.Width / 2, false, true, InputType.AlphaNumericDash, TextEntryObject.TitlePosition.Above);

            //button ok
            position.Y = username.Region.Bottom + 10;
            position.X += 20;
            this.OKButtonUsername = new TriggerObject(Global.m_UIText["OK"], new Rectangle((int)position.X, (int)position.Y, buttonWidth, buttonHeight), ButtonTypes.Normal);
            this.OKButtonUsername.triggerFired += new EventHandler(this.UsernameEntered);

            position.Y = OKButtonUsername.Region.Bottom + ScreenManager.TextFont.LineSpacing;
            position.X -= 20;
            this.usernameInfo1 = new TextObject("NOTE: \n" + registerText["REG_5"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 150), true);
            // Built at the same spot as usernameInfo1 on purpose; only one of the two is ever
            // enabled.
            this.usernameInfo2 = new TextObject("NOTE: \n" + registerText["REG_6"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 150), true);
           

            //password page
            this.ResetUIPosition(Global.m_UIText["OK"]);
            // passwordInfo1 and passwordInfo2 share a rectangle; the field row below is placed
            // from passwordInfo2, which has the same height.
            this.passwordInfo1 = new TextObject(registerText["REG_7"] + " \n \n " + registerText["REG_8"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 100), true);
            this.passwordInfo2 = new TextObject(registerText["REG_9"] + " \n \n " + registerText["REG_10"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 100), true);
            position.Y = passwordInfo2.Region.Bottom + ScreenManager.TextFont.LineSpacing;
            // Password fields are a third of the panel wide.
            this.password = new TextEntryObject(passwordText, position, boxRegion.Width / 3, false, true, InputType.AlphabeticOnly, TextEntryObject.TitlePosition.Above);

            // Right-aligns the confirm field with the info text's right edge, using password's
            // width since both fields are equally wide.
            position.X = passwordInfo2.Region.Right - password.Region.Width;
            this.passwordConfirm = new TextEntryObject(passwordConfirmText, position, boxRegion.Width / 3, false, true, InputType.AlphabeticOnly, TextEntryObject.TitlePosition.Above);

            // The lost-password note starts at the panel's horizontal middle on the same row as
            // passwordConfirm, which it replaces when the name already exists.
            position.X = boxRegion.Left + (boxRegion.Width - 60) / 2;
            this.passwordInfo3 = new TextObject(Global.m_UIText["LostPassword"], new Rectangle((int)position.X, (int)position.Y, (boxRegion.Width - 60) / 2, 100), true);

            //button ok
            position.Y = password.Region.Bottom + 10;
            // Matches the 30 px panel padding plus the 20 px button indent.
            position.X = startPos.X + 30 + 20;
            this.OKButtonPassword = new TriggerObject(Global.m_UIText["OK"], new Rectangle((int)position.X, (int)position.Y, buttonWidth, buttonHeight), ButtonTypes.Normal);
            this.OKButtonPassword.triggerFired += new EventHandler(this.PasswordEntered);


            //email page
            this.ResetUIPosition(Global.m_UIText["OK"]);
            //EMAIL:
            this.emailInfo = new TextObject(registerText["REG_11"] + " \n \n " + registerText["REG_12"], new Rectangle((int)position.X, (int)position.Y, boxRegion.Width - 30 - 30/*paddingSides*/, 100), true);
            position.Y = emailInfo.Region.Bottom + ScreenManager.TextFont.LineSpacing;
            // Email fields are the panel width divided by 2.5, and the confirm field is
            // right-aligned as on the password page.
            this.email = new TextEntryObject(emailText, position, (int)(boxRegion.Width / 2.5), false, true, InputType.AlphaNumericDash, TextEntryObject.TitlePosition.Above);

            position.X = emailInfo.Region.Right - email.Region.Width;
            this.emailConfirmation = new TextEntryObject(emailConfirmText, position, (int)(boxRegion.Width / 2.5), false, true, InputType.AlphaNumericDash, TextEntryObject.TitlePosition.Above);

            position.Y = email.Region.Bottom + 10;
            position.X = startPos.X + 30 + 20;
            this.OKButtonEmail = new TriggerObject(Global.m_UIText["OK"], new Rectangle((int)position.X, (int)position.Y, buttonWidth, buttonHeight), ButtonTypes.Normal);
            this.OKButtonEmail.triggerFired += new EventHandler(this.EmailEntered);

            //back button
            position.X = this.startPos.X;
            // Back is placed below the panel, one text line down, so it stays put on every page.
            position.Y = boxRegion.Bottom;
            position.Y += ScreenManager.TextFont.LineSpacing;
            this.backButton = new TriggerObject(Global.m_UIText["Back"], position, ButtonTypes.Normal);
            this.backButton.triggerFired += new EventHandler(this.Back);


            ////add to list
            menuItems.Add(this.registerInfo);
            // All pages' objects go into one menuItems list; DisableAllUI and the initXxxPage
            // methods decide which are live.
            menuItems.Add(this.registerInfo2);
            menuItems.Add(this.fullButton);

            menuItems.Add(this.username);
            menuItems.Add(this.OKButtonUsername);
            menuItems.Add(this.usernameInfo1);
            menuItems.Add(this.usernameInfo2);

            menuItems.Add(this.serial1);
            menuItems.Add(this.OKButtonSerial);
            menuItems.Add(this.serialInfo);

            menuItems.Add(this.passwordInfo1);
            menuItems.Add(this.passwordInfo2);
            menuItems.Add(this.passwordInfo3);
            menuItems.Add(this.password);
            menuItems.Add(this.passwordConfirm);
            menuItems.Add(this.OKButtonPassword);

            menuItems.Add(this.emailInfo);
            menuItems.Add(this.email);
            menuItems.Add(this.emailConfirmation);
            menuItems.Add(this.OKButtonEmail);

            menuItems.Add(this.backButton);

            // Needs the controls above to exist, since it disables the whole list and enables the
            // serial page.
            initRegistrationPage();
        }


        /// <summary>
        /// Unhooks the result events so a discarded screen no longer reacts to server replies.
        /// </summary>
        public override void UnloadContent(bool hardExit)
        {
            base.UnloadContent(hardExit);
            NetManager.Instance.MasterClient.UsernameResult -= new EventHandler<MasterServerClient.AccountEventArgs>(RemoteResponseUsername);
            NetManager.Instance.MasterClient.SerialResult -= new EventHandler<MasterServerClient.AccountEventArgs>(RemoteResponseSerial);
            NetManager.Instance.MasterClient.AccountCreationResult -= new EventHandler<MasterServerClient.AccountEventArgs>(RemoteResponseAccountCreation);
        }

        /// <summary>
        /// Sets a page's button width to two default button widths plus the measured label (for
        /// example, an 80 px label with 40 px buttons gives 160 px) and moves the cursor to the
        /// panel's top-left inside.
        /// </summary>
        private void ResetUIPosition(string maxButtonString)
        {
            buttonWidth = ScreenManager.ButtonDefault[0].Width * 2 + (int)ScreenManager.ButtonFont.MeasureString(maxButtonString).X;
            position.X = startPos.X + 30;
            position.Y = boxRegion.Top + ScreenManager.TextFont.LineSpacing;
        }

        /// <summary>
        /// Every page switch starts here, so controls from the previous page never stay active.
        /// </summary>
        private void DisableAllUI()
        {
            foreach (UIObject item in menuItems)
            {
                item.IsEnabled = false;
            }
        }

        /// <summary>
        /// Forwards to the serial page, so the screen opens there.
        /// </summary>
        private void initRegistrationPage()
        {
            initSerialPage();
        }

        /// <summary>
        /// Each initXxxPage method sets currentPage before enabling controls, so BackScreen always
        /// sees the page that is showing.
        /// </summary>
        private void initSerialPage()
        {
            currentPage = 2;
            DisableAllUI();
            serial1.IsEnabled = true;
            OKButtonSerial.IsEnabled = true;
            serialInfo.IsEnabled = true;
            backButton.IsEnabled = true;
        }

        private void initUsernamePage()
        {
            currentPage = 3;
            DisableAllUI();
            username.IsEnabled = true;
            OKButtonUsername.IsEnabled = true;
            // Demo and full registration get different notes in the same spot.
            if (demoOption)
            {
                usernameInfo1.IsEnabled = true;
            }
            else
            {
                usernameInfo2.IsEnabled = true;
            }
            backButton.IsEnabled = true;
        }

        private void initPasswordPage()
        {
            currentPage = 4;
            DisableAllUI();
            // Known names get only a password field plus the lost-password note; new names also
            // get the confirmation field.
            if (usernameExists)
            {
                passwordInfo1.IsEnabled = true;
                passwordInfo3.IsEnabled = true;
            }
            else
            {
                passwordInfo2.IsEnabled = true;
                passwordConfirm.IsEnabled = true;
            }
            password.IsEnabled = true;
            OKButtonPassword.IsEnabled = true;

            backButton.IsEnabled = true;
        }

        private void initEmailPage()
        {
            currentPage = 5;
            DisableAllUI();
            emailInfo.IsEnabled = true;
            email.IsEnabled = true;
            emailConfirmation.IsEnabled = true;
            OKButtonEmail.IsEnabled = true;
            backButton.IsEnabled = true;
        }

        /// <summary>
        /// Back button handler; shares its logic with the screen's own back action.
        /// </summary>
        private void Back(Object sender, EventArgs e)
        {
            BackScreen();
        }

        /// <summary>
        /// Clears the fields of the page being left and the one returned to, then opens the
        /// previous page, or returns to a new LoginScreen from the first page.
        /// </summary>
        public override void BackScreen()
        {
            base.BackScreen();
            switch (currentPage)
            {
                // Both page 1 and page 2 leave registration: the stack is cut to one screen and a
                // fresh LoginScreen is pushed.
                case 1:
                    ParentScreenManager.RemoveScreensToCount(1, true);
                    ParentScreenManager.AddScreen(new LoginScreen());
                    break;
                case 2:
                    serial1.CurrentString = "";
                    ParentScreenManager.RemoveScreensToCount(1, true);
                    ParentScreenManager.AddScreen(new LoginScreen());
                    break;
                // Both branches end on the serial page, since initRegistrationPage calls
                // initSerialPage.
                case 3:
                    serial1.CurrentString = "";
                    username.CurrentString = "";
                    if (demoOption)
                    {
                        initRegistrationPage();
                    }
                    else
                    {
                        initSerialPage();
                    }
                    break;
                // Going back from the password page also clears username, so the player must query
                // a name again.
                case 4:
                    username.CurrentString = "";
                    password.CurrentString = "";
                    passwordConfirm.CurrentString = "";
                    initUsernamePage();
                    break;
                // Password fields are cleared too, so PasswordEntered checks them again before the
                // email page can be reached.
                case 5:
                    email.CurrentString = "";
                    emailConfirmation.CurrentString = "";
                    password.CurrentString = "";
                    passwordConfirm.CurrentString = "";
                    initPasswordPage();
                    break;
                default:
                    break;
            }
            // Selection goes back to the first menu item, because the previous selection may now
            // be disabled.
            selectedItem = 0;
        }

        /// <summary>
        /// Demo path: goes straight to the username page without a serial.
        /// </summary>
        private void CreateDemo(Object sender, EventArgs e)
        {
            demoOption = true;
            initUsernamePage();
        }

        private void RegisterGame(Object sender, EventArgs e)
        {
            demoOption = false;
            initSerialPage();
        }

        /// <summary>
        /// Acts on the timeout on the game-loop thread; the flag is cleared first so the error box
        /// is pushed only once per timeout.
        /// </summary>
        public override void Update()
        {
            base.Update();

            // Cutting the stack to two screens removes the connecting box pushed when the query
            // was sent, and the problem message replaces it.
            if (m_timedOut)
            {
                m_timedOut = false;
                ParentScreenManager.RemoveScreensToCount(2, true);
                ParentScreenManager.AddScreen(new MessageBox(registerText["PROBLEM"]));
            }
        }

        /// <summary>
        /// On the serial page, upper-cases the serial while keys are held, skipping only the first
        /// frame of a Backspace press.
        /// </summary>
        public override void HandleInput()
        {
            base.HandleInput();

            switch (currentPage)
            {
                case 2:
                    //this is needed because of the wierdness in the whole serialization
                    if (InputState.keyState.GetPressedKeys().Length == 0)
                    {
                        // All keys released: the next Backspace counts as a fresh press again.
                        inputGiven = false;
                        break;
                    }
                    // First frame of Backspace: returns without upper-casing; the flag is set so
                    // later frames of the same hold fall through to the upper-casing below.
                    if (InputState.keyState.IsKeyDown(Keys.Back) && !inputGiven)
                    {
                        inputGiven = true;
                        break;
                    }
                    // Any other held key upper-cases the whole string with the invariant culture
                    // each frame.
                    serial1.CurrentString = serial1.CurrentString.ToUpperInvariant();
                    inputGiven = true;
                    break;
                default:
                    break;
            }


        }

        /// <summary>
        /// Spaces and checks the serial, sends the query and waits for RemoteResponseSerial or the
        /// timeout.
        /// </summary>
        private void SerialEntered(Object sender, EventArgs e)
        {
            // Stops any running timer first, so a timeout from an earlier query cannot fire during
            // this one.
            TimeOutTimerReset();
            // Spacing happens before the length check, so 16 characters typed without separators
            // still pass once spaced to 19.
            CheckSerialSpaces();
            if (serial1.CurrentString.Length < 19)
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["FULL_AUTH"]));
                return;
            }
            serialText = serial1.CurrentString;
            string errorMessage;
            // When the request cannot be sent, the client's error text is shown and no timer or
            // connecting box is started.
            if (!NetManager.Instance.MasterClient.QuerySerial(serialText, acctServerEndpoint, out errorMessage))
            {
                ParentScreenManager.AddScreen(new MessageBox(errorMessage));
                return;
            }
            timeOutTimer.Start();
            // The connecting box is built with BlockUpdate false; the timeout itself is handled in
            // this screen's Update.
            ParentScreenManager.AddScreen(new MessageBox(registerText["CONNECTINGTO"], false) { BlockUpdate = false });
        }

        /// <summary>
        /// Puts a space at indexes 4, 9 and 14 where one is missing; for example "ABCDEFGHIJKLMNOP"
        /// becomes "ABCDEFGH IJKL MNOP" with a space after each group of four, 19 characters in
        /// all.
        /// </summary>
        private void CheckSerialSpaces()
        {
            //set the spaces
            if (serial1.CurrentString.Length > 4)
            {
                // Each step reads the string after the previous insertion, so the indexes refer to
                // the already-spaced text.
                if (serial1.CurrentString[4] != ' ')
                {
                    serial1.CurrentString = serial1.CurrentString.Insert(4, " ");
                }
            }

            if (serial1.CurrentString.Length > 9)
            {
                if (serial1.CurrentString[9] != ' ')
                {
                    serial1.CurrentString = serial1.CurrentString.Insert(9, " ");
                }
            }
            if (serial1.CurrentString.Length > 14)
            {
                if (serial1.CurrentString[14] != ' ')
                {
                    serial1.CurrentString = serial1.CurrentString.Insert(14, " ");
                }
            }
        }

        /// <summary>
        /// Result 1 accepts the serial and moves on to the username page; otherwise a known error
        /// response is shown and the serial page stays open.
        /// </summary>
        private void RemoteResponseSerial(object sender, MasterServerClient.AccountEventArgs e)
        {
            TimeOutTimerReset();
            // Removes the connecting box whatever the outcome.
            ParentScreenManager.RemoveScreensToCount(2, true);

            if (e.Result == 1)
            {
                initUsernamePage();
            }
            else if (e.Response != NMSResponseMessage.NO_ERROR)
            {
                // Every Response reaching this line needs an entry in responseMessages, or the
                // Dictionary indexer throws.
                ParentScreenManager.AddScreen(new MessageBox(responseMessages[e.Response]));
            }

        }

        /// <summary>
        /// System.Timers.Timer raises Elapsed on a thread-pool thread, not the game loop thread.
        /// The screen stack is therefore changed later, in Update.
        /// </summary>
        void TimeOutTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopped here because System.Timers.Timer keeps firing each interval until stopped,
            // and one timeout per query is wanted.
            timeOutTimer.Stop();
            m_timedOut = true;
        }

        /// <summary>
        /// Rejects blank or whitespace-only names, though the untrimmed text is what gets sent.
        /// </summary>
        private void UsernameEntered(Object sender, EventArgs e)
        {
            if (username.CurrentString.Trim() == "")
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["ENTER_USR"]));
                return;
            }

            string errorMessage;
            if (!NetManager.Instance.MasterClient.QueryUsername(username.CurrentString, acctServerEndpoint, out errorMessage))
            {
                ParentScreenManager.AddScreen(new MessageBox(errorMessage));
                return;
            }
            // The timer starts only after the query has been sent.
            timeOutTimer.Start();

            ParentScreenManager.AddScreen(new MessageBox(registerText["CONNECTINGTO"], false) { BlockUpdate = false });
        }

        /// <summary>
        /// Decides whether the chosen name is new or already taken, then either shows a message or
        /// opens the password page.
        /// </summary>
        private void RemoteResponseUsername(object sender, MasterServerClient.AccountEventArgs e)
        {
            this.TimeOutTimerReset();
            ParentScreenManager.RemoveScreensToCount(2, true);
            // A Result of 255 or more is treated as the name not existing yet, unless an error
            // response also came back.
            if (e.Result >= 255)
            {
                if (e.Response != NMSResponseMessage.NO_ERROR)
                {
                    ParentScreenManager.AddScreen(new MessageBox(responseMessages[e.Response]));
                    return;
                }
                usernameExists = false;
            }
            else
            {
                usernameExists = true;
                // Demo registration needs an unused name, so an existing one is refused.
                if (demoOption)
                {
                    ParentScreenManager.AddScreen(new MessageBox(registerText["OTHER_USR"]));
                    return;
                }
                else if (e.Result == 1 || e.Result == 9 || e.Result == 6)
                {
                    ParentScreenManager.AddScreen(new MessageBox(registerText["USR_FULL"]));
                    return;
                }
            }

            // Reached both for new names and for existing names that were not refused.
            initPasswordPage();
        }

        /// <summary>
        /// Existing names send the account request here with an empty email; new names need a
        /// matching confirmation and continue to the email page.
        /// </summary>
        private void PasswordEntered(Object sender, EventArgs e)
        {
            if (password.CurrentString == "")
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["PSWD1"]));
                return;
            }

            // The confirmation checks apply only to new names, since the confirm field is hidden
            // for existing ones.
            if (!usernameExists && passwordConfirm.CurrentString == "")
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["PSWD2"]));
                return;
            }

            if (!usernameExists && password.CurrentString != passwordConfirm.CurrentString)
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["PSWD_DIFF"]));
                // A mismatch clears both fields so they are typed again together.
                password.CurrentString = "";
                passwordConfirm.CurrentString = "";
                return;
            }

            if (usernameExists)
            {
                string errorMessage;
                // Sends with an empty email and the false flag, unlike EmailEntered, which sends
                // the entered email and true.
                if (!NetManager.Instance.MasterClient.CreateAccount(username.CurrentString, password.CurrentString, "", serialText, demoOption, false, acctServerEndpoint, out errorMessage))
                {
                    ParentScreenManager.AddScreen(new MessageBox(errorMessage));
                    return;
                }
                timeOutTimer.Start();
                ParentScreenManager.AddScreen(new MessageBox(registerText["CONNECTINGTO"], false) { BlockUpdate = false });

                return;
            }

            //go to email page
            if (!usernameExists && password.CurrentString == passwordConfirm.CurrentString)
            {
                //doing email entry no matter what
                initEmailPage();
            }
        }


        /// <summary>
        /// Requires both email fields filled and identical, then sends the account request with the
        /// email; RemoteResponseAccountCreation handles the reply.
        /// </summary>
        private void EmailEntered(Object sender, EventArgs e)
        {


            if (email.CurrentString == "")
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["EMAIL1"]));
                return;
            }
            if (emailConfirmation.CurrentString == "")
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["EMAIL2"]));
                return;
            }


            // The comparison is exact and case-sensitive, so addresses that differ only in letter
            // case are rejected.
            if (email.CurrentString != emailConfirmation.CurrentString)
            {
                ParentScreenManager.AddScreen(new MessageBox(registerText["EMAIL_DIFF"]));
                return;
            }

            string errorMessage;
            if (!NetManager.Instance.MasterClient.CreateAccount(username.CurrentString, password.CurrentString, email.CurrentString, serialText, demoOption, true, acctServerEndpoint, out errorMessage))
            {
                ParentScreenManager.AddScreen(new MessageBox(errorMessage));
                return;
            }
            timeOutTimer.Start();
            ParentScreenManager.AddScreen(new MessageBox(registerText["CONNECTINGTO"], false) { BlockUpdate = false });
        }

        /// <summary>
        /// On Result 1 the registration screens are replaced by a fresh LoginScreen with the
        /// server's message on top; on failure only the connecting box is removed and the message
        /// shown over the current page.
        /// </summary>
        private void RemoteResponseAccountCreation(object sender, MasterServerClient.AccountEventArgs e)
        {
            TimeOutTimerReset();
            if (e.Result == 1)
            {
                // Order matters: the stack is cut to one screen before LoginScreen and the message
                // are pushed, so the message box ends up above the login screen.
                ParentScreenManager.RemoveScreensToCount(1, true);
                ParentScreenManager.AddScreen(new LoginScreen());
                ParentScreenManager.AddScreen(new MessageBox(responseMessages[e.Response]));
            }
            else if (e.Response != NMSResponseMessage.NO_ERROR)
            {
                // Keeps this screen and its entered values, so the player can correct them and
                // send again.
                ParentScreenManager.RemoveScreensToCount(2, true);
                ParentScreenManager.AddScreen(new MessageBox(responseMessages[e.Response]));
            }

        }



        /// <summary>
        /// Leaves the timer stopped; called when a reply arrives so the timeout for that query
        /// never fires.
        /// </summary>
        private void TimeOutTimerReset()
        {
            timeOutTimer.Enabled = false;
            timeOutTimer.Enabled = true;
            timeOutTimer.Stop();
        }

        /// <summary>
        /// Draws a translucent dark panel with a textured frame, then the enabled menu items on top
        /// through base.Draw2D.
        /// </summary>
        public override void Draw2D()
        {
            // Alpha 200 of 255 lets the background show faintly through the panel.
            ScreenManager.DrawRectangle(boxRegion, new Color(30, 30, 30, 200));

            // render the tabs that are custom rendered
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[2], new Rectangle(boxRegion.Left - ScreenManager.Tab[2].Width + 1, boxRegion.Top - ScreenManager.Tab[2].Height + 1, ScreenManager.Tab[2].Width, ScreenManager.Tab[2].Height), Color.White);
            // Corner pieces reuse one Tab[2] texture, flipped horizontally, vertically or both so
            // that each corner faces outward.
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[2], new Rectangle(boxRegion.Right - 1, boxRegion.Top - ScreenManager.Tab[2].Height + 1, ScreenManager.Tab[2].Width, ScreenManager.Tab[2].Height), null, Color.White, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[2], new Rectangle(boxRegion.Left - ScreenManager.Tab[2].Width + 1, boxRegion.Bottom - 1, ScreenManager.Tab[2].Width, ScreenManager.Tab[2].Height), null, Color.White, 0, Vector2.Zero, SpriteEffects.FlipVertically, 0);
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[2], new Rectangle(boxRegion.Right - 1, boxRegion.Bottom - 1, ScreenManager.Tab[2].Width, ScreenManager.Tab[2].Height), null, Color.White, 0, Vector2.Zero, SpriteEffects.FlipVertically | SpriteEffects.FlipHorizontally, 0);

            // Rotated by minus 90 degrees about its origin, the strip's height becomes the panel
            // width running right and its width extends upward, so placing the origin Tab[3].Width
            // below Bottom puts this edge just under the panel.
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[3], new Rectangle(boxRegion.Left + 1, boxRegion.Bottom + ScreenManager.Tab[3].Width - 1, ScreenManager.Tab[3].Width, boxRegion.Width), null, Color.White, -MathHelper.PiOver2, Vector2.Zero, SpriteEffects.None, 0);
            // Left and right edges are drawn unrotated, stretched to the panel height; the right
            // one is flipped to mirror the left.
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[3], new Rectangle(boxRegion.Left - ScreenManager.Tab[2].Width + 1, boxRegion.Top + 1, ScreenManager.Tab[3].Width, boxRegion.Height), Color.White);
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[3], new Rectangle(boxRegion.Right - 1, boxRegion.Top + 1, ScreenManager.Tab[3].Width, boxRegion.Height), null, Color.White, 0, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            // Same rotation as the bottom edge, but with the origin at Top + 1 the strip lies just
            // above the panel; the flip mirrors it to face the other way.
            ScreenManager.SpriteBatch.Draw(ScreenManager.Tab[3], new Rectangle(boxRegion.Left + 1, boxRegion.Top + 1, ScreenManager.Tab[3].Width, boxRegion.Width), null, Color.White, -MathHelper.PiOver2, Vector2.Zero, SpriteEffects.FlipHorizontally, 0);
            // Runs last so text and buttons are drawn over the panel.
            base.Draw2D();
        }


    }
}
