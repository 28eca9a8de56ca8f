/*
 * Defines byte message codes for the purchase server; no member sets a value, so each is numbered
 * by its position from 0, and inserting or moving one renumbers all later codes.
 */
namespace PurchaseServer
{
    public enum PSMessageType : byte
    {
        MasterServerPlayerLogin,
        MasterServerPlayerLogout,
        MasterServerList,

        CurrencyAcknowledgement,

        PurchaseAcknowledgement,
        PurchaseUnknown,
        InsufficientCurrency,

        UserExistsRequest,
        CreateUserRequest,
        UserExistsAcknowledgement,
        UserCreatedAcknowledgement,

        AchievementUpdate,
        CurrencyUpdate,
        PurchaseRequest,

        AchievementStatusRequest,
        CurrencyStatusRequest,
        PurchaseStatusRequest,
    }
}
