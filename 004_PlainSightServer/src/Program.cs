/*
 * Starts the dedicated server from a text config beside the executable. DedicatedConfig.Read
 * parses key:value lines, and Main copies them into NetManager and a new game info, capping values
 * at dev-data maxima. Main then loads the server content, starts hosting and logs in to the master
 * server. The main loop runs fixed ticks of PSConstants.TickSpan, sending a heartbeat every tick
 * but only reading console input and updating the game after authentication. Status changes from
 * the master client steer the loop through shared static flags: failures stop it, and a failed
 * version check triggers a self-update and exit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using Lidgren.Network;
using FenmeNia;
using FenmeNia.Entities;
using FenmeNia.Entities.GameEntities;
using FenmeNia.Graphics;
using FenmeNia.IO;
using FenmeNia.ScreenSystem;
using PlainSight;
using PlainSight.Network;
using MasterServerCommon;
using MasterServerClient;

namespace PlainSightServer
{
    /// <summary>
    /// Only Read creates instances, because the constructor is private.
    /// </summary>
    public sealed class DedicatedConfig
    {
        public string AppIdentifier;
        public string HostIP;
        public int HostPort;

        public string ServerName;
        public string AdminPassword;
        public List<string> MapList;
        public bool TeamPlay;
        public byte BotDifficulty;
        public byte TeamCount;
        public byte MaxPowerups;
        public byte MaxPlayers;
        public byte MinPlayers;

        public uint MaxScore;
        public bool OneHitKill;
        public int RoundLength;
        public byte RuleSet;

        /// <summary>
        /// Defaults for any key the file leaves out.
        /// </summary>
        private DedicatedConfig()
        {
            HostIP = "";
            HostPort = 24816;

            OneHitKill = true;
            MaxScore = 15;
            MaxPlayers = 12;
            // 0xFF marks "not given"; Read then replaces it with half of MaxPlayers.
            MinPlayers = 0xFF;
            MaxPowerups = 10;
            RoundLength = 15;
            RuleSet = (byte)RuleSetTypes.Deathmatch;
            BotDifficulty = 0;
            AdminPassword = "";
        }


        /// <summary>
        /// Returns null when the file is missing. The message goes to the console in interactive
        /// sessions; otherwise it is appended to a file in the temp folder.
        /// </summary>
        public static DedicatedConfig Read(string filename)
        {
            if(String.IsNullOrEmpty(filename) || !File.Exists(filename))
            {
                if(Environment.UserInteractive) // won't work under mono
                    Console.WriteLine("Failed to find Config file: " + filename);
                else
                    File.AppendAllText(Path.Combine(Path.GetTempPath(), "PlainSightDedicatedServerErrors.txt"), "Failed to find DedicatedConfig file: " + filename);

                return null;
            }

            DedicatedConfig ret = new DedicatedConfig();
            ret.MapList = new List<string>();

            // Lines are "key:value" with a case-insensitive key. Unknown keys are ignored, and
            // repeated keys overwrite, except "map", which appends. The line is split at every
            // colon, so "servername:A:B" yields "A". A recognised key needs a colon and a value,
            // otherwise split[1] throws, as does any value the Parse calls reject.
            foreach(string line in File.ReadAllLines(filename))
            {
                if(String.IsNullOrEmpty(line) || line.StartsWith("//"))
                    continue;

                // We know this is safe because we checked for an empty string above
                string[] split = line.Split(':');
                if(split[0].EndsWith(":"))
                    split[0] = split[0].Substring(0, split[0].Length - 1);

                switch(split[0].ToLowerInvariant())
                {
                    case "appidentifier":
                        ret.AppIdentifier = split[1];
                        break;
                    case "hostip":
                        ret.HostIP = split[1];
                        break;
                    case "hostport":
                        ret.HostPort = Int32.Parse(split[1]);
                        break;
                    case "servername":
                        ret.ServerName = split[1];
                        break;
                    case "adminpassword":
                        ret.AdminPassword = split[1];
                        break;
                    case "map":
                        ret.MapList.Add(split[1]);
                        break;
                    case "teamplay":
                        ret.TeamPlay = Boolean.Parse(split[1]);
                        break;
                    case "teams":
                        ret.TeamCount = Byte.Parse(split[1]);
                        break;
                    case "maxpowerups":
                        ret.MaxPowerups = Byte.Parse(split[1]);
                        break;
                    case "maxplayers":
                        ret.MaxPlayers = Byte.Parse(split[1]);
                        break;
                    case "minplayers":
                    // "bots" is an alias that sets the same field as "minplayers".
                    case "bots":
                        ret.MinPlayers = Byte.Parse(split[1]);
                        break;
                    case "botdifficulty":
                        ret.BotDifficulty = GetBotDifficulty(split[1]);
                        break;
                    // The "maxenergy" key feeds MaxScore.
                    case "maxenergy":
                        ret.MaxScore = UInt32.Parse(split[1]);
                        break;
                    case "onehitkill":
                        ret.OneHitKill = Boolean.Parse(split[1]);
                        break;
                    case "roundlength":
                        ret.RoundLength = Int32.Parse(split[1]);
                        break;
                    case "ruleset":
                        ret.RuleSet = GetRulesetFromID(split[1]);
                        break;
                }
            }

            // With MaxPlayers 12 and no minplayers line, MinPlayers becomes 6; an explicit 20
            // becomes 12. An explicit 255 is treated as unset.
            if(ret.MinPlayers == 255)
                ret.MinPlayers = (byte)(ret.MaxPlayers / 2);
            if(ret.MinPlayers > ret.MaxPlayers)
                ret.MinPlayers = ret.MaxPlayers;

            return ret;
        }

        /// <summary>
        /// Case-insensitive; unrecognised text gives 0, the same as "easy".
        /// </summary>
        static byte GetBotDifficulty(string difficulty)
        {
            difficulty = difficulty.ToLowerInvariant();
            switch(difficulty)
            {
                case "easy":
                    return 0;
                case "medium":
                case "med":
                    return 1;
                case "hard":
                case "difficult":
                    return 2;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Case-sensitive exact codes; anything else gives Deathmatch.
        /// </summary>
        static byte GetRulesetFromID(string ID)
        {
            switch(ID)
            {
                case "DM":
                    return (byte)RuleSetTypes.Deathmatch;
                case "TDM":
                    return (byte)RuleSetTypes.TeamDeathmatch;
                case "LU":
                    return (byte)RuleSetTypes.Horse;
                case "NNB":
                    return (byte)RuleSetTypes.RedVersusBlues;
                case "CTF":
                    return (byte)RuleSetTypes.CTF;
                default:
                    return (byte)RuleSetTypes.Deathmatch;
            }
        }
    }

    class Program
    {
        /// <summary>
        /// These flags are written by MasterServerClient_StatusChanged and read by the loop in
        /// Main.
        /// </summary>
        static bool m_keepRunning;
        static bool m_launchUpdater;
        static bool m_connectedToMaster;
        static DedicatedServer server;
        static DedicatedConfig config;

        static void Main(string[] args)
        {
            // Config and service files are read from the executable's folder, not from the current
            // directory.
            string workingDir = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location);

            Console.WriteLine("Configuring...");

            // Created first because the caps below read its maximum values.
            Global.devData = new DevData();
            config = DedicatedConfig.Read(Path.Combine(workingDir, "dediconfig.txt"));
            if(config == null)
                return;

            PSConstants.ReadServiceAddresses(Path.Combine(workingDir, "services.txt"));
            PlainSight.PSConstants.selfIP = config.HostIP;
            PlainSight.PSConstants.hostingPort = config.HostPort;
            // MinPlayers drives the bot count that LoadContent adds.
            NetManager.Instance.MaxBots = config.MinPlayers;
            NetManager.Instance.BotDifficulty = config.BotDifficulty;
            NetManager.Instance.AdminPassword = config.AdminPassword;

            global::MasterServerCommon.PSNetGameInfo info = new global::MasterServerCommon.PSNetGameInfo();
            NetManager.Instance.GameInfo = info;
            info.IsDedicated = true;
            info.ServerName = config.ServerName;
            info.MaxBots = config.MinPlayers;
            info.MaxPlayers = Math.Min(config.MaxPlayers, Global.devData.maxPlayers.maxValue);
            info.TeamPlay = config.TeamPlay;
            info.NumberOfTeams = Math.Min(config.TeamCount, Global.devData.numberOfTeams.maxValue);
            info.MaxScore = Math.Min(config.MaxScore, Global.devData.maxUnbankedScore.maxValue);
            info.OneHitKills = config.OneHitKill;
            info.MaxPowerups = Math.Min(config.MaxPowerups, Global.devData.maxPowerups.maxValue);
            info.MapList = new List<string>();
            // Only maps listed in PSConstants.fullLevels are kept. At least one must survive, or
            // indexing element 0 below throws.
            foreach(string map in config.MapList)
                if(PSConstants.fullLevels.Contains(map))
                    info.MapList.Add(map);

            info.CurrentMapName = NetManager.Instance.GameInfo.MapList[0];

            InputState.LoadMappings();
            DevMenuState.LoadVariables();

            // Must be set before LoadContent, which passes it to ChangeRules.
            info.RuleSetType = config.RuleSet;

            NetManager.Instance.StartingRoundTime = config.RoundLength;
            server = new DedicatedServer();
            CurrentGame.GameScreen = server;

            Global.devData.soundEffects.active = false;

            Console.WriteLine("Loading content...");

            server.LoadContent();


            Console.WriteLine("Starting server...");

            NetManager.Instance.SetupHosting();
            NetManager.Instance.IsHosting = true;
            NetManager.Instance.IsLANGame = false;
            NetManager.Instance.IsDemo = false;

            // Subscribed before login so that every status change the login causes reaches the
            // handler.
            NetManager.Instance.MasterClient.StatusChanged += new EventHandler<EventArgs>(MasterServerClient_StatusChanged);

            NetManager.Instance.LoginToMasterServer("dedicatedserver", "MASTER_SERVER_PASSWORD_PLACEHOLDER");

            m_keepRunning = true;
            m_launchUpdater = false;

            FrequencyCounter fps = new FrequencyCounter(15.0f);

            // now holds the scheduled time of the next tick. Each loop pass runs at most one tick
            // once real time reaches it, then sleeps 1 ms, so a backlog is worked off one tick per
            // pass.
            double now = NetTime.Now;
            try
            {
                string command = "";
                while(m_keepRunning)
                {
                    if(m_launchUpdater)
                    {
                        LaunchUpdater();
                    }
                    else if (NetTime.Now >= now)
                    {
                        NetManager.Instance.Heartbeat(now);
                        ScreenManager.SetTime(now, PSConstants.TickSpan);
                        if(m_connectedToMaster)
                        {
                            // Keys are buffered until Enter, which hands the line to HandleInput.
                            // Keys are skipped when input is redirected.
                            while(!Console.IsInputRedirected && Console.KeyAvailable)
                            {
                                ConsoleKeyInfo k = Console.ReadKey();
                                if(k.Key == ConsoleKey.Enter)
                                {
                                    HandleInput(command);
                                    command = "";
                                }
                                else
                                {
                                    command += k.KeyChar;
                                }
                            }

                            server.Update(now);
                            fps.Count();
                        }
                        // The schedule advances even before authentication, so ticks don't pile up
                        // while waiting for the master server.
                        now += PSConstants.TickSpan;
                    }
                    Thread.Sleep(1);
                }
            }
            catch(Exception exc)
            {
                // Any exception ends the loop, and its text is written to crashlog.txt beside the
                // executable.
                File.WriteAllText(Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "crashlog.txt"), exc.ToString());
            }
        }

        static void fps_AverageFrequencyChanged(object sender, EventArgs e)
        {
            PSLog.Info("Server framerate: " + ((FrequencyCounter)sender).ToString());
        }

        static void HandleInput(string input)
        {
            Console.WriteLine("TODO; handle '" + input + "'");
        }

        /// <summary>
        /// NotConnected retries; authentication failure or disconnection stops the loop.
        /// Authenticated publishes the game info. A failed version check sets a flag that the main
        /// loop acts on.
        /// </summary>
        static void MasterServerClient_StatusChanged(object sender, EventArgs e)
        {
            NetMasterClient<PSNetGameInfo> mc = NetManager.Instance.MasterClient;
            switch(mc.Status)
            {
                case NetMasterClientStatus.NotConnected:
                    mc.Reconnect();
                    break;
                case NetMasterClientStatus.AuthenticationFailed:
                case NetMasterClientStatus.Disconnected:
                    Console.WriteLine("Connection To MS Failed");
                    m_keepRunning = false;
                    break;
                case NetMasterClientStatus.Authenticated:
                    m_connectedToMaster = true;
                    NetManager.Instance.MasterClient.GameInfo = NetManager.Instance.GameInfo;
                    NetManager.Instance.MasterClient.SendHostingUpdate();
                    break;
                case NetMasterClientStatus.VersionCheckFailed:
                    m_launchUpdater = true;
                    break;
            }
        }

        /// <summary>
        /// Writes a batch script under Updater\cwRsync. The script sets RSYNC_PASSWORD from %2 and
        /// rsyncs from %1 into the working folder. It then restarts PlainSightServer.exe and
        /// deletes itself. The finally block exits the process whether or not starting the script
        /// worked.
        /// </summary>
        static void LaunchUpdater()
        {
            try
            {
                string workingDir = Directory.GetCurrentDirectory();

                string cmdFile = workingDir + "\\Updater\\cwRsync\\cwRsync.cmd";
                // Converts the path for the cygdrive form: "C:\Games\PS" becomes "C/Games/PS",
                // giving "/cygdrive/C/Games/PS".
                string drivelessDir = workingDir.Replace(@"\", "/");
                drivelessDir = drivelessDir.Replace(":", "");

                // The master client's version response becomes the script's arguments after these
                // substring replacements; its space-separated parts fill %1 and %2.
                string cwrsyncCmdArgs = NetManager.Instance.MasterClient.m_versionResponse.Replace("pub", "dedipub");
                cwrsyncCmdArgs = cwrsyncCmdArgs.Replace("ribbit", "rabbit");

                using(FileStream fs = new FileStream(cmdFile, FileMode.Create))
                {
                    // Closing the writer flushes the lines before the stream is disposed.
                    TextWriter tw = new StreamWriter(fs);
                    tw.WriteLine("@ECHO OFF");
                    tw.WriteLine("SETLOCAL");
                    tw.WriteLine("SET RSYNC_PASSWORD=%2");
                    tw.WriteLine("cd " + workingDir + "\\Updater\\cwRsync\\BIN");
                    tw.WriteLine("rsync -rv --progress %1 \"/cygdrive/" + drivelessDir + "\"");
                    tw.WriteLine("cd " + workingDir);
                    tw.WriteLine("start PlainSightServer.exe");
                    tw.WriteLine("del %0");
                    tw.Close();
                }

                ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo(cmdFile, cwrsyncCmdArgs);
                System.Diagnostics.Process.Start(startInfo);
            }
            catch(Exception exc)
            {
                PSLog.Info("Error Updating: " + exc.ToString());
            }
            finally
            {
                NetManager.Instance.HardExit();
                m_keepRunning = false;
            }
        }
    }
}
