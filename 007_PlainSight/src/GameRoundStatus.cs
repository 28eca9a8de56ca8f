/*
 * Round states that IPSGameScreen exposes and sets through CurrentRoundStatus.
 */
namespace PlainSight
{
    public enum GameRoundStatus
    {
        WaitingForPlayers = 0,
        InProgress = 1,
        GameOver = 2,
        Other = 3,
    }
}
