/*
 * Mirrors Steam leaderboard types: the request scope and a sequentially laid-out entry struct
 * whose field order and sizes must stay as declared to match the native layout.
 */
using System.Runtime.InteropServices;

namespace FenmeNia
{
    public enum ELeaderboardDataRequest
    {
        k_ELeaderboardDataRequestGlobal,
        k_ELeaderboardDataRequestGlobalAroundUser,
        k_ELeaderboardDataRequestFriends,
    }

    // Steam SDK layout, matched by the native stand-in.
    [StructLayout(LayoutKind.Sequential)]
    public struct LeaderboardEntry_t
    {
        public ulong m_steamIDUser;
        public int m_nGlobalRank;
        public int m_nScore;
        public int m_cDetails;
        public ulong m_hUGC;
    }
}
