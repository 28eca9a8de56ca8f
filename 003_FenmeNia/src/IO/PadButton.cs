namespace FenmeNia.IO
{
    /// <summary>
    /// Stored as a byte. None is 0, which is also the value of a default or zeroed PadButton.
    /// </summary>
    public enum PadButton : byte
    {
        None,
        A,
        B,
        X,
        Y,
        LeftBumper,
        RightBumper,
        LeftTrigger,
        RightTrigger,
        LeftStickClick,
        RightStickClick,
        Start,
        Back,
        DPadUp,
        DPadLeft,
        DPadRight,
        DPadDown,
    }
}
