using FenmeNia.Entities.GameEntities;

namespace PlainSight
{
    /// <summary>
    /// The action bits the statistics count, with the values of the matching ActionStates flags.
    /// </summary>
    public enum PSPlayerActionFlags : uint
    {
        PlayerActionNone = (uint)ActionStates.None,
        PlayerActionBlock = (uint)ActionStates.Block,
        PlayerActionBoost = (uint)ActionStates.Boost,
        PlayerActionSlam = (uint)ActionStates.Slam,
        PlayerActionCharge = (uint)ActionStates.Charging,
        PlayerActionCling = (uint)ActionStates.Cling,
    }
}
