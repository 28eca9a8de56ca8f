/*
 * Holds game-wide values in one static class. These are the service endpoints that
 * ReadServiceAddresses can replace from a key:value file, the level, rule-set and leaderboard name
 * tables, and movement and combat constants counted in ticks of FrameRate. It also holds network
 * send intervals and parallel animation speed and blend arrays. SetRuleSetDescriptions and
 * SetLevelDescriptions fill text columns of the description tables from Global.m_UIText, copying
 * the strings at call time. Several derived values (squared distances, the half respawn delay, the
 * remain-locked distance) are written as literals, so they must be changed together with the
 * values they come from.
 */
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;
using FenmeNia;

namespace PlainSight
{
    /// <summary>
    /// Static and never instantiated; its mutable fields are process-wide, so any change is seen by
    /// every reader.
    /// </summary>
    public static class PSConstants
    {
        /// <summary>
        /// Stays empty unless a selfip line is read.
        /// </summary>
        public static string selfIP = "";
        /// <summary>
        /// ReadServiceAddresses has no key for this port, so only code can change it.
        /// </summary>
        public static int hostingPort = 24816;

        // The service addresses; services.txt beside the executable (key:value lines) may point them elsewhere.
        public static string motdIP = "203.0.113.38";
        public static string purchaseIP = "203.0.113.41";
        public static string masterIP = "203.0.113.42";
        public static string accountIP = "203.0.113.10";

        /// <summary>
        /// Overrides the endpoint fields from a key:value text file. A missing file leaves every
        /// default in place, unknown keys are ignored, and a key repeated later wins.
        /// </summary>
        public static void ReadServiceAddresses(string filename)
        {
            if (!File.Exists(filename))
                return;
            foreach (string line in File.ReadAllLines(filename))
            {
                // Splits on every colon and keeps only the piece after the first one. A value with
                // its own colon loses everything from that second colon on.
                string[] split = line.Split(':');
                // Lines without a colon are skipped, and so are lines starting with "//". Leading
                // spaces stop a line from counting as a comment.
                if (split.Length < 2 || line.StartsWith("//"))
                    continue;
                // Key and value are trimmed, and the key is lowercased, so " MasterIP : x " sets
                // masterIP to "x".
                string value = split[1].Trim();
                switch (split[0].Trim().ToLowerInvariant())
                {
                    case "selfip": selfIP = value; break;
                    case "motdip": motdIP = value; break;
                    case "purchaseip": purchaseIP = value; break;
                    case "masterip": masterIP = value; break;
                    case "accountip": accountIP = value; break;
                }
            }
        }


        /// <summary>
        /// Maps each display name to its level asset name. Every name in fullLevels has an entry,
        /// and "Twist" is one more.
        /// </summary>
        public static readonly Dictionary<string, string> levelNameMap = new Dictionary<string, string>
        {    
            {"Arena", "Arena"},
            {"Cube Root", "Wacky_Cube"},
            {"De Loop", "deloop"},            
            {"Don't be Square", "Dont_be_square"},
            {"Escape", "ctf_escape"},
            {"Facing Castles", "facing_castles"},
            {"Get Over Yourself", "Get_Over_Yourself"},            
            {"Little Bang", "Little_Bang"},
            {"Platform", "platform"},
            {"Space Ships", "space_ship"},        
            {"Spire", "Spire"},
            {"That's No Moon", "Thats_No_Moon"},
            {"Time Peace", "time_peace"},
            {"Twist", "ctf_twist"},
            {"Unreeled Tournament", "unreeled_tournament"},
            {"Unreeled Tournament Team", "unreeled_tournament_CTF"},
            {"Upside Town", "Upside_Town"}
        };


        /// <summary>
        /// Nine names in ordinal alphabetical order.
        /// </summary>
        public static readonly string[] g_leaderboards = 
        {
                "Capture the Flag Victories",
                "Deathmatch Victories",
                "Lighten Up Victories",
                "Ninja! Ninja! Botzilla! Victories",
                "Team Deathmatch Victories",
                "Total Banked Points",
                "Total Detonation Kills",
                "Total Detonations",
                "Total Kills"

        };

