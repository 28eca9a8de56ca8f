/*
 * Holds one achievement's numeric and string ids, its achieved flag, and buffers for its name and
 * description; the name buffer starts with the given display name and the flag starts false.
 */
using System.Text;

namespace FenmeNia
{
    public class Achievement_t
    {
        private int m_eAchievementID;
        public string m_pchAchievementID;
        public bool m_bAchieved;
        public StringBuilder m_rgchName = new StringBuilder(128);
        public StringBuilder m_rgchDescription = new StringBuilder(256);

        public Achievement_t(int id, string idName, string displayName)
        {
            this.m_eAchievementID = id;
            this.m_pchAchievementID = idName;
            m_rgchName.Insert(0, displayName);
            this.m_bAchieved = false;
        }
    }
}
