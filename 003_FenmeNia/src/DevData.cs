/*
 * Holds the game's settings as option objects whose labels come from the UIText table, and writes
 * and reads them as a versioned binary record. The constructor sets every default. SaveToFile
 * writes the fields in a fixed order, and LoadFromFile reads them back in that same order,
 * returning defaults when the stored version differs. The small option classes pair a value with a
 * label and, for numeric options, a step and bounds.
 */
namespace FenmeNia
{
    using System;
    using System.IO;
    using FenmeNia.Entities;

    public class DevData
    {
        /// <summary>
        /// SaveToFile writes this first and LoadFromFile compares it. Any change to the field order
        /// or types needs a new number, or old files would be read with the wrong layout.
        /// </summary>
        private const int g_ConfigVersionNo = 69;
        public string language = "E";

        //graphical options
        public ToggleOption fullScreen;
        public ToggleOption wideScreen;
        public ToggleOption antiAliasing;
        public ToggleOption bloom;
        public ToggleOption vsync;
        public Resolution currentResolution;
        public ToggleOption displayUI;
        public SwitcherOption gfxQuality;
        public ToggleOption hints;

        public ToggleOption soundEffects;
        public ToggleOption music;

        public SwitcherOption mouseControls;
        public ToggleOption invertY;
        public ValueOption<float> lookSensitivity;
        public ValueOption<float> padLookSensitivity;

        //game play options
        public ValueOption<byte> ruleSet;
        public ValueOption<byte> maxPlayers;
        public ValueOption<byte> botDifficulty;
        public ToggleOption teamPlay;
        public ValueOption<byte> numberOfTeams;
        public ValueOption<int> roundLength;
        public ValueOption<uint> maxUnbankedScore;
        public ValueOption<byte> maxPowerups;
        public SwitcherOption oneHitKills;

        //Online Play options

        public SwitcherOption LANServers;
        public ToggleOption FindPasswordServers;
        public ToggleOption DedicatedServers;
        public ToggleOption RegularServers;

        public ToggleOption Deathmatch;
        public ToggleOption TeamDeathmatch;
        public ToggleOption LightenUp;
        public ToggleOption NinjaBotzilla;
        public ToggleOption CaptureFlag;

        public ToggleOption FindFreeForAlls;
        public ToggleOption FindTeamGames;

        public ToggleOption ServersNotEmpty;
        public ToggleOption ServersNotFull;
        public ToggleOption ServersPingLessThan;
        public ValueOption<byte> m_maxPing;

        public StringOption username;
        public StringOption displayName;
        public StringOption mapName;
        public ToggleOption autoLogin;
        /// <summary>
        /// Kept as a bare string rather than a StringOption, so it has no label or length limit; it
        /// is saved and loaded like the other strings.
        /// </summary>
        public string password;

        //offline play options
        public ValueOption<byte> numberOfBots;
        public StringOption servername;
        public bool firstGame;
        public bool acceptedEULA;
        public byte OwnerHat;
        public byte OwnerWeapon;
        public bool ExportDedicatedData;

