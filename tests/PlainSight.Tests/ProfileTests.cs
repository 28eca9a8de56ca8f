using System;
using System.IO;
using System.Reflection;
using System.Threading;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using MasterServerCommon;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using PlainSight;
using Xunit;

// The player's profile through the menus on the menu tests' hidden device: the character, the persistent perks
// against the purchase server's answer, and a won match on the leaderboard through the Steam stand-in.
public class ProfileTests
{
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Instance;
    static readonly ScreenManager g_manager = MenuScreenTests.g_manager;

    public ProfileTests()
    {
        Assert.NotNull(g_manager);
        // An empty screen stack and a fresh profile, started as the program starts: the Steam bridge, then the statistics.
        g_manager.RemoveAllScreens(true);
        File.Delete("Content/pss.bin");
        File.Delete("Content/Ppfs.bin");
        PSAchievement.LoadAchievements();
        PSStatistics.LoadFromFile();
        InputState.isInputAllowed = true;
        InputState.keyState = InputState.oldkeyState = new KeyboardState();
    }

    // The program's frames (network, Steam callbacks, update, draw) until done.
    static bool Run(GameScreen screen, Func<bool> done)
    {
        for (int i = 0; i < 500 && !done(); i++, Thread.Sleep(10))
        {
            NetManager.Instance.Heartbeat(0);
            CSteamAchievements.SteamCallbacks();
            screen.Update();
            g_manager.Draw(new GameTime());
        }
        return done();
    }

    [Fact]
    public void CharacterOkKeepsTheChosenNameHatAndWeapon()
    {
        Global.devData.displayName.heldString = "";
        Global.devData.OwnerHat = Global.devData.OwnerWeapon = 0;
        CharacterScreen screen = new CharacterScreen();
        g_manager.AddScreen(screen);
        try
        {
            // Type a name into the focused entry, step hat and weapon on by their right arrows, then OK.
            MenuScreenTests.Click(screen, screen.menuItems[0].Region.Center.ToVector2());
            foreach (Keys key in new[] { Keys.K, Keys.I, Keys.T })
            {
                InputState.oldkeyState = InputState.keyState;
                InputState.keyState = new KeyboardState(key);
                screen.HandleInput();
            }
            InputState.keyState = InputState.oldkeyState = new KeyboardState();
            foreach (int selector in new[] { 1, 2 })
            {
                Rectangle r = screen.menuItems[selector].Region;
                MenuScreenTests.Click(screen, new Vector2(r.Right - Math.Min(r.Height, r.Width / 2) / 2, r.Center.Y));
            }
            MenuScreenTests.Click(screen, screen.menuItems[3].Region.Center.ToVector2());

            Assert.Equal(new object[] { "kit", (byte)1, (byte)1 }, new object[] { NetManager.Instance.LocalPlayerName, Global.devData.OwnerHat, Global.devData.OwnerWeapon });
        }
        finally
        {
            g_manager.RemoveAllScreens(true);
        }
    }

    [Fact]
    public void OnlyAnOwnedPersistentPerkIsPickedAndSaved()
    {
        MainMenuScreen menu = new MainMenuScreen();
        g_manager.AddScreen(menu);
        try
        {
            // Persistent perks: the page asks the purchase server what the player owns. Its answer for a player who bought
            // Stealth (bit 3, which the game reads as perk slot 2) is kept as NetManager keeps it (PlayTests'
            // PurchaseThroughNetManagerMarksThePerkOwned gets that answer); slots not owned are greyed when drawn.
            MenuScreenTests.Click(menu, menu.menuItems[4].Region.Center.ToVector2());
            NetManager.Instance.m_purchasedPerks = 8;
            PSPersistentPerkSystem.SaveVariables();
            Func<UIObject[]> page = () => (UIObject[])MenuScreenTests.Tab(menu, 0).GetType().GetField("m_perkSlots", Hidden).GetValue(MenuScreenTests.Tab(menu, 0));
            Assert.True(Run(menu, () => (bool)page()[0].GetType().GetField("m_grayedOut").GetValue(page()[0])));
            UIObject[] slots = page();
            MenuScreenTests.Click(menu, slots[0].Region.Center.ToVector2());
            MenuScreenTests.Click(menu, slots[2].Region.Center.ToVector2());

            // Read back as the page reads it: only the owned perk, in the first slot, with the owned bits.
            using (BinaryReader reader = new BinaryReader(File.OpenRead("Content/Ppfs.bin")))
                PSPersistentPerkSystem.LoadFromFile(reader);
            Assert.Equal(new object[] { 2, -1, 8ul }, new object[] { PSPersistentPerkSystem.GetPerkSlotId(0), PSPersistentPerkSystem.GetPerkSlotId(1), PSPersistentPerkSystem.g_boughtPerks });
        }
        finally
        {
            g_manager.RemoveAllScreens(true);
        }
    }

