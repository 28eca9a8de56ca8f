namespace PlainSight
{
    /// <summary>
    /// Powerup kinds. None is 7; Vacuum and VoidDome (the suck-bomb and void zones) only name HUD
    /// icon slots.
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
        Vacuum = 8,
        VoidDome = 9,
    }
}
