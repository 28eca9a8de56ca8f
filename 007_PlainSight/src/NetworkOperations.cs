/*
 * Network message op codes start at 1 and run consecutively to 23, so a zero value matches no
 * operation and every code fits in one byte.
 */
namespace PlainSight
{
    public enum NetworkOperations
    {
        InitialiseClient = 1,
        AddPlayer = 2,
        RemovePlayer = 3,
        UpdateRoundTime = 4,
        Disconnect = 5,
        AttackSuccessful = 6,
        BlockSuccessful = 7,
        Repel = 8,
        DetonationDeath = 9,
        DetonationComplete = 10,
        ChatMessage = 11,
        ChangeMap = 12,
        RuleUpdate = 13,
        PlayerReady = 14,
        UpdatePowerUp = 15,
        PickupPowerUp = 16,
        BuyPerk = 17,
        Achievement = 18,
        UsePPerk = 19,
        ZoneObject = 20,
        ServerCorrectionState = 21,
        ProxyUpdate = 22,
        StateChange = 23,
    }
}
