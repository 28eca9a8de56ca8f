using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using FenmeNia;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;
using FenmeNia.IO;
using FenmeNia.Graphics.UI;
using FenmeNia.ScreenSystem;
using MasterServerCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PlainSight;
using Xunit;

// Playing: a hosted match joined by a second game over loopback, and the purchase server through NetManager.
public class PlayTests : IDisposable
{
    static readonly FieldInfo g_netManager = typeof(NetManager).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static);
    readonly ScreenManager m_manager = MenuScreenTests.g_manager;
    // The program's clock runs on from test to test, as its network manager and screens do.
    static double m_time = 1;
    // The program's network manager, and the second game's that a test makes; each is the host or the guest.
    readonly NetManager m_program;
    NetManager m_second, m_host, m_guest;
    GameplayScreen m_hostScreen;
    GameScreen m_guestScreen;

    public PlayTests()
    {
        PSAchievement.LoadAchievements();
        InputState.LoadMappings();
        // As at a start without the sound banks, which are not built.
        Global.devData.soundEffects.active = Global.devData.music.active = false;
        m_program = NetManager.Instance;
    }

    GameplayScreen Guest { get { return (GameplayScreen)m_guestScreen; } }

    // One frame of one game: its network manager and screen are the program's current ones.
    void Frame(NetManager net, GameScreen screen)
    {
        g_netManager.SetValue(null, net);
        if (screen is GameplayScreen gameplay)
            CurrentGame.GameScreen = GameplayScreen.Instance = gameplay;
        ScreenManager.SetTime(m_time, 1.0 / 60.0);
        net.Heartbeat(m_time);
        screen.Update();
    }

    bool Run(Func<bool> done)
    {
        for (int i = 0; i < 3000 && !done(); i++, m_time += 1.0 / 60.0)
        {
            Frame(m_host, m_hostScreen);
            Frame(m_guest, m_guestScreen);
            Thread.Sleep(1);
        }
        return done();
    }

    // A Deathmatch on Arena with three bots, as the Host screen leaves it.
    GameplayScreen Host(NetManager net, string name)
    {
        PSNetGameInfo info = new PSNetGameInfo { ServerName = name + "'s Game", RuleSetType = (byte)RuleSetTypes.Deathmatch, MaxPlayers = 4, MaxScore = 15, MaxPowerups = 2, CurrentMapName = "Arena" };
        info.MapList.Add("Arena");
        g_netManager.SetValue(null, net);
        net.GameInfo = info;
        net.MaxBots = 3;
        net.StartingRoundTime = 5;
        net.LocalPlayerName = name;
        net.SetupHosting();
        GameplayScreen screen = GameplayScreen.Instance = new GameplayScreen();
        m_manager.AddScreen(screen);
        return screen;
    }

    // The program hosts; a second game joins it and takes the first bot's slot, seeing the host and the other bot.
    void JoinMatch()
    {
        m_hostScreen = Host(m_host = m_program, "Host");
        m_guest = m_second = new NetManager(true);
        m_guest.GameInfo.MaxPlayers = 4;
        m_guest.LocalPlayerName = "Guest";
        m_guest.HostEndPoint = new IPEndPoint(IPAddress.Parse(PSConstants.selfIP), m_host.Peer.Configuration.Port);
        g_netManager.SetValue(null, m_guest);
        m_manager.AddScreen(m_guestScreen = GameplayScreen.Instance = new GameplayScreen());
        Assert.True(Run(() => Guest.LocalPlayerIndex != 255 && Guest.Characters[2].IsActive));
    }

    // Once the guest sees itself waiting to spawn, Space asks the host for a spawn; the host's state brings it to life.
    void Spawn()
    {
        Assert.True(Run(() => Guest.LocalPlayer.IsDead));
        InputState.isInputAllowed = true;
        InputState.keyState = new KeyboardState(Keys.Space);
        Guest.HandleInput();
        InputState.keyState = new KeyboardState();
        Assert.True(Run(() => !Guest.LocalPlayer.IsDead && !m_hostScreen.Characters[1].IsDead));
    }

    // A second game on this machine hosts; the program's Join a game screen looks for LAN games.
    JoinGameScreen BrowseLan()
    {
        m_second = new NetManager(true);
        m_hostScreen = Host(m_host = m_second, "Other");
        // Held by its game, not the screen stack that the program's menus clear.
        m_manager.RemoveScreen(m_hostScreen, false);
        g_netManager.SetValue(null, m_guest = m_program);
        Global.devData.LANServers.active = true;
        Global.devData.firstGame = false;
        JoinGameScreen join = new JoinGameScreen();
        m_manager.AddScreen(m_guestScreen = join);
        return join;
    }

    public void Dispose()
    {
        if (m_second != null)
        {
            g_netManager.SetValue(null, m_second);
            m_second.Peer.Shutdown("done");
            m_manager.RemoveScreen(m_second == m_host ? m_hostScreen : m_guestScreen, false);
        }
        g_netManager.SetValue(null, m_program);
        if ((m_program == m_host ? m_hostScreen : m_guestScreen) is GameplayScreen screen)
            CurrentGame.GameScreen = GameplayScreen.Instance = screen;
        m_program.QuitGameConnection();
        m_manager.RemoveAllScreens(true);
        // The program's menus keep its network running, and read the left match's last messages.
        for (int i = 0; i < 3000 && m_program.Peer.Connections.Count > 0; i++, Thread.Sleep(1))
            m_program.Heartbeat(m_time += 1.0 / 60.0);
    }

    [Fact]
    public void ClientJoinsAHostedMatchAndSpawns()
    {
        JoinMatch();
        Assert.Equal(new object[] { (byte)1, "Host", "Guest", GameRoundStatus.InProgress },
            new object[] { Guest.LocalPlayerIndex, Guest.Characters[0].Name, m_hostScreen.Characters[1].Name, m_hostScreen.CurrentRoundStatus });
        Spawn();
    }

    [Fact]
    public void KickVoteWithoutAMajorityKeepsThePlayer()
    {
        JoinMatch();
        // Started on the host: the host says yes, the guest no.
        FieldInfo vote = typeof(NetManager).GetField("m_currentKickVote", BindingFlags.NonPublic | BindingFlags.Instance);
        Frame(m_host, m_hostScreen);
        m_host.SendChatString("/kick Guest");
        m_host.SendChatString("/y");
        Assert.Equal((byte)1, vote.GetValue(m_host));
        Frame(m_guest, m_guestScreen);
        m_guest.SendChatString("/n");
        Assert.True(Run(() => (byte)vote.GetValue(m_host) == 255));
        // Two seconds of both games read the host's answer; a kick would have taken the guest off its match screen.
        int frames = 0;
        Run(() => ++frames > 120);
        Assert.Contains(m_guestScreen, m_manager.Screens);
    }

    [Fact]
    public void PowerUpOnAGuestsRobotGivesItEnergy()
    {
        JoinMatch();
        Spawn();
        // Resting on the guest's robot, it is picked up by the host's rules.
        float energy = Guest.Client.Self.CurrentFrameState.UnbankedScore;
        Level.Instance.PowerUps[0].Reset(m_hostScreen.Characters[1].OuterCollisionSphere.actualState.Position, Vector3.Zero, 1, false);
        Assert.True(Run(() => Guest.Client.Self.CurrentFrameState.UnbankedScore == energy + 1));
    }

    [Fact]
    public void GuestDetonatesAndGetsItsDeathScreen()
    {
        JoinMatch();
        Spawn();
        // With energy to spare the guest detonates: the host ends the blast after its 90 ticks.
        m_hostScreen.Server.Players[1].SetUnbankedScore(5);
        Assert.True(Run(() => Guest.Client.Self.CurrentFrameState.UnbankedScore > 1));
        InputState.MousePositionLocked = true;
        InputState.keyState = new KeyboardState(Keys.E);
        Assert.True(Run(() => m_hostScreen.Server.Players[1].CurrentFrameState.IsActive(ActionStates.Detonate)));
        InputState.keyState = new KeyboardState();
        Assert.True(Run(() => Guest.LocalPlayer.IsDead && m_manager.Screens.Exists(s => s.GetType().Name == "DeathScreen")));
    }

    [Fact]
    public void JoiningAListedGameAfterHostingConnectsAsAClient()
    {
        // The program hosts a match and leaves it, as the pause menu's Leave game does.
        GameplayScreen hosted = Host(m_program, "Player");
        hosted.Quit(false);
        // The program's screen for its next game, made as the hosted one unloaded.
        GameplayScreen next = GameplayScreen.Instance;
        JoinGameScreen join = BrowseLan();
        ServerBrowserTab browser = (ServerBrowserTab)MenuScreenTests.Tab(join, 1);
        Assert.True(Run(() => browser.menuItems[5] is TableRowObject));
        GameplayScreen.Instance = next;
        MenuScreenTests.Click(join, browser.menuItems[5].Region.Center.ToVector2());
        MenuScreenTests.Click(join, browser.menuItems[browser.menuItems.Count - 2].Region.Center.ToVector2());
        Assert.Contains(m_guestScreen = next, m_manager.Screens);
        Assert.True(Run(() => m_hostScreen.Characters[1].Name == "Player" && Guest.LocalPlayerIndex == 1));
    }

    [Fact]
    public void PurchaseThroughNetManagerMarksThePerkOwned()
    {
        // The built purchase server under mono-service against the MariaDB database pstest, on its port (2000).
        string dir = Path.Combine(Path.GetTempPath(), "ps" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "PurchaseServer")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        File.WriteAllText(Path.Combine(dir, "psconfig.txt"), "port 2000\ndbhost 127.0.0.1\ndbname pstest\ndbuser pstest\ndbpasswd pstest\nmaxcurrencychange 100\n");
        ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -l:ps.lock PurchaseServer.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
        psi.Environment["MONO_IOMAP"] = "all";
        Process server = Process.Start(psi);
        object previous = g_netManager.GetValue(null);
        try
        {
            // Up once its port is taken.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
                try { new UdpClient(new IPEndPoint(IPAddress.Parse(PSConstants.purchaseIP), 2000)).Close(); } catch (SocketException) { break; }
            NetManager net = new NetManager(false);
            g_netManager.SetValue(null, net);
            net.LocalPlayerName = "p" + Guid.NewGuid().ToString("N").Substring(0, 15);
            Func<Func<bool>, bool> wait = done =>
            {
                for (int i = 0; i < 300 && !done(); i++)
                {
                    net.Heartbeat(0);
                    Thread.Sleep(10);
                }
                return done();
            };
            // An unknown player gets an account (told it has none, the game asks for one). The stars of a match
            // count once it exists: they are sent again while the balance read back after them shows none.
            net.UserExistsRequest();
            for (int i = 0; i < 20 && net.m_playerCurrency != 60; i++)
            {
                net.m_playerCurrency = -1;
                net.UpdatePurchaseCurrency(60);
                net.GetPurchaseCurrency();
                Assert.True(wait(() => net.m_playerCurrency >= 0));
            }
            Assert.Equal(60, net.m_playerCurrency);
            // Stealth is line 3 of pspurchaselist.txt (50 stars): its bit is set and the stars are spent.
            net.PurchaseRequest("Stealth");
            net.GetPurchaseStatus();
            net.GetPurchaseCurrency();
            Assert.True(wait(() => (net.m_purchasedPerks & (1ul << 3)) != 0 && net.m_playerCurrency == 10));
            net.Peer.Shutdown("done");
        }
        finally
        {
            g_netManager.SetValue(null, previous);
            Process.Start("kill", "-TERM " + server.Id).WaitForExit();
            if (!server.WaitForExit(10000))
                server.Kill(true);
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void AnAttackOnAnUnshieldedRobotAbsorbsItsEnergy()
    {
        // The host's rules without a window, as GameTests sets them up; two robots side by side.
        IPSGameScreen screen = (IPSGameScreen)typeof(GameTests).GetMethod("Host", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { 2 });
        screen.LocalPlayerIndex = 255;
        Global.devData = Global.devData ?? new DevData();
        Global.devData.soundEffects.active = false;
        Level.Instance = new Level { MeshPartOctree = new MeshPartOctree(new MeshPartEntity[0]), PowerUps = new GameObject[0] };
        screen.GetType().GetProperty("RuleSet").SetValue(screen, new DeathmatchRuleSet());
        foreach (PSServerCharacter robot in screen.Server.Players)
        {
            robot.Character.IsActive = true;
            robot.Character.OuterCollisionSphere = new CollisionSphere(1, Matrix.CreateTranslation(robot.PlayerIndex, 0, 0));
            typeof(PSCharacter).GetField("squaredCombatRadius", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(robot.Character, 4f);
            robot.StateStack.PeekState().Actions = ActionStates.None;
            robot.StateStack.PeekState().UnbankedScore = robot.CurrentFrameState.UnbankedScore = 5;
        }
        PSCharacterState attack = screen.Server.Players[0].StateStack.PeekState();
        attack.LockTarget = 1;
        attack.Actions = ActionStates.Attack;

        CombatSystem.TestCombatCollisions(screen.Server.Players);
        Assert.Equal(3f, screen.Server.Players[1].StateStack.PeekState().UnbankedScore);
    }
}