        /// <summary>
        /// Seven rule sets; the row order of ruleSetDescription follows this index order.
        /// </summary>
        public static readonly string[] g_ruleSets =
        {
            "Deathmatch",
            "Team Deathmatch",
            "Weakest Clink",
            "Lighten Up",
            "Ninja! Ninja! Botzilla!",
            "Capture The Flag",
            "Tutorial"
        };

        /// <summary>
        /// Column 0 is the name and column 1 the description. The descriptions start empty and are
        /// filled by SetRuleSetDescriptions.
        /// </summary>
        public static string[,] ruleSetDescription = 
        {
            { "Deathmatch", ""},
            { "Team Deathmatch", ""},
            { "Weakest Klink", ""},
            { "Lighten Up", ""},
            { "Ninja! Ninja! Botzilla!", ""},
            { "Capture The Flag", ""},
            { "Tutorial", ""}
        };

        /// <summary>
        /// Writes rows 0–5 only; row 6 keeps its initial description. The strings are copied, so UI
        /// text loaded later is not picked up until this runs again.
        /// </summary>
        public static void SetRuleSetDescriptions()
        {
            ruleSetDescription[0,1] = Global.m_UIText["DeathmatchDesc"];
            ruleSetDescription[1,1] = Global.m_UIText["TeamDeathmatchDesc"];
            ruleSetDescription[2,1] = Global.m_UIText["WeakestKlinkDesc"];
            ruleSetDescription[3,1] = Global.m_UIText["LightenUpDesc"];
            ruleSetDescription[4,1] = Global.m_UIText["NinjaNinjaBotzillaDesc"];
            ruleSetDescription[5,1] = Global.m_UIText["CaptureTheFlagDesc"];
        }

        #region Map and Mode Descriptions        

        /// <summary>
        /// Same 16 names, in the same order, as the rows of g_levelDescription.
        /// </summary>
        public static readonly string[] fullLevels =
        {
            "Arena",
            "Cube Root",
            "De Loop",
            "Don't be Square",
            "Escape",
            "Facing Castles",       
            "Get Over Yourself",            
            "Little Bang",
            "Platform",
            "Space Ships",        
            "Spire",
            "That's No Moon",
            "Time Peace",
            "Unreeled Tournament",
            "Unreeled Tournament Team",
            "Upside Town"
        };


        /// <summary>
        /// Each entry is also in fullLevels and levelNameMap.
        /// </summary>
        public static readonly string[] ctfLevels =
        {
            "Escape",
            "Facing Castles",            
            "Space Ships",        
            "Unreeled Tournament Team"
        };

        /// <summary>
        /// Columns are name, description, player count and modes. Column 2 starts empty and is
        /// written by SetLevelDescriptions.
        /// </summary>
        public static readonly string[,] g_levelDescription =
        {    
            {"Arena","Close combat?! Look no further, enter the arena and let battle commence!",""   , "Modes: Deathmatch, Team Deathmatch,Lighten Up, Ninja! Ninja! Botzilla!"},
            {"Cube Root","Multi-leveled map, break the line of sight by dashing through the buildings.",""   , "Modes: Deathmatch, Team Deathmatch"},
            {"De Loop","Multi-leveled map, break the line of sight by dashing through the buildings.",""   , "Modes: Deathmatch, Team Deathmatch"},
            {"Don't be Square","Cubes in space",""   , "Modes: Deathmatch, Team Deathmatch,Lighten Up, Ninja! Ninja! Botzilla!"},
            {"Escape","Something!",""   , "Modes: Capture The Flag"},
            {"Facing Castles","Two opposing castles",""   , "Modes: Capture The Flag"},
            {"Get Over Yourself","Battle on a large robot",""   , "Modes: Deathmatch, Team Deathmatch"},
            {"Little Bang","An exploded planet floating through space, climb your way out of the central kill zone.",""   , "Modes: Lighten Up"},
            {"Platform","Jump from platform to platform to reach your enemy! A large multi-leveled map.",""   , "Modes: Deathmatch, Team Deathmatch, Weakest Clink"},
            {"Space Ships","Ships, in space. No water allowed.",""   , "Modes: Deathmatch, Team Deathmatch, Lighten Up"},
            {"Spire","Vertical insanity! A large level.",""   , "Modes: Deathmatch, Team Deathmatch"},
            {"That's No Moon","Save yourself! By breaking the line of sight by dashing through the many alleys on the moon.",""   , "Modes: Deathmatch, Team Deathmatch, Lighten Up, Ninja! Ninja! Botzilla!"},
            {"Time Peace","It's a pocketwatch, it's broken though, so don't expect any motion","", "Modes: Deathmatch, Team Deathmatch"},
            {"Unreeled Tournament","A large map consisting of 2 cassette tapes and the audio thread in space!",""   , "Modes: Deathmatch"},
            {"Unreeled Tournament Team", "A large map consisting of 2 cassette tapes and the audio thread in space!",""   , "Modes: Team Deathmatch, Capture The Flag"},
            {"Upside Town", "A Two-Sided world with a little village on each side",""   , "Modes:  Deathmatch, Team Deathmatch,Lighten Up, Ninja! Ninja! Botzilla!"}            

        };

