/*
 * Enumerates six input kinds, from Numeric through AlphaNumericDash.
 */
namespace FenmeNia.IO
{
    public enum InputType
    {
        Numeric,
        AlphabeticOnly,
        Alphanumeric,
        IPAddress,
        All,
        AlphaNumericDash,
    }
}
