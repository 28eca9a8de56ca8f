/*
 * Numbered feedback event codes running consecutively from 0 to 21, with 0 (kNothing) as the
 * default value any unset field of this type takes.
 */
namespace PlainSight
{
    public enum BlingType
    {
        /// <summary>
        /// Zero is also what a fresh array or field of this type holds, so new entries start as
        /// kNothing.
        /// </summary>
        kNothing = 0,
        kSuccessfullyBlockedEnemy = 1,
        kExplode = 2,
        kFrag = 3,
        kKilled = 4,
        kPlayerExplosionDeath = 5,
        kChainAttack = 6,
        kFireSword = 7,
        kShield = 8,
        kStealth = 9,
        kRepelled = 10,
        kBlocked = 11,
        kPowerupStealth = 12,
        kPowerupFlameSword = 13,
        kPowerupShield = 14,
        kPowerupChainDetonation = 15,
        kPowerupUnlock = 16,
        kPowerupBig = 17,
        kPowerupDoubleExplosion = 18,
        kMessage = 19,
        kDelayedMessage = 20,
        kMessageMultiplier = 21,
    }
}
