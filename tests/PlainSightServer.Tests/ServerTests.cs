using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using FenmeNia;
using FenmeNia.Entities.GameEntities;
using FenmeNia.ScreenSystem;
using Lidgren.Network;
using MasterServerClient;
using MasterServerCommon;
using PlainSight;
using PlainSightServer;
using Xunit;

public class ServerTests
{
    // This project's own stand-in addresses: master, message of the day, account (no purchase server is run).
    const string c_services = "masterip:127.0.0.43\nmotdip:127.0.0.44\naccountip:127.0.0.45\npurchaseip:127.0.0.1\n";

    /// <summary>
    /// Each config test gets its settings from exactly these lines, one per file line, in a fresh
    /// temp file.
    /// </summary>
    static DedicatedConfig Read(params string[] lines)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return DedicatedConfig.Read(path);
    }

    [Fact]
    public void ConfigReadsEachKey()
    {
        // A comment line and a blank line sit among the keys, and map appears twice to show that
        // repeated map keys add to MapList in order.
        DedicatedConfig c = Read("// comment", "", "appidentifier:ps", "hostip:127.0.0.11", "hostport:25000",
            "servername:Loop", "adminpassword:pw", "map:Arena", "map:Spire", "teamplay:true", "teams:2",
            "maxpowerups:4", "maxplayers:10", "bots:3", "botdifficulty:hard", "maxenergy:30", "onehitkill:false",
            "roundlength:5", "ruleset:CTF");
        // The expected values show the conversions: "hard" becomes byte 2, bots becomes
        // MinPlayers, maxenergy becomes MaxScore as uint 30, and "CTF" becomes the CTF rule set.
        Assert.Equal(new object[] { "ps", "127.0.0.11", 25000, "Loop", "pw", true, (byte)2, (byte)4, (byte)10, (byte)3, (byte)2, 30u, false, 5, (byte)RuleSetTypes.CTF },
            new object[] { c.AppIdentifier, c.HostIP, c.HostPort, c.ServerName, c.AdminPassword, c.TeamPlay, c.TeamCount, c.MaxPowerups, c.MaxPlayers, c.MinPlayers, c.BotDifficulty, c.MaxScore, c.OneHitKill, c.RoundLength, c.RuleSet });
        Assert.Equal(new[] { "Arena", "Spire" }, c.MapList);
        // An unknown rule-set name falls back to Deathmatch.
        Assert.Equal((byte)RuleSetTypes.Deathmatch, Read("ruleset:XX").RuleSet);
    }

    [Fact]
    public void ConfigCapsBots()
    {
        // With maxplayers 12 and no bots key MinPlayers comes out as 6; with 9 bots asked for and
        // 4 players it comes out as 4.
        Assert.Equal(6, Read("maxplayers:12").MinPlayers);
        Assert.Equal(4, Read("maxplayers:4", "minplayers:9").MinPlayers);
        // A missing file yields null instead of throwing.
        Assert.Null(DedicatedConfig.Read("missing.txt"));
    }

    // The dedicated server's start on Cube Root with six slots, after its settings: the rule set and its bots.
    static DedicatedServer Load(RuleSetTypes ruleSet, byte bots)
    {
        // Relative content paths resolve from the test output folder, and a new DevData keeps
        // earlier tests' settings out.
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Global.devData = new DevData();
        // The services file starts with this process's own address line, followed by the shared
        // c_services lines.
        string services = Path.Combine(Directory.CreateTempSubdirectory().FullName, "services.txt");
        File.WriteAllText(services, "selfip:127.0.0.42\n" + c_services);
        PSConstants.ReadServiceAddresses(services);
        PSNetGameInfo info = new PSNetGameInfo();
        info.MaxPlayers = 6;
        info.MaxPowerups = 3;
        info.MapList = new List<string> { "Cube Root" };
        info.RuleSetType = (byte)ruleSet;
        NetManager.Instance.GameInfo = info;
        // All of these singleton fields are set before the server is constructed and loaded; the
        // test then reads the results back through NetManager.Instance.GameInfo.
        NetManager.Instance.MaxBots = bots;
        NetManager.Instance.ActiveCharacters = 0;
        DedicatedServer server = new DedicatedServer();
        server.LoadContent();
        return server;
    }

    [Fact]
    public void LoadContentBuildsLevelAndBots()
    {
        DedicatedServer server = Load(RuleSetTypes.Deathmatch, 2);
        PSNetGameInfo info = NetManager.Instance.GameInfo;
        Assert.Equal("Cube Root", info.CurrentMapName);
        // Three power-ups follow from MaxPowerups 3, and six characters from MaxPlayers 6.
        Assert.Equal(3, Level.Instance.PowerUps.Length);
        Assert.Equal(6, server.Characters.Length);
        Assert.IsType<DeathmatchRuleSet>(server.RuleSet);
        // Only the first two slots (MaxBots 2) hold a server player with a character that is not
        // player-controlled; for every later slot the check must be false.
        for (int i = 0; i < 6; i++)
            Assert.Equal(i < 2, server.Server.Players[i] != null && !server.Characters[i].IsPlayerControlled);

        // the program's 60 Hz loop: after the respawn delay the bots are alive, their characters where the server has them
        for (int n = 0; n <= 300; n++)
        {
            // n from 0 to 300 gives five seconds of game time at 60 Hz, with the screen clock set
            // before each server update.
            ScreenManager.SetTime(n / 60.0, 1.0 / 60.0);
            server.Update(n / 60.0);
        }
        for (int i = 0; i < 2; i++)
        {
            // After those five seconds each bot's server state is no longer Dead, and its
            // character sits at the server player's position.
            Assert.False(server.Server.Players[i].CurrentFrameState.IsActive(ActionStates.Dead));
            Assert.Equal(server.Server.Players[i].CurrentFrameState.Position, server.Characters[i].actualState.Position);
        }
    }

    [Fact]
    public void ALoneNinjaDetonatesWithNoBotzillaInTheGame()
    {
        // One bot alone: no one is promoted to the red team, and its detonation ends as any other.
        DedicatedServer server = Load(RuleSetTypes.RedVersusBlues, 1);
        // With a single bot team 1 stays empty, and ExplosionCompleted on that bot leaves it Dead.
        Assert.Empty(server.RuleSet.Teams[1].TeamMembers);
        server.RuleSet.ExplosionCompleted(server.Server.Players[0]);
        Assert.True(server.Server.Players[0].CurrentFrameState.IsActive(ActionStates.Dead));
    }

    [Fact]
    public void DedicatedServerSignsInAndItsGameIsListed()
    {
        MasterStandIn master = new MasterStandIn("master: 127.0.0.43 14343\nmotd: 127.0.0.44 24818\naccount: 127.0.0.45 24817\nversion: 1.2.0.0\nroles: player server\n",
            "dedicatedserver MASTER_SERVER_PASSWORD_PLACEHOLDER server\nbrowser pw player\n", "E: hello\n");

        // the server's output folder, copied (its platform libraries linked), with this test's settings
        string built = AppContext.BaseDirectory.Replace(Path.Combine("tests", "PlainSightServer.Tests"), "004_PlainSightServer");
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories))
        {
            string relative = Path.GetRelativePath(built, file);
            // Everything except the runtimes folder is copied file by file with its subfolders
            // recreated; runtimes is linked instead.
            if (relative.StartsWith("runtimes"))
                continue;
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(dir, relative)));
            File.Copy(file, Path.Combine(dir, relative));
        }
        Directory.CreateSymbolicLink(Path.Combine(dir, "runtimes"), Path.Combine(built, "runtimes"));
        // The copy gets its own services.txt and dediconfig.txt; the listing checked below (name,
        // map, six players, host endpoint) comes from this config.
        File.WriteAllText(Path.Combine(dir, "services.txt"), c_services);
        File.WriteAllText(Path.Combine(dir, "dediconfig.txt"), "hostip:127.0.0.41\nhostport:24816\nservername:Job Test\nmap:Spire\nmaxplayers:6\nbots:2\n");

        StringBuilder output = new StringBuilder();
        Process server = null;
        // The browser peer uses the game's application identifier and accepts unconnected data,
        // which is the only message type the poll loop passes on.
        NetPeer peer = new NetPeer(new NetConfiguration("Plain Sight Game"));
        peer.SetMessageTypeEnabled(NetMessageType.UnconnectedData, true);
        PlainSightNetMasterClient browser = new PlainSightNetMasterClient(peer, null);
        try
        {
            // Output and error go into one buffer under a lock, since the two events can fire on
            // different threads; the buffer is shown if no game is found.
            server = Process.Start(new ProcessStartInfo("dotnet", "PlainSightServer.dll") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true });
            server.OutputDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.ErrorDataReceived += (s, e) => { lock (output) output.AppendLine(e.Data); };
            server.BeginOutputReadLine();
            server.BeginErrorReadLine();

            // the game's own browser client (from this test's selfip: the server reads anything from 127.0.0.1 as the purchase
            // server's) asks the master for its list until the server's game is in it and answers pings
            peer.Start(IPAddress.Parse("127.0.0.42"));
            browser.Connect(new List<IPEndPoint> { new IPEndPoint(IPAddress.Parse("127.0.0.43"), 14343) }, "browser", "pw", "1.2.0.0");
            NetBuffer buffer = peer.CreateBuffer();
            PSNetGameInfo game = null;
            long nextFetch = 0;
            // Polls every 5 ms for up to 30 seconds, stopping early if the server process exits;
            // each pass drains incoming messages, heartbeats, and asks again for the master list
            // at most every 500 ms once connected.
            for (Stopwatch watch = Stopwatch.StartNew(); game == null && !server.HasExited && watch.ElapsedMilliseconds < 30000; Thread.Sleep(5))
            {
                while (peer.ReadMessage(buffer, out NetMessageType type, out NetConnection conn, out IPEndPoint ep))
                    if (type == NetMessageType.UnconnectedData)
                        browser.HandleMessage(buffer, ep);
                browser.Heartbeat();
                if (browser.IsConnected && watch.ElapsedMilliseconds >= nextFetch)
                {
                    browser.FetchMasterList();
                    nextFetch = watch.ElapsedMilliseconds + 500;
                }
                // A game counts as found only once its ping status is Improving, that is, it was
                // listed and has answered a ping.
                game = browser.Games.Find(g => g.PingStatus == NetGamePingStatus.Improving);
            }
            lock (output)
                Assert.True(game != null, "no listed game; server output:\n" + output);
            Assert.Equal(new object[] { "Job Test", "Spire", (byte)6, true, new IPEndPoint(IPAddress.Parse("127.0.0.41"), 24816) },
                new object[] { game.ServerName, game.CurrentMapName, game.MaxPlayers, game.IsDedicated, game.RemoteEndpoint });
        }
        finally
        {
            server?.Kill(true);
            server?.WaitForExit(5000);
            Directory.Delete(dir, true);
            browser.Disconnect();
            peer.Shutdown("done");
            master.Dispose();
        }
    }
}
