/*
 * Gameplay events that HintManager.FireTrigger forwards to each active hint object.
 */
namespace PlainSight
{
    public enum HintTrigger
    {
        ClickFail = 0,
        ClickSuccess = 1,
        BlockSuccess = 2,
        LoseLock = 3,
        Die = 4,
        KillOpponent = 5,
        Detonate = 6,
    }
}
