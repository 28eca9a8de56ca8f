using System;
using System.Collections.Generic;
using System.IO;
using FenmeNia;
using FenmeNia.Entities.GameEntities;
using MasterServerCommon;
using PlainSight;
using PlainSightServer;
using Xunit;

public class ServerTests
{
    static DedicatedConfig Read(params string[] lines)
    {
        string path = Path.GetTempFileName();
        File.WriteAllLines(path, lines);
        return DedicatedConfig.Read(path);
    }

    [Fact]
    public void ConfigReadsEachKey()
    {
        DedicatedConfig c = Read("// comment", "", "appidentifier:ps", "hostip:127.0.0.11", "hostport:25000",
            "servername:Loop", "adminpassword:pw", "map:Arena", "map:Spire", "teamplay:true", "teams:2",
            "maxpowerups:4", "maxplayers:10", "bots:3", "botdifficulty:hard", "maxenergy:30", "onehitkill:false",
            "roundlength:5", "ruleset:CTF");
        Assert.Equal(new object[] { "ps", "127.0.0.11", 25000, "Loop", "pw", true, (byte)2, (byte)4, (byte)10, (byte)3, (byte)2, 30u, false, 5, (byte)RuleSetTypes.CTF },
            new object[] { c.AppIdentifier, c.HostIP, c.HostPort, c.ServerName, c.AdminPassword, c.TeamPlay, c.TeamCount, c.MaxPowerups, c.MaxPlayers, c.MinPlayers, c.BotDifficulty, c.MaxScore, c.OneHitKill, c.RoundLength, c.RuleSet });
        Assert.Equal(new[] { "Arena", "Spire" }, c.MapList);
        Assert.Equal((byte)RuleSetTypes.Deathmatch, Read("ruleset:XX").RuleSet);
    }

    [Fact]
    public void ConfigCapsBots()
    {
        Assert.Equal(6, Read("maxplayers:12").MinPlayers);
        Assert.Equal(4, Read("maxplayers:4", "minplayers:9").MinPlayers);
        Assert.Null(DedicatedConfig.Read("missing.txt"));
    }

    [Fact]
    public void LoadContentBuildsLevelAndBots()
    {
        Directory.SetCurrentDirectory(AppContext.BaseDirectory);
        Global.devData = new DevData();
        PSConstants.selfIP = "127.0.0.12";
        PSNetGameInfo info = new PSNetGameInfo();
        info.MaxPlayers = 6;
        info.MaxPowerups = 3;
        info.MapList = new List<string> { "Cube Root" };
        info.RuleSetType = (byte)RuleSetTypes.Deathmatch;
        NetManager.Instance.GameInfo = info;
        NetManager.Instance.MaxBots = 2;
        DedicatedServer server = new DedicatedServer();
        server.LoadContent();
        Assert.Equal("Cube Root", info.CurrentMapName);
        Assert.Equal(3, Level.Instance.PowerUps.Length);
        Assert.Equal(6, server.Characters.Length);
        Assert.IsType<DeathmatchRuleSet>(server.RuleSet);
        for (int i = 0; i < 6; i++)
            Assert.Equal(i < 2, server.Server.Players[i] != null && !server.Characters[i].IsPlayerControlled);
        server.Update(1.0);
    }
}
