using System;
using System.IO;
using System.Runtime.CompilerServices;
using FenmeNia;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using PlainSight;
using Xunit;

// The game's first start in a fresh settings folder: its settings step, then the screens it opens, on the menu tests' hidden device.
public class StartTests
{
    [Fact]
    public void FirstStartAsksTheLanguageThenTheEulaAndSavesOnlyItsAcceptance()
    {
        string cwd = Directory.GetCurrentDirectory();
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Content"));
        // The text tables sit beside the settings files; the option labels and the EULA come from them.
        Directory.CreateSymbolicLink(Path.Combine(dir, "Content", "Text"), Path.Combine(AppContext.BaseDirectory, "Content", "Text"));
        PlainSight.PlainSight game = (PlainSight.PlainSight)RuntimeHelpers.GetUninitializedObject(typeof(PlainSight.PlainSight));
        GC.SuppressFinalize(game);
        Game shown = MenuScreenTests.g_manager.Game;
        bool quit = false;
        EventHandler<ExitingEventArgs> exiting = (s, e) => { quit = true; e.Cancel = true; };
        shown.Exiting += exiting;
        try
        {
            Directory.SetCurrentDirectory(dir);
            // Cancel (the last item) quits the game with the EULA still not accepted: the game's next tick exits,
            // which the test holds back since the hidden game is shared.
            FrontEndTests.Click(Start(game).menuItems[^1]);
            shown.Tick();
            Assert.True(quit);
            Assert.False(SavedAcceptance());

            // At the next start Accept (before Cancel) is saved, and the splash leads to the login screen.
            FrontEndTests.Click(Start(game).menuItems[^2]);
            Assert.True(SavedAcceptance());
            Assert.IsType<SplashScreen>(FrontEndTests.Top);
            Assert.True(FrontEndTests.Until(() => FrontEndTests.Top is LoginScreen));
        }
        finally
        {
            shown.Exiting -= exiting;
            FrontEndTests.TearDown();
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }
    }

    // A start as the game's constructor makes it: the settings, and without an accepted EULA the language screen,
    // where a click on the English flag (first of five across the middle) brings up the EULA.
    static EULA Start(PlainSight.PlainSight game)
    {
        game.LoadConfigs();
        Assert.False(Global.devData.acceptedEULA);
        FrontEndTests.Setup();
        MenuScreenTests.g_manager.AddScreen(FrontEndTests.Screen("LanguageSelectScreen"));
        FrontEndTests.Frame(new Vector2(ScreenManager.ScreenWidth / 10, ScreenManager.ScreenHeight / 2));
        return Assert.IsType<EULA>(FrontEndTests.Top);
    }

    static bool SavedAcceptance()
    {
        using (BinaryReader reader = new BinaryReader(File.OpenRead("Content/UserSettings.bin")))
            return DevData.LoadFromFile(reader).acceptedEULA;
    }
}
