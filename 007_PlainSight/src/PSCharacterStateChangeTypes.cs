/*
 * Bit flags, each a distinct power of two, so changes can be combined with OR; all eight together
 * equal 255 and fit in a byte.
 */
namespace PlainSight
{
    public enum PSCharacterStateChangeTypes
    {
        None = 0,
        Velocity = 1,
        Rotation = 2,
        Actions = 4,
        LockedOn = 8,
        PotentialTarget = 16,
        PowerUpActive = 32,
        JumpDirection = 64,
        MovementInput = 128,
    }
}
