namespace PlainSight
{
    /// <summary>
    /// Powerup kinds. None has the last value, 7.
    /// </summary>
    public enum PowerUpType
    {
        ConstantShield = 0,
        PowerAttack = 1,
        Stealth = 2,
        ChainDetonate = 3,
        DoubleExplosion = 4,
        Big = 5,
        Unlock = 6,
        None = 7,
    }
}
