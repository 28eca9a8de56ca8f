namespace PlainSight
{
    /// <summary>
    /// Base of the screens that host or join a game; back leads to the main menu.
    /// </summary>
    public class MultiPlayerScreen : TabMenuScreen
    {
    }
}
