using System;
using FenmeNia;

namespace PlainSight
{
    /// <summary>
    /// The player's achievements, one Global.Achievements entry per EAchievements id, kept through
    /// the Steam bridge.
    /// </summary>
    public static class PSAchievement
    {
        /// <summary>
        /// Fills the tables the bridge reads at its first use, then starts it; the bridge then
        /// reads each achievement's state back when its stats arrive.
        /// </summary>
        public static void LoadAchievements()
        {
            Global.Leaderboards = PSConstants.g_leaderboards;
            EAchievements[] ids = (EAchievements[])Enum.GetValues(typeof(EAchievements));
            Global.Achievements = new Achievement_t[ids.Length];
            foreach (EAchievements id in ids)
                Global.Achievements[(int)id] = new Achievement_t((int)id, id.ToString(), id.ToString());
            CSteamAchievements.ForceInitialisation();
        }

        public static void SetAchievement(EAchievements achievement)
        {
            if (Global.Achievements == null || Global.Achievements[(int)achievement].m_bAchieved)
                return;
            Global.Achievements[(int)achievement].m_bAchieved = true;
            if (CSteamAchievements.InitSuccess)
                CSteamAchievements.SetAchievement(achievement.ToString());
        }

        public static void SaveAchievements()
        {
            if (CSteamAchievements.InitSuccess)
                CSteamAchievements.StoreStats();
        }
    }
}
