using System;
using System.IO;
using System.Runtime.CompilerServices;
using FenmeNia;
using FenmeNia.IO;
using Xunit;

// The game's start without a window: only its settings step, run in a fresh settings folder.
public class StartTests
{
    [Fact]
    public void FirstStartWritesSettingsWithTheEulaNotAccepted()
    {
        string cwd = Directory.GetCurrentDirectory();
        string dir = Directory.CreateTempSubdirectory().FullName;
        Directory.CreateDirectory(Path.Combine(dir, "Content"));
        // The text tables sit beside the settings files; the option labels come from them.
        Directory.CreateSymbolicLink(Path.Combine(dir, "Content", "Text"), Path.Combine(AppContext.BaseDirectory, "Content", "Text"));
        PlainSight.PlainSight game = (PlainSight.PlainSight)RuntimeHelpers.GetUninitializedObject(typeof(PlainSight.PlainSight));
        GC.SuppressFinalize(game);
        try
        {
            Directory.SetCurrentDirectory(dir);
            game.LoadConfigs();
            using (BinaryReader reader = new BinaryReader(File.OpenRead("Content/UserSettings.bin")))
                Assert.False(DevData.LoadFromFile(reader).acceptedEULA);
            Assert.False(Global.devData.acceptedEULA);
        }
        finally
        {
            Directory.SetCurrentDirectory(cwd);
            Directory.Delete(dir, true);
        }
    }
}