        /// <summary>
        /// Fills column 2 by position, one line per row in table order. Adding, removing or
        /// reordering a level row needs a matching change here, or counts land on the wrong level
        /// or the index runs past the table.
        /// </summary>
        public static void SetLevelDescriptions()
        {
            // Incremented once per line, from 0 to 15, covering all 16 rows.
            int i = 0;

            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 4-8"; /*"Arena": "4-8 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 12-16"; /*"Cube Root": "12-16 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"DeLoop": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"Don't be square": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"Escape": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12";
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 4-8"; /*"GOYS": "4-8 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 4-8"; /*"Little Bang": "4-8 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"Platform": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"Space Ships": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 12-16";
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 12-16";
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 12-16";
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"Unreeled Tournament": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 8-12"; /*"Unreeled Tournament CTF": "8-12 Players",*/
            g_levelDescription[i++, 2] = Global.m_UIText["Players"] + ": 12-16"; /*"Upside Town": "12-16 Players",*/

        }

        /// <summary>
        /// Display names of demo levels; "Asteroid Belt" is not a key of levelNameMap.
        /// </summary>
        public static readonly string[] demoLevels = { "Arena", "Asteroid Belt", "Unreeled Tournament", "Get Over Yourself", "That's No Moon", "Spire", "Cube Root" };
        #endregion Map Descriptions
        #region Misc. Data

        /// <summary>
        /// A compile-time constant, so it is copied into any code that reads it when that code is
        /// compiled.
        /// </summary>
        public const int MaxPlayers = 25;
        public const double FrameRate = 60.0;
        /// <summary>
        /// 1/60 ≈ 0.01667 s per tick. It follows FrameRate, but the tick-count constants below do
        /// not rescale with it.
        /// </summary>
        public const double TickSpan = 1.0 / FrameRate;

        /// <summary>
        /// 4 s, or 240 ticks at 60 per second; HalfRespawnDelay is a separate literal and must be
        /// halved by hand if this changes.
        /// </summary>
        public const float RespawnDelay = 4;
        public const float HalfRespawnDelay = 2;
        public const float ComboTimeLimit = 0.5f; // seconds - maximum hit-to-hit time for combos

        /// <summary>
        /// 60 ticks, one second at FrameRate.
        /// </summary>
        public const int ShieldDurationTicks = 60;

        /// <summary>
        /// 96 ticks, 1.6 s at FrameRate.
        /// </summary>
        public const int BoostTicks = 96;

        /// <summary>
        /// Number of ticks repelling lasts before it times out.
        /// </summary>
        public const byte RepelMaxTicks = 78;

        /// <summary>
        /// Number of ticks spent charging up before a sphere can detonate.
        /// </summary>
        public const byte DetonateChargeTicks = 60;

        /// <summary>
        /// Number of ticks spent in the detonating state; this lasts most of the way until explosion, allowing for futher charging.
        /// </summary>
        public const double DetonateTicks = 90;

        /// <summary>
        /// Scale of the minimum detonation.
        /// </summary>
        public const float DetonationMinimumSize = 1.0f;

