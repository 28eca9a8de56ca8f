/*
 * Runs the screen stack, text entry and input mapping against one hidden game window and graphics
 * device, created once through SDL's offscreen video driver. The tests share the static
 * InputState, so each one sets the keyboard, mouse and pad state it reads before calling into the
 * code. One test drives a small counting GameScreen through ScreenManager to check focus, update
 * blocking and removal order. Others check TextEntryObject filtering, a ConfigData save and load
 * round trip, and how InputElement combines key and pad.
 */
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using FenmeNia;
using FenmeNia.Graphics.UI;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Xunit;

public class ScreenAndInputTests
{
    /// <summary>
    /// Used to set the SDL video driver in the process environment before the Game creates its
    /// window.
    /// </summary>
    [DllImport("libc")]
    static extern int setenv(string name, string value, int overwrite);

    // One hidden game window and device for all tests (SDL's offscreen driver needs no display).
    static readonly Game g_game = CreateGame();

    public ScreenAndInputTests()
    {
        // Reading g_game runs the static initializer, so every test starts only after the shared
        // window and device exist.
        Assert.NotNull(g_game);
    }

    static Game CreateGame()
    {
        // Must happen before the Game is constructed, or SDL would look for a real display.
        setenv("SDL_VIDEODRIVER", "offscreen", 1);
        Directory.CreateDirectory("Content/Text/E");
        // An OK entry is written only when no English UI table is present, so a real table in the
        // output is left untouched.
        if (!File.Exists("Content/Text/E/UIText.txt"))
            File.WriteAllText("Content/Text/E/UIText.txt", "OK#OK\n");
        Global.devData = new DevData();
        Global.devData.soundEffects.active = Global.devData.music.active = false;
        Global.Leaderboards = new string[0];
        Game game = new Game();
        IGraphicsDeviceManager graphics = new GraphicsDeviceManager(game);
        // There is no Run loop here, so the device is created explicitly for the tests that make
        // textures.
        graphics.CreateDevice();
        return game;
    }

    /// <summary>
    /// Counts HandleInput and Update calls and records unloads in a shared list, so the order of
    /// removal can be asserted.
    /// </summary>
    class Screen : GameScreen
    {
        public int inputs, updates;
        public List<Screen> unloaded;
        public Screen(bool hasFocus, List<Screen> unloaded) : base(hasFocus) { this.unloaded = unloaded; }
        public override void HandleInput() { inputs++; }
        public override void Update() { updates++; }
        public override void UnloadContent(bool hardExit) { unloaded.Add(this); base.UnloadContent(hardExit); }
    }

    [Fact]
    public void OnlyTopFocusedScreenGetsInputAndScreensAreRemovedFromTheTop()
    {
        ScreenManager manager = new ScreenManager(g_game);
        List<Screen> unloaded = new List<Screen>();
        Screen bottom = new Screen(true, unloaded), top = new Screen(true, unloaded);
        Screen overlay = new Screen(false, unloaded) { KeepOnTop = true };
        manager.AddScreen(bottom);
        manager.AddScreen(overlay);
        manager.AddScreen(top);
        // The KeepOnTop overlay stays last even though top was added after it.
        Assert.Equal(new GameScreen[] { bottom, top, overlay }, manager.Screens);

        manager.Update(new GameTime());
        // Only top gets input: overlay was created without focus and bottom sits under a focused
        // screen. All three are updated.
        Assert.Equal(new[] { 0, 1, 0 }, new[] { bottom.inputs, top.inputs, overlay.inputs });
        Assert.Equal(new[] { 1, 1, 1 }, new[] { bottom.updates, top.updates, overlay.updates });

        top.BlockUpdate = true;
        // With top blocking updates, bottom is no longer updated, so its count stays at 1.
        manager.Update(new GameTime());
        Assert.Equal(1, bottom.updates);

        // Removing down to one screen unloads from the top of the stack: overlay first, then top.
        manager.RemoveScreensToCount(1, true);
        Assert.Equal(new[] { overlay, top }, unloaded);
        Assert.Equal(new GameScreen[] { bottom }, manager.Screens);
        Assert.False(top.isActive);
    }

    [Fact]
    public void TextEntryTakesOnlyItsInputTypeUpToMaxLength()
    {
        ScreenManager.InputBox[1] = new Texture2D(g_game.GraphicsDevice, 1, 8);
        // The option's maximum length is 3.
        StringOption option = new StringOption("PIN", 3);
        TextEntryObject entry = new TextEntryObject(option, Vector2.Zero, 100, true, false, InputType.Numeric, TextEntryObject.TitlePosition.Left);
        entry.HasInputFocus = true;
        InputState.isInputAllowed = true;
        InputState.oldkeyState = new KeyboardState();
        // A, 1 and 2 are newly down against an empty old state. The numeric entry drops A and
        // keeps "12".
        InputState.keyState = new KeyboardState(Keys.A, Keys.D1, Keys.D2);
        entry.HandleInput();
        Assert.Equal("12", entry.CurrentString);

        InputState.oldkeyState = InputState.keyState;
        // The old state now holds A, 1 and 2, so 3 and 4 count as new presses. Only 3 fits under
        // the length of 3, and the text is written through to the option.
        InputState.keyState = new KeyboardState(Keys.D3, Keys.D4);
        entry.HandleInput();
        Assert.Equal("123", option.heldString);
    }

    [Fact]
    public void KeyMappingsReadBackAsSaved()
    {
        ConfigData config = new ConfigData();
        config.m_normalInputMap.Modify("Jump", new Input(Keys.J), 13);
        config.m_normalInputMap.Modify("Attack", PadButton.X);
        MemoryStream stream = new MemoryStream();
        // The config is saved into memory and read back from the start of the stream, so no file
        // is touched.
        config.SaveToFile(new BinaryWriter(stream));
        stream.Position = 0;
        ConfigData loaded = ConfigData.LoadFromFile(new BinaryReader(stream));

        Assert.Equal(config.m_normalInputMap.inputs.Length, loaded.m_normalInputMap.inputs.Length);
        for (int i = 0; i < config.m_normalInputMap.inputs.Length; i++)
        {
            // Key and mouse bindings are compared with ==, pad buttons with Assert.Equal.
            Assert.True(config.m_normalInputMap[i].KeyMouse == loaded.m_normalInputMap[i].KeyMouse);
            Assert.Equal(config.m_normalInputMap[i].Pad, loaded.m_normalInputMap[i].Pad);
        }
        Assert.Equal("J", loaded.m_inputMap[4].KeyMouse.GetName());
    }

    [Fact]
    public void AnActionIsUpOnlyWhenItsKeyAndPadButtonAreBothUp()
    {
        InputElement attack = new InputElement("Attack", new Input(Keys.J), PadButton.X);
        InputState.keyState = new KeyboardState();
        InputState.padState[0] = new GamePadState(new GamePadThumbSticks(), new GamePadTriggers(), new GamePadButtons(Buttons.X), new GamePadDPad());
        // The pad's X button is held for player 0, so the action is not up even though J is
        // released.
        Assert.False(attack.TestUp(0));

        InputState.padState[0] = new GamePadState();
        Assert.True(attack.TestUp(0));
        InputState.keyState = new KeyboardState(Keys.J);
        // Releasing the pad is not enough when J is held on the keyboard.
        Assert.False(attack.TestUp(0));
    }
}
