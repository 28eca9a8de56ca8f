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
using FenmeNia.ScreenSystem;
using MasterServerCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PlainSight;
using Xunit;

// Playing: a hosted match joined by a second game over loopback, and the purchase server through NetManager.
public class PlayTests
{
    static readonly FieldInfo g_netManager = typeof(NetManager).GetField("m_instance", BindingFlags.NonPublic | BindingFlags.Static);
    double m_time = 1;

    // The menu tests' hidden device and screen manager, with the game's content beside the tests.
    static ScreenManager Manager()
    {
        return (ScreenManager)typeof(MenuScreenTests).GetField("g_manager", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
    }

    // One frame of one game: its network manager and screen are the program's current ones.
    void Frame(NetManager net, GameplayScreen screen)
    {
        g_netManager.SetValue(null, net);
        CurrentGame.GameScreen = GameplayScreen.Instance = screen;
        ScreenManager.SetTime(m_time, 1.0 / 60.0);
        net.Heartbeat(m_time);
        screen.Update();
    }

    bool Run(NetManager host, GameplayScreen hostScreen, NetManager guestNet, GameplayScreen guest, Func<bool> done)
    {
        for (int i = 0; i < 3000 && !done(); i++, m_time += 1.0 / 60.0)
        {
            Frame(host, hostScreen);
            Frame(guestNet, guest);
            Thread.Sleep(1);
        }
        return done();
    }

    [Fact]
    public void ClientJoinsAHostedMatchAndSpawns()
    {
        ScreenManager manager = Manager();
        PSAchievement.LoadAchievements();
        InputState.LoadMappings();
        // As at a start without the sound banks, which are not built.
        Global.devData.soundEffects.active = Global.devData.music.active = false;
        NetManager host = NetManager.Instance;
        PSNetGameInfo info = new PSNetGameInfo { ServerName = "Host's Game", RuleSetType = (byte)RuleSetTypes.Deathmatch, MaxPlayers = 4, MaxScore = 15, MaxPowerups = 2, CurrentMapName = "Arena" };
        info.MapList.Add("Arena");
        host.GameInfo = info;
        host.MaxBots = 3;
        host.StartingRoundTime = 5;
        host.LocalPlayerName = "Host";
        host.SetupHosting();
        GameplayScreen hostScreen = GameplayScreen.Instance = new GameplayScreen();
        manager.AddScreen(hostScreen);

        NetManager guestNet = new NetManager(true);
        guestNet.GameInfo.MaxPlayers = 4;
        guestNet.LocalPlayerName = "Guest";
        guestNet.HostEndPoint = new IPEndPoint(IPAddress.Loopback, host.Peer.Configuration.Port);
        g_netManager.SetValue(null, guestNet);
        GameplayScreen guest = GameplayScreen.Instance = new GameplayScreen();
        manager.AddScreen(guest);
        try
        {
            // The initial state: the guest takes the first bot's slot and sees the host and the other bot.
            Assert.True(Run(host, hostScreen, guestNet, guest, () => guest.LocalPlayerIndex != 255 && guest.Characters[2].IsActive));
            Assert.Equal(new object[] { (byte)1, "Host", "Guest", GameRoundStatus.InProgress },
                new object[] { guest.LocalPlayerIndex, guest.Characters[0].Name, hostScreen.Characters[1].Name, hostScreen.CurrentRoundStatus });

            // Space asks the host for a spawn; the host's state brings the guest to life.
            InputState.isInputAllowed = true;
            InputState.keyState = new KeyboardState(Keys.Space);
            guest.HandleInput();
            InputState.keyState = new KeyboardState();
            Assert.True(Run(host, hostScreen, guestNet, guest, () => !guest.LocalPlayer.IsDead && !hostScreen.Characters[1].IsDead));

            // A kick vote started on the host: the host says yes, the guest no; without a majority the guest stays.
            FieldInfo vote = typeof(NetManager).GetField("m_currentKickVote", BindingFlags.NonPublic | BindingFlags.Instance);
            Frame(host, hostScreen);
            host.SendChatString("/kick Guest");
            host.SendChatString("/y");
            Assert.Equal((byte)1, vote.GetValue(host));
            Frame(guestNet, guest);
            guestNet.SendChatString("/n");
            Assert.True(Run(host, hostScreen, guestNet, guest, () => (byte)vote.GetValue(host) == 255));
            Assert.NotNull(hostScreen.Server.Players[1].Connection);

            // A power-up resting on the guest's robot is picked up by the host's rules: the guest gains a point of energy.
            float energy = guest.Client.Self.CurrentFrameState.UnbankedScore;
            Level.Instance.PowerUps[0].Reset(hostScreen.Characters[1].OuterCollisionSphere.actualState.Position, Vector3.Zero, 1, false);
            Assert.True(Run(host, hostScreen, guestNet, guest, () => guest.Client.Self.CurrentFrameState.UnbankedScore == energy + 1));

            // With energy to spare the guest detonates: the host ends the blast after its 90 ticks and the guest's death screen comes up.
            hostScreen.Server.Players[1].SetUnbankedScore(5);
            Assert.True(Run(host, hostScreen, guestNet, guest, () => guest.Client.Self.CurrentFrameState.UnbankedScore > 1));
            InputState.MousePositionLocked = true;
            InputState.keyState = new KeyboardState(Keys.E);
            Assert.True(Run(host, hostScreen, guestNet, guest, () => hostScreen.Server.Players[1].CurrentFrameState.IsActive(ActionStates.Detonate)));
            InputState.keyState = new KeyboardState();
            Assert.True(Run(host, hostScreen, guestNet, guest, () => guest.LocalPlayer.IsDead && manager.Screens.Exists(s => s.GetType().Name == "DeathScreen")));
        }
        finally
        {
            g_netManager.SetValue(null, guestNet);
            guestNet.Peer.Shutdown("done");
            manager.RemoveScreen(guest, false);
            g_netManager.SetValue(null, host);
            CurrentGame.GameScreen = GameplayScreen.Instance = hostScreen;
            host.QuitGameConnection();
            manager.RemoveScreen(hostScreen, true);
        }
    }

    [Fact]
    public void PurchaseThroughNetManagerMarksThePerkOwned()
    {
        // The built purchase server under mono-service against the MariaDB database pstest, on a free port.
        string dir = Path.Combine(Path.GetTempPath(), "ps" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "PurchaseServer")))
            File.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        int port;
        using (UdpClient probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            port = ((IPEndPoint)probe.Client.LocalEndPoint).Port;
        File.WriteAllText(Path.Combine(dir, "psconfig.txt"), "port " + port + "\ndbhost 127.0.0.1\ndbname pstest\ndbuser pstest\ndbpasswd pstest\nmaxcurrencychange 100\n");
        ProcessStartInfo psi = new ProcessStartInfo("mono-service", "--no-daemon -l:ps.lock PurchaseServer.exe") { WorkingDirectory = dir, RedirectStandardOutput = true };
        psi.Environment["MONO_IOMAP"] = "all";
        Process server = Process.Start(psi);
        object previous = g_netManager.GetValue(null);
        try
        {
            // Up once its port is taken.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
                try { new UdpClient(new IPEndPoint(IPAddress.Loopback, port)).Close(); } catch (SocketException) { break; }
            PSConstants.selfIP = PSConstants.purchaseIP = "127.0.0.1";
            NetManager net = new NetManager(false);
            typeof(NetManager).GetField("m_purchaseEndPoint", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(net, new IPEndPoint(IPAddress.Loopback, port));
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
            // An unknown player gets an account; the stars of a match are sent and the balance read back.
            net.UserExistsRequest();
            wait(() => false);
            net.UpdatePurchaseCurrency(60);
            Assert.True(wait(() => net.m_playerCurrency == 60));
            // Stealth is line 3 of pspurchaselist.txt (50 stars): its bit is set and the stars are spent.
            net.PurchaseRequest("Stealth");
            wait(() => false);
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
