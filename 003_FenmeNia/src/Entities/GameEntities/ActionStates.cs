/*
 * Bit flags for an entity's actions: each member is a distinct power of two, so states combine and
 * test bitwise within a uint.
 */
using System;

namespace FenmeNia.Entities.GameEntities
{
    [Flags]
    public enum ActionStates : uint
    {
        /// <summary>
        /// Zero means no action flag is set.
        /// </summary>
        None = 0,
        Jump = 1,
        JumpDouble = 2,
        Fall = 4,
        Charging = 8,
        Dead = 16,
        Dash = 32,
        Attack = 64,
        AttackFlourish = 128,
        Block = 256,
        Repelled = 512,
        DetonateCharge = 1024,
        Detonate = 2048,
        Cling = 4096,
        Landing = 8192,
        Slam = 16384,
        Boost = 32768,
        Sprinting = 65536,
        Crouching = 131072,
        // A jump started while slowed keeps the velocity it had.
        SlowedDown = 262144
    };
}