        /// <summary>
        /// UIText is created first because every label below is looked up in it, so it must exist
        /// before any option is built.
        /// </summary>
        public DevData()
        {
            Global.m_UIText = new BEText("UIText.txt");
            this.fullScreen = new ToggleOption(" " + Global.m_UIText["FullScreen"], false);
            this.wideScreen = new ToggleOption(" " + Global.m_UIText["Widescreen"], false);
            // The default mode is 1024×768 at 4:3 and 60 Hz; LoadFromFile overwrites these four
            // fields on the same object.
            this.currentResolution = new Resolution(1024, 768, 4f / 3f, 60);
            this.antiAliasing = new ToggleOption(" " + Global.m_UIText["Antialiasing"], false);
            this.vsync = new ToggleOption(" " + Global.m_UIText["VSync"], false);
            this.bloom = new ToggleOption(" " + Global.m_UIText["Bloom"], true);
            this.displayUI = new ToggleOption(" " + Global.m_UIText["IngameUI"], true);
            // The arguments are the title, the label used when active, the label used when
            // inactive, and the starting state; true here starts on High.
            this.gfxQuality = new SwitcherOption(Global.m_UIText["GraphicalQuality"] + ": ", " " + Global.m_UIText["High"], " " + Global.m_UIText["Low"], true);
            this.hints = new ToggleOption(" " + Global.m_UIText["ShowHints"], false);
            this.soundEffects = new ToggleOption(" " + Global.m_UIText["SoundEffects"], true);
            this.music = new ToggleOption(" " + Global.m_UIText["Music"], true);
            this.mouseControls = new SwitcherOption(Global.m_UIText["Controls"] + " ", " " + Global.m_UIText["Mouse"], " " + Global.m_UIText["Gamepad"], true);
            this.invertY = new ToggleOption(" " + Global.m_UIText["InvertYAxis"], false);
            // ValueOption arguments are the label, starting value, step, minimum and maximum.
            // Sensitivity starts at 5, moves by 0.1 and has bounds of 0.1 to 10.
            this.lookSensitivity = new ValueOption<float>(Global.m_UIText["LookSensitivity"], 5, 0.1f, 0.1f, 10);
            this.padLookSensitivity = new ValueOption<float>(Global.m_UIText["PadLookSensitivity"], 6f, 0.1f, 0.1f, 10);
            this.ruleSet = new ValueOption<byte>(Global.m_UIText["GameType"], 0, 1, 0, 4);
            this.maxPlayers = new ValueOption<byte>(Global.m_UIText["MaxPlayers"], 10, 1, 2, 20);
            this.teamPlay = new ToggleOption(" " + Global.m_UIText["Team Play"], false);
            this.numberOfTeams = new ValueOption<byte>(Global.m_UIText["Teams"], 2, 1, 2, 8);
            // Round length starts at 15 and steps by 5 within 5 to 60; unlike the byte options it
            // is stored as a 4-byte int.
            this.roundLength = new ValueOption<int>(Global.m_UIText["MatchLength"], 15, 5, 5, 60);
            this.botDifficulty = new ValueOption<byte>(Global.m_UIText["BotDifficulty"], 0, 1, 0, 2);
            this.maxUnbankedScore = new ValueOption<uint>(Global.m_UIText["MaxUnbankedScore"], 15, 5, 5, 100);
            this.maxPowerups = new ValueOption<byte>(Global.m_UIText["MaxPowerups"], 4, 1, 1, 10);
            this.oneHitKills = new SwitcherOption(Global.m_UIText["AttackDamage"] + ": ", " " + Global.m_UIText["Full"], " " + Global.m_UIText["Half"], true);
            this.LANServers = new SwitcherOption(Global.m_UIText["ServerTypes"] + ":  ", " " + Global.m_UIText["LANServers"], " " + Global.m_UIText["OnlineServers"], false);
            this.FindPasswordServers = new ToggleOption(" " + Global.m_UIText["PasswordProtected"], true);
            this.RegularServers = new ToggleOption(" " + Global.m_UIText["RegularServers"], true);
            this.DedicatedServers = new ToggleOption(" " + Global.m_UIText["DedicatedServers"], true);
            // These four game-mode labels are literal strings and are not looked up through
            // UIText.
            this.Deathmatch = new ToggleOption(" Deathmatch", true);
            this.LightenUp = new ToggleOption(" Lighten Up", true);
            this.NinjaBotzilla = new ToggleOption(" Ninja Ninja Botzilla!", true);
            this.CaptureFlag = new ToggleOption(" Capture The Flag", true);
            this.FindFreeForAlls = new ToggleOption(" " + Global.m_UIText["FreeForAll"], true);
            this.FindTeamGames = new ToggleOption(" " + Global.m_UIText["TeamGames"], true);
            this.ServersNotEmpty = new ToggleOption(Global.m_UIText["ServerNotEmpty"], false);
            this.ServersNotFull = new ToggleOption(Global.m_UIText["ServerNotFull"], false);
            this.ServersPingLessThan = new ToggleOption(Global.m_UIText["Ping less than"], false);
            // The ping limit starts at 120 and steps by 10 between 20 and 250, all of which fit
            // the byte type.
            this.m_maxPing = new ValueOption<byte>("Max Ping ", 120, 10, 20, 250);
            // Each StringOption made this way starts with an empty heldString and a 16-character
            // limit.
            this.username = new StringOption(Global.m_UIText["Username"], 16);
            password = "";
            this.autoLogin = new ToggleOption(" " + Global.m_UIText["RememberMe"], false);
            this.displayName = new StringOption(Global.m_UIText["DisplayName"], 16);
            this.numberOfBots = new ValueOption<byte>(Global.m_UIText["NumberOfBots"], 5, 1, 1, 20);
            this.servername = new StringOption(Global.m_UIText["ServerName"], 16);
            this.firstGame = true;
            this.acceptedEULA = false;
            this.OwnerHat = 0;
            this.OwnerWeapon = 0;
        }

