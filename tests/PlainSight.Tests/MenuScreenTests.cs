using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FenmeNia;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using MasterServerCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using PlainSight;
using Xunit;

// The tests share the game's static settings and network manager.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// The menu screens on a hidden device with the game's built fonts and UI textures, driven by mouse clicks.
public class MenuScreenTests
{
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    internal static readonly ScreenManager g_manager = CreateManager();

    // What Program.Main does first: the service addresses come from services.txt before any test makes a NetManager.
    // Without the file the game would use its outside addresses, so the tests stop there.
    [ModuleInitializer]
    internal static void ReadServiceAddresses()
    {
        string services = Path.Combine(AppContext.BaseDirectory, "services.txt");
        if (!File.Exists(services))
            throw new FileNotFoundException("The game's services.txt is not in the test output.", services);
        PSConstants.ReadServiceAddresses(services);
    }

    public MenuScreenTests()
    {
        Assert.NotNull(g_manager);
    }

    static ScreenManager CreateManager()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        DirectoryInfo output = new DirectoryInfo(AppContext.BaseDirectory);
        string root = output.FullName;
        while (!File.Exists(Path.Combine(root, "dotnet-tools.json")))
            root = Path.GetDirectoryName(root);
        // The content build writes into the game's own output folder.
        string content = Path.Combine(root, "007_PlainSight", "bin", output.Parent.Name, output.Name, "Content");
        foreach (string file in Directory.GetFiles(content, "*.xnb", SearchOption.AllDirectories))
        {
            string copy = Path.Combine("Content", Path.GetRelativePath(content, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy, true);
        }
        setenv("SDL_VIDEODRIVER", "offscreen", 1);
        Global.devData = new DevData();
        Global.displayModes.Add(Global.devData.currentResolution);
        Game game = new Game();
        ((IGraphicsDeviceManager)new GraphicsDeviceManager(game)).CreateDevice();
        ScreenManager manager = new ScreenManager(game);
        manager.Initialize();
        return manager;
    }

    class Options : OptionsScreen
    {
        public Options() : base(true) { }
        public Rectangle TabRegion { get { return m_region; } }
    }

    class CreateGame : CreateGameScreen
    {
        public Rectangle TabRegion { get { return m_region; } }
    }

    internal static void Click(GameScreen screen, Vector2 at)
    {
        InputState.mousePos = at;
        InputState.oldMouseButtonState = new MouseState((int)at.X, (int)at.Y, 0, ButtonState.Pressed, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        InputState.mouseButtonState = new MouseState((int)at.X, (int)at.Y, 0, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released);
        screen.HandleInput();
    }

    // A tab of a tabbed menu screen, in the order the screen adds them.
    internal static TabScreen Tab(TabMenuScreen screen, int index)
    {
        object tab = ((IList)typeof(TabMenuScreen).GetField("m_tabs", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(screen))[index];
        return (TabScreen)tab.GetType().GetField("screen").GetValue(tab);
    }

    [Fact]
    public void OptionsSaveWritesTheChangedSettings()
    {
        Global.devData.bloom.active = true;
        Options options = new Options();
        g_manager.AddScreen(options);
        // The graphics tab's bloom toggle (second row), then Save.
        Click(options, new Vector2(options.TabRegion.Left + 12, options.TabRegion.Top + 42 + ScreenManager.TextFont.LineSpacing));
        Click(options, options.menuItems[3].Region.Center.ToVector2());

        Assert.DoesNotContain(options, g_manager.Screens);
        using (BinaryReader reader = new BinaryReader(File.OpenRead("Content/UserSettings.bin")))
            Assert.False(DevData.LoadFromFile(reader).bloom.active);
    }

    [Fact]
    public void CreateGameFillsGameInfoFromTheChosenOptions()
    {
        Global.devData.ruleSet.value = 4;
        Global.devData.maxPlayers.value = 6;
        Global.devData.numberOfTeams.value = 3;
        Global.devData.numberOfBots.value = 8;
        Global.devData.maxUnbankedScore.value = 30;
        Global.devData.roundLength.value = 20;
        NetManager.Instance.LocalPlayerName = "Host";
        CreateGame create = new CreateGame();
        g_manager.AddScreen(create);
        // The first map offered for Capture The Flag.
        Click(create, new Vector2(create.TabRegion.Left + 27, create.TabRegion.Top + 52));
        create.SetupGame();

        PSNetGameInfo info = NetManager.Instance.GameInfo;
        Assert.Equal(new object[] { (byte)RuleSetTypes.CTF, true, (byte)2, (byte)6, (byte)6, 30u, "Escape", "Host's Game", 20 },
            new object[] { info.RuleSetType, info.TeamPlay, info.NumberOfTeams, info.MaxPlayers, info.MaxBots, info.MaxScore, info.CurrentMapName, info.ServerName, NetManager.Instance.StartingRoundTime });
        Assert.True(NetManager.Instance.IsHosting);
        g_manager.RemoveScreen(create, true);
    }

    [Fact]
    public void AGamesPasswordIsKeptOnlyWhileProtectionIsOn()
    {
        CreateGame create = new CreateGame();
        g_manager.AddScreen(create);
        // The first map offered, then the Advanced Options page.
        Click(create, new Vector2(create.TabRegion.Left + 27, create.TabRegion.Top + 52));
        Click(create, create.menuItems[1].Region.Center.ToVector2());
        TabScreen advanced = Tab(create, 1);
        // The password toggle and its entry, on the second row, then type the password.
        Click(advanced, advanced.menuItems[2].Region.Center.ToVector2());
        Click(advanced, advanced.menuItems[3].Region.Center.ToVector2());
        InputState.oldMouseButtonState = InputState.mouseButtonState;
        InputState.isInputAllowed = true;
        InputState.oldkeyState = new KeyboardState();
        InputState.keyState = new KeyboardState(Keys.Z);
        advanced.HandleInput();
        InputState.keyState = InputState.oldkeyState;
        create.SetupGame();
        Assert.Equal("z", NetManager.Instance.GameInfo.Password);

        // Protection off again: the typed password is not used.
        Click(advanced, advanced.menuItems[2].Region.Center.ToVector2());
        create.SetupGame();
        Assert.Equal("", NetManager.Instance.GameInfo.Password);
        g_manager.RemoveScreen(create, true);
    }
}