    // The robots ranked as GameplayScreen ranks them at a match's end; the local robot is index 1.
    static void Rank(PSCharacter[] robots, IRuleSet rules)
    {
        GameplayScreen game = new GameplayScreen { LocalPlayerIndex = 1 };
        typeof(GameplayScreen).GetField("m_characters", Hidden).SetValue(game, robots);
        typeof(GameplayScreen).GetField("m_ruleSet", Hidden).SetValue(game, rules);
        CurrentGame.GameScreen = GameplayScreen.Instance = game;
        game.Ranking = new PSRanking();
        foreach (PSCharacter robot in robots)
            game.Ranking.AddPlayer(robot);
        game.Ranking.UpdateRankings();
    }

    [Fact]
    public void AWonDeathmatchLeadsItsLeaderboard()
    {
        // A Deathmatch of two as GameplayScreen ranks it at the end: the local robot (index 1) banked the most.
        NetManager.Instance.GameInfo = new PSNetGameInfo { RuleSetType = (byte)RuleSetTypes.Deathmatch, MaxPlayers = 2, NumberOfPlayers = 2 };
        Rank(new[] { new PSCharacter { PlayerIndex = 0 }, new PSCharacter { PlayerIndex = 1, CurrentState = new PSCharacterState { BankedScore = 10 } } }, null);
        // Counted as GameplayScreen.GameOver counts a match's end.
        PSStatistics.Instance.MatchEnd();

        MainMenuScreen menu = new MainMenuScreen();
        g_manager.AddScreen(menu);
        try
        {
            // Leaderboards opens on the first board; once its entries came, the right arrow picks Deathmatch Victories.
            MenuScreenTests.Click(menu, menu.menuItems[6].Region.Center.ToVector2());
            TabScreen board = MenuScreenTests.Tab(menu, 2);
            FieldInfo texts = typeof(TableRowObject).GetField("m_texts", Hidden);
            Func<string[]> first = () => (string[])texts.GetValue(board.menuItems[3]);
            Assert.True(Run(menu, () => LeaderboardTab.NoResults || first()[0] != ""));
            Rectangle r = MenuScreenTests.Tab(menu, 1).menuItems[0].Region;
            MenuScreenTests.Click(menu, new Vector2(r.Right - Math.Min(r.Height, r.Width / 2) / 2, r.Center.Y));
            Assert.True(Run(menu, () => board.menuTitles[0].Text == PSConstants.g_leaderboards[1] && first()[0] != ""));
            Assert.Equal(new[] { "1", Environment.UserName, "1" }, first());
        }
        finally
        {
            g_manager.RemoveAllScreens(true);
        }
    }

    [Fact]
    public void ALostTeamMatchCountsNoWinAndTheNextMatchCountsFromZero()
    {
        // A Team Deathmatch of two teams: the local robot (index 1) banked the most, but its team (0) banked less.
        NetManager.Instance.GameInfo = new PSNetGameInfo { RuleSetType = (byte)RuleSetTypes.TeamDeathmatch, MaxPlayers = 2, NumberOfPlayers = 2, TeamPlay = true, NumberOfTeams = 2 };
        DeathmatchRuleSet rules = new DeathmatchRuleSet();
        rules.Teams[1].BankedScore = 20;
        Rank(new[] { new PSCharacter { PlayerIndex = 0, TeamID = 1 }, new PSCharacter { PlayerIndex = 1, TeamID = 0, CurrentState = new PSCharacterState { BankedScore = 10 } } }, rules);
        PSStatistics.Instance.IncrementCount(PSStatistics.Counts.Jump);
        PSStatistics.Instance.MatchEnd();

        Assert.Equal(new[] { 0, 0, 0 }, new[] { PSStatistics.Instance.GetCount(PSStatistics.Counts.DMWin), PSStatistics.Instance.GetCount(PSStatistics.Counts.TDMWin), PSStatistics.Instance.GetMatchCount(PSStatistics.Counts.Jump) });
    }
}