        /// <summary>
        /// Writes every setting in a fixed order that LoadFromFile must read back exactly. Bools
        /// and bytes take one byte, while ints, uints and floats take four bytes; BinaryWriter
        /// writes strings with a length prefix. Only current values are saved, not labels, steps or
        /// bounds.
        /// </summary>
        public void SaveToFile(BinaryWriter writer)
        {
            // The version goes first so a reader can reject a mismatched layout before reading
            // anything else.
            writer.Write(g_ConfigVersionNo);
            writer.Write(language);
            writer.Write(fullScreen.active);
            writer.Write(wideScreen.active);
            writer.Write(antiAliasing.active);
            writer.Write(vsync.active);
            writer.Write(bloom.active);
            writer.Write(displayUI.active);
            writer.Write(gfxQuality.active);
            writer.Write(hints.active);
            writer.Write(currentResolution.Width);
            writer.Write(currentResolution.Height);
            // AspectRatio is a float and RefreshRate is an int, so the reader must use ReadSingle
            // and then ReadInt32 at these two positions.
            writer.Write(currentResolution.AspectRatio);
            writer.Write(currentResolution.RefreshRate);
            writer.Write(soundEffects.active);
            writer.Write(music.active);
            writer.Write(mouseControls.active);
            writer.Write(invertY.active);
            writer.Write(lookSensitivity.value);
            writer.Write(padLookSensitivity.value);
            writer.Write(ruleSet.value);
            writer.Write(maxPlayers.value);
            writer.Write(teamPlay.active);
            writer.Write(numberOfTeams.value);
            writer.Write(roundLength.value);
            writer.Write(botDifficulty.value);
            writer.Write(maxUnbankedScore.value);
            writer.Write(maxPowerups.value);
            writer.Write(oneHitKills.active);

            writer.Write(LANServers.active);
            writer.Write(FindPasswordServers.active);
            writer.Write(RegularServers.active);
            writer.Write(DedicatedServers.active);

            writer.Write(Deathmatch.active);
            writer.Write(LightenUp.active);
            writer.Write(NinjaBotzilla.active);
            writer.Write(CaptureFlag.active);

            writer.Write(FindFreeForAlls.active);
            writer.Write(FindTeamGames.active);

            writer.Write(ServersNotEmpty.active);
            writer.Write(ServersNotFull.active);
            writer.Write(ServersPingLessThan.active);
            writer.Write(m_maxPing.value);
            writer.Write(firstGame);
            writer.Write(acceptedEULA);
            writer.Write(OwnerHat);
            writer.Write(OwnerWeapon);

            // BinaryWriter.Write throws ArgumentNullException on a null string, so these strings
            // and password must not be null when saving; the constructor starts them empty.
            writer.Write(username.heldString);
            writer.Write(displayName.heldString);
            writer.Write(password);
            writer.Write(autoLogin.active);


            writer.Write(numberOfBots.value);
            writer.Write(servername.heldString);
        }

