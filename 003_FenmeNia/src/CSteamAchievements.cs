/*
 * Wraps a native Steam wrapper library through P/Invoke. The static constructor registers four
 * managed callbacks and the leaderboard names from Global, then records whether start-up succeeded
 * and stores the app id. The StatsReceived callback copies each achievement's state and display
 * text into Global.Achievements and asks Global.Statistics to read its stats. The
 * EntriesDownloaded callback raises the leaderboardEntriesDownloaded event. SteamCallbacks and
 * SteamShutdown do nothing if initialisation failed.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace FenmeNia
{
    public class CSteamAchievements
    {
        [DllImport("Steam_Wrapper.dll")]
        private static extern bool Initialise(StatsReceived sR, StatsStored sS, AchievementStored aS, EntriesDownloaded eD, String[] leaderboardNames, int leaderboardCount, int maxLeaderboardEntries);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void UploadLeaderboardScore(string name, int value, int[] scoreDetails, int cScoreDetailsCount);

        [DllImport("Steam_Wrapper.dll")]
        private static extern void DownloadLeaderboardEntries(string leaderboardName, ELeaderboardDataRequest eLeaderboardData, int offset);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void PopulateLeaderboardEntry(ref LeaderboardEntry_t destinationEntry, int entryNumber);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void ActivateOverlay(string dialogName);

        [DllImport("Steam_Wrapper.dll")]
        public static extern bool IsOverlayEnabled();

        [DllImport("Steam_Wrapper.dll")]
        public static extern bool IsOverlayActive();
        [DllImport("Steam_Wrapper.dll")]
        public static extern ulong GetAppID();

        [DllImport("Steam_Wrapper.dll")]
        public static extern String GetPersonaName();

        [DllImport("Steam_Wrapper.dll")]
        public static extern string GetFriendName(ulong ulFriendID);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void GetStatInt(String statName, ref int nValue);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void GetStatFloat(String statName, ref float fValue);

        /// <summary>
        /// The StringBuilder is marshalled as an LPStr buffer that the native side writes into, and
        /// its capacity sets the buffer size: 128 for names and 256 for descriptions in
        /// Achievement_t.
        /// </summary>
        [DllImport("Steam_Wrapper.dll")]
        public static extern void GetAchievementDisplayAttribute(string achID, string attributeType, [MarshalAs(UnmanagedType.LPStr)]  StringBuilder attribute);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void GetAchievement(string achID, ref bool pbAchieved);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void SetStatInt(String statName, int nValue);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void SetStatFloat(String statName, float fValue);

        [DllImport("Steam_Wrapper.dll")]
        public static extern void UpdateAvgRateStat(String statName, float flCountThisSession, double dSessionLength);
        [DllImport("Steam_Wrapper.dll")]
        public static extern bool SetAchievement(string achID);

        [DllImport("Steam_Wrapper.dll")]
        public static extern bool StoreStats();

        [DllImport("Steam_Wrapper.dll")]
        private static extern void RunCallbacks();

        [DllImport("Steam_Wrapper.dll")]
        private static extern void Shutdown();

        public delegate void StatsReceived();
        public delegate void StatsStored();
        public delegate void AchievementStored();
        public delegate void EntriesDownloaded();

        private static ulong m_GameID;

        private static bool m_initSuccess;

        public static bool InitSuccess
        {
            get { return m_initSuccess; }
        }

        /// <summary>
        /// Runs once, before any static member of this class is first used, so the native library
        /// is initialised before any wrapper call made through this class. The delegates are stored
        /// in static fields first so they stay reachable while native code holds them. The last
        /// argument, 10, is passed as the maximum number of leaderboard entries. GetAppID is called
        /// whether or not Initialise succeeded.
        /// </summary>
        static CSteamAchievements()
        {
            StatsReceivedHandler = new StatsReceived(OnUserStatsReceived);
            StatsStoredHandler = new StatsStored(OnUserStatsStored);
            AchievementStoredHandler = new AchievementStored(OnAchievementStored);
            EntriesDownloadedHandler = new EntriesDownloaded(OnEntriesDownloaded);
            m_initSuccess = Initialise(StatsReceivedHandler, StatsStoredHandler, AchievementStoredHandler, EntriesDownloadedHandler, Global.Leaderboards, Global.Leaderboards.Length, 10);
            m_GameID = GetAppID();
        }

        /// <summary>
        /// The body is empty, but calling it still runs the static constructor if that has not run
        /// yet, so callers can choose when Steam initialisation happens.
        /// </summary>
        public static void ForceInitialisation()
        {
        }


        public static void SteamDownloadLeaderboardEntries(string leaderboardName, ELeaderboardDataRequest eLeaderboardData)
        {
            // Around-user requests pass an offset of -4; global, friends and any other request
            // type pass 0.
            int offset = 0;
            switch (eLeaderboardData)
            {
                case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobal:
                    offset = 0;
                    break;
                case ELeaderboardDataRequest.k_ELeaderboardDataRequestGlobalAroundUser:
                    offset = -4;
                    break;
                case ELeaderboardDataRequest.k_ELeaderboardDataRequestFriends:
                    offset = 0;
                    break;
                default:
                    break;
            }

            DownloadLeaderboardEntries(leaderboardName, eLeaderboardData, offset);
        }
        public static event EventHandler leaderboardEntriesDownloaded;

        public static void SteamCallbacks()
        {
            // Both this and SteamShutdown return without calling into the native library when
            // Initialise reported failure.
            if (m_initSuccess)
            {
                RunCallbacks();
            }
        }

        public static void SteamShutdown()
        {
            if (m_initSuccess)
            {
                Shutdown();
            }
        }

        /// <summary>
        /// These fields hold the only managed references to the delegates handed to Initialise. The
        /// garbage collector does not track references held by unmanaged code, so without these
        /// fields the delegates could be collected while still registered.
        /// </summary>
        private static StatsReceived StatsReceivedHandler;
        private static StatsStored StatsStoredHandler;
        private static AchievementStored AchievementStoredHandler;
        private static EntriesDownloaded EntriesDownloadedHandler;

        private static void OnUserStatsReceived()
        {
            for (int i = 0; i < Global.Achievements.Length; i++)
            {
                Achievement_t achievement = Global.Achievements[i];
                // Passing the field by ref lets the native call write the achieved flag directly
                // into the shared Achievement_t instance held in Global.Achievements.
                GetAchievement(achievement.m_pchAchievementID, ref achievement.m_bAchieved);
                GetAchievementDisplayAttribute(achievement.m_pchAchievementID, "name", achievement.m_rgchName);
                GetAchievementDisplayAttribute(achievement.m_pchAchievementID, "desc", achievement.m_rgchDescription);
            }
            // Statistics are read only after every achievement in the loop has been refreshed.
            Global.Statistics.GetSteamStats();
        }

        private static void OnUserStatsStored()
        {
        }

        private static void OnAchievementStored()
        {
        }

        private static void OnEntriesDownloaded()
        {
            // The event is raised with a null sender and null arguments, so handlers cannot tell
            // which leaderboard finished; with no subscribers nothing happens.
            if (leaderboardEntriesDownloaded != null)
                leaderboardEntriesDownloaded(null, null);
        }
    }
}
