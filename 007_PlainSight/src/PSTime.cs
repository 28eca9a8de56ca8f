using FenmeNia.ScreenSystem;

namespace PlainSight
{
    /// <summary>
    /// The game clock: the time ScreenManager.SetTime was last given, in seconds and in ticks of
    /// PSConstants.TickSpan.
    /// </summary>
    public static class PSTime
    {
        public static double Now { get { return ScreenManager.TotalTime; } }

        public static uint NowTick { get { return ScreenManager.TotalTicks; } }

        public static uint TimeToTicks(double time)
        {
            return (uint)(time / PSConstants.TickSpan);
        }
    }
}