        /// <summary>
        /// Reads the version first. On a match it reads the language, applies it with
        /// BEText.SetLanguage and reloads UIText before constructing the result, so the default
        /// labels use the saved language. On any other version nothing more is read and plain
        /// defaults are returned. A stream that ends early makes BinaryReader throw
        /// EndOfStreamException.
        /// </summary>
        public static DevData LoadFromFile(BinaryReader reader)
        {
            int version = reader.ReadInt32();
            if (version == g_ConfigVersionNo)
            {
                string tempLanguage = reader.ReadString();
                BEText.SetLanguage(tempLanguage);
                // The DevData constructor loads UIText again, after SetLanguage has taken effect.
                Global.m_UIText = new BEText("UIText.txt");
                DevData dd = new DevData();
                // The language is set on the object by hand because the constructor always leaves
                // it at its default.
                dd.language = tempLanguage;
                dd.fullScreen.active = reader.ReadBoolean();
                dd.wideScreen.active = reader.ReadBoolean();
                dd.antiAliasing.active = reader.ReadBoolean();
                dd.vsync.active = reader.ReadBoolean();
                dd.bloom.active = reader.ReadBoolean();
                dd.displayUI.active = reader.ReadBoolean();
                dd.gfxQuality.active = reader.ReadBoolean();
                dd.hints.active = reader.ReadBoolean();
                dd.currentResolution.Width = reader.ReadInt32();
                dd.currentResolution.Height = reader.ReadInt32();
                dd.currentResolution.AspectRatio = reader.ReadSingle();
                dd.currentResolution.RefreshRate = reader.ReadInt32();
                dd.soundEffects.active = reader.ReadBoolean();
                dd.music.active = reader.ReadBoolean();
                dd.mouseControls.active = reader.ReadBoolean();
                dd.invertY.active = reader.ReadBoolean();
                // Sensitivities come back as floats and the later numeric options as bytes, ints
                // or uints, matching each ValueOption's type. No loaded value is checked against
                // its bounds.
                dd.lookSensitivity.value = reader.ReadSingle();
                dd.padLookSensitivity.value = reader.ReadSingle();
                dd.ruleSet.value = reader.ReadByte();
                dd.maxPlayers.value = reader.ReadByte();
                dd.teamPlay.active = reader.ReadBoolean();
                dd.numberOfTeams.value = reader.ReadByte();
                dd.roundLength.value = reader.ReadInt32();
                dd.botDifficulty.value = reader.ReadByte();
                dd.maxUnbankedScore.value = reader.ReadUInt32();
                dd.maxPowerups.value = reader.ReadByte();
                dd.oneHitKills.active = reader.ReadBoolean();

                dd.LANServers.active = reader.ReadBoolean();
                dd.FindPasswordServers.active = reader.ReadBoolean();
                dd.RegularServers.active = reader.ReadBoolean();
                dd.DedicatedServers.active = reader.ReadBoolean();

                dd.Deathmatch.active = reader.ReadBoolean();
                dd.LightenUp.active = reader.ReadBoolean();
                dd.NinjaBotzilla.active = reader.ReadBoolean();
                dd.CaptureFlag.active = reader.ReadBoolean();

                dd.FindFreeForAlls.active = reader.ReadBoolean();
                dd.FindTeamGames.active = reader.ReadBoolean();
                dd.ServersNotEmpty.active = reader.ReadBoolean();
                dd.ServersNotFull.active = reader.ReadBoolean();
                dd.ServersPingLessThan.active = reader.ReadBoolean();
                dd.m_maxPing.value = reader.ReadByte();
                dd.firstGame = reader.ReadBoolean();
                dd.acceptedEULA = reader.ReadBoolean();
                dd.OwnerHat = reader.ReadByte();
                dd.OwnerWeapon = reader.ReadByte();

                // Strings are read with their length prefix; a loaded name longer than maxLength
                // is kept without truncation.
                dd.username.heldString = reader.ReadString();
                dd.displayName.heldString = reader.ReadString();
                dd.password = reader.ReadString();
                dd.autoLogin.active = reader.ReadBoolean();


                dd.numberOfBots.value = reader.ReadByte();
                dd.servername.heldString = reader.ReadString();
                // The result is a new DevData; Global.m_UIText has already been replaced by this
                // point.
                return dd;
            }
            else
                return new DevData();
        }
    }

