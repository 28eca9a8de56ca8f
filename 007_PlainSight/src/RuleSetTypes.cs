namespace PlainSight
{
    /// <summary>
    /// Game modes. Tutorial is numbered after Total; Survival and Kamikaze are tested by
    /// PSServerCharacter but no menu or server setting chooses them.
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
        Survival = 8,
        Kamikaze = 9,
    }
}
