/*
 * Contract for the game screen that networking, characters and rules share. It exposes the
 * character array and the server, client and local parts, and tracks round status and timing. It
 * also sets up a player from a network connection and switches the map or the rule set.
 */
namespace PlainSight
{
    public interface IPSGameScreen
    {
        byte LocalPlayerIndex { get; set; }
        Network.ChatManager Chat { get; }
        PSCharacter[] Characters { get; }
        PSServer Server { get; }
        PSClient Client { get; }
        PSLocal Local { get; }
        GameRoundStatus CurrentRoundStatus { get; set; }
        double CurrentRoundStarted { get; set; }
        double CurrentRoundLength { get; set; }
        IRuleSet RuleSet { get; }
        bool IsDedicatedServer { get; }

        /// <summary>
        /// Player index, team, weapon and hat are each passed as a single byte.
        /// </summary>
        void SetupPlayer(byte playerIndex, Lidgren.Network.NetConnection conn, string name, byte teamID, byte weaponID, byte hatID);
        void ChangeMap(string mapName);
        void ChangeRules(RuleSetTypes rules);
    }
}
