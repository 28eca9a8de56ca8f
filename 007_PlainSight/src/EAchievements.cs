/*
 * Achievement identifiers, numbered consecutively from 0 to 26 (27 values), so each one fits in a
 * single byte and can index a 27-element array directly.
 */
namespace PlainSight
{
    public enum EAchievements
    {
        ACH_WIN_ONE_GAME = 0,
        ACH_WIN_EACH_GAME = 1,
        ACH_MELTDOWN_KILL = 2,
        ACH_MELTDOWN_FOUR = 3,
        ACH_BUY_MEGAPERK = 4,
        ACH_BUY_ALLMEGA = 5,
        ACH_GET_REPELLED = 6,
        ACH_BLOCK_X_ATTACKS = 7,
        ACH_CATCH_STAR = 8,
        ACH_KILL_ATTACKER = 9,
        ACH_KILL_REPELLED = 10,
        ACH_KILL_DETONATOR = 11,
        ACH_BLOCK_MELTDOWN = 12,
        ACH_LONG_FLIGHT = 13,
        ACH_KILL_JAMMED = 14,
        ACH_CTF_CAPTURE_X = 15,
        ACH_CTF_RETURN_X = 16,
        ACH_CTF_ALLSTAR = 17,
        ACH_NNB_BOTKILLA = 18,
        ACH_LU_5SEC_TAG = 19,
        ACH_PACIFIST = 20,
        ACH_HATE_CRIME = 21,
        ACH_MANY_WARNINGS = 22,
        ACH_LU_RETAG = 23,
        ACH_STEALTH_KILLS = 24,
        ACH_FLAME_KILLS = 25,
        ACH_DEFEND_OTHER = 26,
    }
}