        /// <summary>
        /// Extra scale per total detonation in a "match".
        /// </summary>
        public const float DetonationExtraSizePerScore = 4.0f;

        /// <summary>
        /// Magnitude of force explosions apply to spheres in their effect radius.
        /// </summary>
        public const float ExplosionForce = 100.0f;

        /// <summary>
        /// Its byte type caps it at 255 ticks (4.25 s), as it does RepelMaxTicks and
        /// DetonateChargeTicks; 24 ticks is 0.4 s.
        /// </summary>
        public const byte JumpMaxTicks = 24;
        public const float InitialJumpVelocity = 80.0f;
        public const int FallTicks = 10;

        /// <summary>
        /// 120 ticks is 2 s at FrameRate, the same span as MaxChargeTime; MinChargeTicks of 10 is
        /// about 0.17 s.
        /// </summary>
        public const int MaxChargeTicks = 120;
        public const int MinChargeTicks = 10;
        public const float MaxChargeTime = 2.0f;

        /// <summary>
        /// DashMaxTicks of 20 ticks lasts about 0.33 s at FrameRate.
        /// </summary>
        public const float DashVelocity = 80; // units per second
        public const int DashMaxTicks = 20;

        public const float SprintVelocity = 60.0f; // units per second
        public const int SprintMaxTicks = 30;

        public const float AttackVelocity = 100; // units per second
        public const int AttackMaxTicks = 30;

        public const int FlourishMaxTicks = 30;

        /// <summary>
        /// Ascending fractions ending at 1.0.
        /// </summary>
        public const float ChargeStageOne = 0.4f;
        public const float ChargeStageTwo = 0.7f;
        public const float ChargeStageThree = 1.0f;

        /// <summary>
        /// The squared value is a separate literal (107.00001² ≈ 11449.002), so both must be edited
        /// together.
        /// </summary>
        public const float LockOnDistance = 107.00001f;
        public const float LockOnDistanceSquared = 11449.001f; // LockOnDistance squared

        /// <summary>
        /// Only documents the ratio: RemainLockedDistance and its square are literals and do not
        /// change if this value does.
        /// </summary>
        public const float HoldLockedOnRatio = 2.0f;

        public const float RemainLockedDistance = 214.00002f;   // LockOnDistance * HoldLockedOnRatio
        public const float RemainLockedDistanceSquared = 45796.004f; // RemainLockedDistance squared

        /// <summary>
        /// The squared value is a literal: 20² = 400.
        /// </summary>
        public const float ComboMaxDistance = 20.0f;
        public const float ComboMaxDistanceSquared = 400; // ComboMaxDistance squared

        /// <summary>
        /// Eight colours, each with alpha 192 of 255.
        /// </summary>
        public static readonly Color[] ColourMap =
        {
            new Color(0, 0, 255, 192),
            new Color(255, 0, 0, 192),
            new Color(0, 128, 0, 192),
            new Color(255, 165, 0, 192),
            new Color(128, 0, 128, 192),
            new Color(0, 255, 255, 192),
            new Color(255, 255, 0, 192),
            new Color(255, 0, 0, 192)
        };

        public const float DotAngleAttackFacing = 0.875f;

        public const float NameDrawDistance = 100;
        public const float NameDrawDistanceSquared =  10000; // NameDrawDistance squared

        #endregion

        #region Hat / Weapons Names                                       

        /// <summary>
        /// Index 0 is "None", so the nine hat names take indices 1–9.
        /// </summary>
        public static readonly string[] Hats =
        {
            "None",
            "ArmyHat",
            "AxeInHead",
            "BunnyEars",
            "ClownHat",
            "CowboyHat",
            "PirateHat",
            "SailorHat",
            "TruckerHat",
            "WizardHat"
        };

        public static readonly string[] Weapons =
        {
            "Sword",
            "BaseballBat",
            "Gladius",
            "Oar",
            "Umbrella"
        };

        #endregion


        #region Code debug data

