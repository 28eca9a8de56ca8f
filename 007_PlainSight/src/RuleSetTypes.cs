namespace PlainSight
{
    /// <summary>
    /// Game modes. Tutorial is numbered after Total.
    /// </summary>
    public enum RuleSetTypes
    {
        Deathmatch = 0,
        TeamDeathmatch = 1,
        WeakestLink = 2,
        Horse = 3,
        RedVersusBlues = 4,
        CTF = 5,
        Total = 6,
        Tutorial = 7,
    }
}
