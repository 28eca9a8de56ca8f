using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using MessageBox = FenmeNia.ScreenSystem.MessageBox;
using PlainSight;
using Xunit;

// The screens before a match, run frame by frame on the menu tests' hidden device, against the master,
// message-of-the-day and account stand-in listening on the game's service addresses (services.txt).
public class FrontEndTests : IDisposable
{
    static readonly ScreenManager g_manager = MenuScreenTests.g_manager;

    // The stand-in with one account, a message of the day in two languages and the client version it asks for.
    static MasterStandIn StandIn(string version = "1.2.0.0")
    {
        return new MasterStandIn("master: 127.0.0.3 14343\nmotd: 127.0.0.4 24818\naccount: 127.0.0.5 24817\n" +
            "version: " + version + "\nupdate: rsync://127.0.0.3/pub/ secret\nroles: player\n",
            "tester secret player\n", "E: Hello from the test\nG: Hallo vom Test\n");
    }

    public FrontEndTests()
    {
        Setup();
    }

    public void Dispose()
    {
        NetManager.Instance.DisconnectFromMasterServer();
        TearDown();
    }

    // A program's start, without screens: a network manager of its own (the one other tests leave may still be
    // hosting) and the achievements' bridge; the sound banks (not built) off.
    internal static void Setup()
    {
        g_manager.RemoveAllScreens(true);
        NetManager.Instance.HardExit();
        NetManager.SetupFixedNetManager();
        PSAchievement.LoadAchievements();
        Global.devData.soundEffects.active = Global.devData.music.active = false;
    }

    internal static void TearDown()
    {
        g_manager.RemoveAllScreens(true);
    }

    // The game's screens that are not public.
    internal static GameScreen Screen(string name)
    {
        return (GameScreen)Activator.CreateInstance(typeof(EULA).Assembly.GetType("PlainSight." + name), true);
    }

    internal static GameScreen Top { get { return g_manager.Screens[g_manager.Screens.Count - 1]; } }

    internal static string Message(GameScreen screen)
    {
        return screen is MessageBox ? (string)typeof(MessageBox).GetField("m_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen) : null;
    }

    // One frame of the program: its clock, the network manager's heartbeat, then the screens' input and update.
    // A click is a left button released at that point on this frame; a key is held on this frame only.
    internal static void Frame(Vector2? click = null, Keys key = Keys.None)
    {
        InputState.isInputAllowed = true;
        InputState.oldkeyState = InputState.keyState;
        InputState.keyState = key == Keys.None ? new KeyboardState() : new KeyboardState(key);
        InputState.mousePos = click ?? InputState.mousePos;
        Point at = InputState.mousePos.ToPoint();
        InputState.oldMouseButtonState = new MouseState(at.X, at.Y, 0, click == null ? ButtonState.Released : ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        InputState.mouseButtonState = new MouseState(at.X, at.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        ScreenManager.SetTime(ScreenManager.TotalTime + 1.0 / 60.0, 1.0 / 60.0);
        NetManager.Instance.Heartbeat(ScreenManager.TotalTime);
        g_manager.Update(new GameTime());
        Thread.Sleep(1);
    }

    internal static void Click(UIObject item)
    {
        Frame(item.Region.Center.ToVector2());
    }

    static void Type(string letters)
    {
        foreach (char c in letters.ToUpperInvariant())
        {
            Frame(null, Keys.A + (c - 'A'));
            Frame();
        }
    }

    internal static bool Until(Func<bool> done)
    {
        for (Stopwatch watch = Stopwatch.StartNew(); !done(); Frame())
            if (watch.ElapsedMilliseconds > 5000)
                return false;
        return true;
    }

    // A returning player's start: the background and the splash, then the login screen with the remembered name
    // (and no remembered password, no display name of its own). Its items: name, password, remember, Login, Quit, Register, ...
    static LoginScreen Login()
    {
        Global.devData.username.heldString = "tester";
        Global.devData.displayName.heldString = "";
        Global.devData.autoLogin.active = false;
        g_manager.AddScreen(Screen("BackgroundScreen"));
        g_manager.AddScreen(new SplashScreen());
        Assert.True(Until(() => Top is LoginScreen));
        return (LoginScreen)Top;
    }

    [Fact]
    public void AWrongPasswordFailsAndTheRightOneReachesTheMainMenu()
    {
        using (StandIn())
        {
            LoginScreen login = Login();
            Type("wrong");
            Click(login.menuItems[3]);
            Assert.True(Until(() => Message(Top) == Global.m_UIText["LoginFailed"]));
            // Escape closes the message; the password box has the focus again.
            Frame(null, Keys.Escape);
            Type("secret");
            Click(login.menuItems[3]);
            Assert.True(Until(() => Top is MainMenuScreen));
            Assert.Equal("tester", NetManager.Instance.LocalPlayerName);
        }
    }

    [Fact]
    public void RegisteringRefusesTheSerial()
    {
        using (StandIn())
        {
            Click(Login().menuItems[5]);
            RegisterScreen register = Assert.IsType<RegisterScreen>(Top);
            // The serial box, its sixteen letters typed without spaces, and OK.
            Click(register.menuItems[7]);
            Type("ABCDEFGHJKLMNPQR");
            Click(register.menuItems[8]);
            Assert.True(Until(() => Message(Top) == new BEText("register.txt")["INV_AUTH"]));
            Assert.Contains(register, g_manager.Screens);
        }
    }

    [Fact]
    public void MessageOfTheDayComesInTheGamesLanguage()
    {
        using (StandIn())
        {
            Global.devData.language = "G";
            NetManager.Instance.GetMessageOfTheDay();
            Assert.True(Until(() => NetManager.Instance.MessageOfTheDay == "Hallo vom Test"));
        }
    }

    [Fact]
    public void AnOutOfDateClientIsSentToTheUpdater()
    {
        using (StandIn("1.3.0.0"))
        {
            LoginScreen login = Login();
            Type("secret");
            Click(login.menuItems[3]);
            Assert.True(Until(() => Top is UpdaterScreen));
            Assert.Equal("rsync://127.0.0.3/pub/ secret", NetManager.Instance.MasterClient.m_versionResponse);
        }
    }
}