        /// <summary>
        /// The camera's relative target offset.
        /// </summary>
        public static readonly Vector3 CameraLookAtOffset = new Vector3(0, 0, 0);
        /// <summary>
        /// The camera's relative eye offset.
        /// </summary>
        public static readonly Vector3 CameraTargetOffset = new Vector3(0, 2, 0);

        #endregion

        /// <summary>
        /// Accelerations are in the same units-per-second terms as the velocities above.
        /// </summary>
        public const float MovementAcceleration = 70;
        public const float SprintAcceleration = 200.0f;
        public const float GravitationalAcceleration = 90;
        public const float JumpAcceleration = 200.0f;
        public const float WindResistance = 0.6f;

        public const float Friction = 2.5f;

        /// <summary>
        /// Min and max distances bounding interpolation suppression.
        /// </summary>
        public const float InterpolationSuppressionMinDistance = 5;
        public const float InterpolationSuppressionMaxDistance = 25;
        /// <summary>
        /// 0.13333334 s is 8 ticks at FrameRate.
        /// </summary>
        public const float InterpolationDuration = 0.13333334f;

        /// <summary>
        /// 0.0666… s is 4 ticks, or 1/15 s, at FrameRate.
        /// </summary>
        public const double SendChangeMaxFrequency = 0.066666666666666666;

        /// <summary>
        /// Determines how frequent the server sends position corrections to a client.
        /// </summary>
        public const uint ServerCorrectionFrequency = 4;

        /// <summary>
        /// Determines how frequent the server sends position updates of proxies to clients.
        /// </summary>
        public const uint ServerProxyUpdateFrequency = 4;


        /// <summary>
        /// Twelve rows of two byte values each.
        /// </summary>
        public static readonly byte[,] Footfalls =
        {
            {16, 60},
            {18, 68},
            {09, 40},
            {20, 72},
            {22, 82},
            {22, 82},
            {76, 100},
            {48, 60},
            {72, 94},
            {68, 100},
            {48, 62},
            {48, 62},
        };


        /// <summary>
        /// Speed and blend arrays come in pairs of equal length (7, 24, 7, 4, 6 and 13), indexed
        /// the same way within each pair.
        /// </summary>
        public static readonly float[] miscAnimationSpeeds = { 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f };
        public static readonly float[] miscBlendRates = { 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 1.0f, 1.0f };

        /// <summary>
        /// 24 entries each; resizing one of the pair without the other would misalign the indices.
        /// </summary>
        public static readonly float[] runAnimationSpeeds = { 3.2f, 2.5f, 1.5f, 3.2f, 2.5f, 1.5f, 3.2f, 2.5f, 1.5f, 4.5f, 2.0f, 3.0f, 4.5f, 2.0f, 2.0f, 3.0f, 2.5f, 3.0f, 3.0f, 2.5f, 3.0f, 3.4f, 2.5f, 3.0f };
        public static readonly float[] runBlendRates = { 0.05f, 0.05f, 0.05f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.05f, 0.05f, 0.05f, 0.05f, 0.05f, 0.05f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.1f, 0.05f, 0.05f, 0.05f };

        public static readonly float[] combatAnimationSpeeds = { 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f };
        public static readonly float[] combatBlendRates = { 0.1f, 0.4f, 0.1f, 0.2f, 0.4f, 0.4f, 0.4f };

        public static readonly float[] attackAnimationSpeeds = { 1.0f, 1.0f, 1.0f, 1.0f };
        public static readonly float[] attackBlendRates = { 0.4f, 0.4f, 0.1f, 0.1f };

        public static readonly float[] flourishAnimationSpeeds = { 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f };
        public static readonly float[] flourishBlendRates = { 0.2f, 0.2f, 0.2f, 0.2f, 0.2f, 0.2f };

        /// <summary>
        /// 13 entries each.
        /// </summary>
        public static readonly float[] jumpAnimationSpeeds = { 1f, 1.0f, 1.0f, 0.7f, 0.8f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f, 1.0f };
        public static readonly float[] jumpBlendRates = { 0.5f, 0.5f, 0.5f, 0.5f, 0.1f, 0.1f, 0.1f, 0.1f, 0.75f, 0.4f, 0.1f, 0.1f, 0.05f };
    }
}