    /// <summary>
    /// A numeric setting with a label, step and bounds. Nothing in this class applies the step or
    /// keeps value between minValue and maxValue, so code that changes value must do that. The
    /// constraint lets callers compare values of T with CompareTo.
    /// </summary>
    public class ValueOption<T> where T : struct, IComparable<T>
    {
        public string name;
        public T value;
        public T increment;
        public T minValue;
        public T maxValue;

        /// <summary>
        /// Leaves name null and every numeric field at default(T), which is zero for the numeric
        /// types used here.
        /// </summary>
        public ValueOption()
        {
        }

        public ValueOption(string name, T value, T increment, T minValue, T maxValue)
        {
            this.name = name;
            this.value = value;
            this.increment = increment;
            this.minValue = minValue;
            this.maxValue = maxValue;
        }

        /// <summary>
        /// Copies all five fields; because T is a value type and strings are immutable, the copy
        /// and the original share no mutable state.
        /// </summary>
        public ValueOption(ValueOption<T> original)
        {
            this.name = original.name;
            this.value = original.value;
            this.increment = original.increment;
            this.minValue = original.minValue;
            this.maxValue = original.maxValue;
        }
    }

    /// <summary>
    /// An on/off setting. active holds the state, while enabled and isGrayedOut are separate flags
    /// that the constructors set to true and false; SaveToFile does not store them.
    /// </summary>
    public class ToggleOption
    {
        public string name;
        public bool active;
        public bool enabled;
        public bool isGrayedOut;

        public ToggleOption()
        {
            this.enabled = true;
            this.isGrayedOut = false;
        }

        public ToggleOption(string name, bool active)
        {
            this.name = name;
            this.active = active;
            this.enabled = true;
            this.isGrayedOut = false;
        }

        /// <summary>
        /// Copies all four fields, including enabled and isGrayedOut, so a copy keeps the
        /// original's availability.
        /// </summary>
        public ToggleOption(ToggleOption original)
        {
            this.name = original.name;
            this.active = original.active;
            this.enabled = original.enabled;
            this.isGrayedOut = original.isGrayedOut;
        }
    }

    /// <summary>
    /// A two-way setting: active set to true selects activeName and false selects inactiveName,
    /// with title as the leading label.
    /// </summary>
    public class SwitcherOption
    {
        public string title;
        public string activeName;
        public string inactiveName;
        public bool active;
        public bool isGrayedOut;
        
        /// <summary>
        /// Leaves every string null and both flags false.
        /// </summary>
        public SwitcherOption()
        {
        }

        public SwitcherOption(string title, string name1, string name2, bool active)
        {
            this.title = title;
            this.activeName = name1;
            this.inactiveName = name2;
            this.active = active;
            this.isGrayedOut = false;
        }

        public SwitcherOption(SwitcherOption original)
        {
            this.title = original.title;
            this.activeName = original.activeName;
            this.inactiveName = original.inactiveName;
            this.active = original.active;
            this.isGrayedOut = original.isGrayedOut;
        }
    }

    /// <summary>
    /// A position within a collection; neither constructor checks index against maxIndex.
    /// </summary>
    public class CollectionIndex
    {
        public int index;
        public int maxIndex;

        public CollectionIndex()
        {
        }

        public CollectionIndex(int index, int maxIndex)
        {
            this.index = index;
            this.maxIndex = maxIndex;
        }
    }

    /// <summary>
    /// A text setting; maxLength is stored here but not enforced by this class.
    /// </summary>
    public class StringOption
    {
        public string name;
        public string heldString;
        public int maxLength;

        /// <summary>
        /// Leaves heldString null, so an instance made this way needs a string before SaveToFile
        /// writes it.
        /// </summary>
        public StringOption()
        {
        }

        public StringOption(string name, int maxLength)
        {
            this.name = name;
            this.maxLength = maxLength;
            this.heldString = "";
        }

        /// <summary>
        /// startingString is stored as given, even if it is null or longer than maxLength.
        /// </summary>
        public StringOption(string name, string startingString, int maxLength)
        {
            this.name = name;
            this.heldString = startingString;
            this.maxLength = maxLength;
        }
    }
}
