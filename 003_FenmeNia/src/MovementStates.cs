namespace FenmeNia
{
    public enum MovementStates
    {
        /// <summary>
        /// None and kNil are aliases of NoMovement, all 0. Forward and the rest count up from 1.
        /// </summary>
        NoMovement,
        None = NoMovement,
        kNil = NoMovement,
        Forward,
        ForwardLeft,
        ForwardRight,
        Left,
        Right,
        Back,
        BackLeft,
        BackRight,
    }
}
