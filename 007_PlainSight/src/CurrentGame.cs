namespace PlainSight
{
    /// <summary>
    /// This holds the active screen for the local process. Rulesets reach characters and the server
    /// through it, so it must be set before they run.
    /// </summary>
    public static class CurrentGame
    {
        /// <summary>
        /// Gets or sets the local game screen.
        /// </summary>
        public static IPSGameScreen GameScreen { get; set; }
    }
}
