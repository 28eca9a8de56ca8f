/*
 * Checks the game's rules on the host side with no window or network. Host builds a stub
 * dedicated-server screen, installs it as CurrentGame.GameScreen, fills NetManager.Instance's game
 * info, and then makes the characters and a PSServer whose players have no connection. The tests
 * drive explosion scoring, perk buying and an admin chat command directly on these objects.
 */
using System.Reflection;
using AdvancedModelSystem;
using FenmeNia.Entities.CollisionShapes;
using FenmeNia.Entities.GameEntities;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using MasterServerCommon;
using PlainSight;
using PlainSight.Network;
using Xunit;

// The game's rules as the host runs them, without a window: a game screen holding the server and
// its characters, as the dedicated server has.
public class GameTests
{
    /// <summary>
    /// A stub screen: always a dedicated server, with no chat, client or local player, and with
    /// player setup, map and rule changes ignored.
    /// </summary>
    class Screen : IPSGameScreen
    {
        public byte LocalPlayerIndex { get; set; }
        public ChatManager Chat { get { return null; } }
        public PSCharacter[] Characters { get; set; }
        public PSServer Server { get; set; }
        public PSClient Client { get { return null; } }
        public PSLocal Local { get { return null; } }
        public GameRoundStatus CurrentRoundStatus { get; set; }
        public double CurrentRoundStarted { get; set; }
        public double CurrentRoundLength { get; set; }
        public IRuleSet RuleSet { get; set; }
        public bool IsDedicatedServer { get { return true; } }
        public void SetupPlayer(byte playerIndex, NetConnection conn, string name, byte teamID, byte weaponID, byte hatID) { }
        public void ChangeMap(string mapName) { }
        public void ChangeRules(RuleSetTypes rules) { }
    }

    static Screen Host(int players)
    {
        // Hosting state lives on the shared NetManager, so each call overwrites what an earlier
        // test left there.
        NetManager.Instance.GameInfo = new PSNetGameInfo { MaxPlayers = (byte)players, NumberOfPlayers = (byte)players };
        NetManager.Instance.IsHosting = true;
        Screen screen = new Screen { Characters = new PSCharacter[players] };
        CurrentGame.GameScreen = screen;
        for (byte i = 0; i < players; i++)
            screen.Characters[i] = new PSCharacter { PlayerIndex = i, TeamID = i, Name = "P" + i };
        screen.Server = new PSServer(screen);
        for (byte i = 0; i < players; i++)
            screen.Server.Players[i] = new PSServerCharacter(screen.Characters[i], null, false);
        return screen;
    }

    [Fact]
    public void TagRuleScoresAKillAndEndsTheRoundAtTheMaximumScore()
    {
        Screen screen = Host(2);
        NetManager.Instance.GameInfo.MaxScore = 5;
        Vector3[] corners = { new Vector3(-5, 0, -5), new Vector3(5, 0, -5), new Vector3(5, 0, 5), new Vector3(-5, 0, 5) };
        // A 10 by 10 floor square at height 0, made of two upward triangles that index into the
        // corners.
        AdvancedModelMeshPart tag = new AdvancedModelMeshPart { RawVertexPositions = corners, Triangles = new[] { new Triangle(0, 2, 1, Vector3.Up, 0), new Triangle(0, 3, 2, Vector3.Up, 0) } };
        Level.Instance = new Level { MeshPartOctree = new MeshPartOctree(new[] { new MeshPartEntity(tag, 0, 0) }), PowerUps = new GameObject[0] };
        // The level content names its tag meshes; Level.Read fills this field from them.
        typeof(Level).GetField("m_tagPoints", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(Level.Instance, new ushort[] { 0 });
        HorseRuleset rules = new HorseRuleset();
        screen.RuleSet = rules;
        rules.PlayerJoined(0);

        PSServerCharacter detonator = screen.Server.Players[0], victim = screen.Server.Players[1];
        // A sphere of radius 1 centred one unit above the floor, so it rests on the tag square.
        detonator.Character.OuterCollisionSphere = new CollisionSphere(1, Matrix.CreateTranslation(0, 1, 0));
        detonator.CurrentFrameState.UnbankedScore = 5;
        detonator.CurrentFrameState.ActionDurationTicks = 90;
        Assert.True(rules.ExplosionCollision(detonator, victim));
        // The same victim is counted only once per explosion.
        Assert.False(rules.ExplosionCollision(detonator, victim));
        rules.ExplosionCompleted(detonator);
        rules.Update(0.016f);

        // (5 - 1) * (1 victim + 1), banked by the holder's team when the round ends.
        Assert.Equal(8f, detonator.StateStack.PeekState().BankedScore);
        Assert.Equal(0f, victim.StateStack.PeekState().BankedScore);
    }

    [Fact]
    public void PerkNeedsItsPrerequisiteAndEnoughPoints()
    {
        PSCharacterPerkSystem perks = new PSCharacterPerkSystem();
        int cost = perks.GetPerkCost("Run2");
        // The points equal Run2's cost exactly, yet Run2 cannot be bought until Run1 is given;
        // GivePerk spends no points, as the final balance of 0 shows.
        perks.AddPoints(cost);
        Assert.False(perks.CanBuyPerk("Run2"));
        perks.GivePerk("Run1");
        Assert.True(perks.CanBuyPerk("Run2"));
        // One point short, the purchase fails. With the point back it succeeds and spends exactly
        // the cost: cost − 1 + 1 − cost = 0.
        perks.AddPoints(-1);
        Assert.False(perks.BuyPerk("Run2"));
        perks.AddPoints(1);
        Assert.True(perks.BuyPerk("Run2"));
        Assert.Equal(0, perks.GetPoints());
    }

    [Fact]
    public void ChatCommandNeedsAnAdmin()
    {
        Host(2);
        NetManager.Instance.AdminPassword = "secret";
        NetManager.Instance.ActiveCharacters = 2;
        int maxBots = NetManager.Instance.MaxBots;

        // Before an admin login the command is ignored, and MaxBots keeps its value.
        NetManager.Instance.SendChatString("/maxbots 1");
        Assert.Equal(maxBots, NetManager.Instance.MaxBots);

        // After /login with the admin password, the same command sets MaxBots to 1.
        NetManager.Instance.SendChatString("/login secret");
        NetManager.Instance.SendChatString("/maxbots 1");
        Assert.Equal(1, NetManager.Instance.MaxBots);
    }
}
