using FenmeNia.IO;
using FenmeNia;

namespace FenmeNia
{
    /// <summary>
    /// An action that is bound to a key/mouse buttons, etc.
    /// </summary>
    public class InputElement
    {
        public string name;
        private Input keyMouse;
        private PadButton pad;

        /// <summary>
        /// Constructs an unbound action with a default name.
        /// </summary>
        public InputElement()
        {
            name = "";
            keyMouse = new Input();
            pad = PadButton.None;
        }

        /// <summary>
        /// Constructs an action with a given name, key, and pad property.
        /// </summary>
        /// <param name="name">The unique ID name of the action.</param>
        /// <param name="keyMouse">The key the action is bound to for the keyboard and mouse.</param>
        /// <param name="pad">The button the action is bound to for the gamepad.</param>
        public InputElement(string name, Input keyMouse, PadButton pad)
        {
            this.name = name;
            this.keyMouse = keyMouse;
            this.pad = pad;
        }

        /// <summary>
        /// Gets the name of this action, which is a unique ID.
        /// </summary>
        public string Name
        {
            get { return name; }
        }

        /// <summary>
        /// Gets or sets the key the action is bound to for the keyboard and mouse.
        /// </summary>
        public Input KeyMouse
        {
            get { return keyMouse; }
            set { keyMouse = value; }
        }

        /// <summary>
        /// Gets or sets button the action is bound to for the gamepad.
        /// </summary>
        public PadButton Pad
        {
            get { return pad; }
            set { pad = value; }
        }

        /// <summary>
        /// Checks whether the action button or key is held down.
        /// </summary>
        /// <param name="i">The player number (0 for one player).</param>
        /// <returns>True if the action is held down, false otherwise. </returns>
        public bool TestDown(byte i)
        {
            bool value = false;

            // PadButton.None and any value without a case leave value false, so an action with no
            // pad binding depends on the key alone.
            switch (pad)
            {
                // i indexes InputState.padState directly, so it must be a valid player slot or the
                // array access throws.
                case PadButton.A: value = InputState.padState[i].Buttons.A == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.B: value = InputState.padState[i].Buttons.B == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.X: value = InputState.padState[i].Buttons.X == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.Y: value = InputState.padState[i].Buttons.Y == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.LeftBumper: value = InputState.padState[i].Buttons.LeftShoulder == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.RightBumper: value = InputState.padState[i].Buttons.RightShoulder == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                // Triggers are analog, so any pull above zero counts as held; there is no dead
                // zone.
                case PadButton.LeftTrigger: value = InputState.padState[i].Triggers.Left > 0; break;
                case PadButton.RightTrigger: value = InputState.padState[i].Triggers.Right > 0; break;
                case PadButton.LeftStickClick: value = InputState.padState[i].Buttons.LeftStick == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.RightStickClick: value = InputState.padState[i].Buttons.RightStick == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.Start: value = InputState.padState[i].Buttons.Start == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.Back: value = InputState.padState[i].Buttons.Back == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.DPadUp: value = InputState.padState[i].DPad.Up == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.DPadLeft: value = InputState.padState[i].DPad.Left == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.DPadRight: value = InputState.padState[i].DPad.Right == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
                case PadButton.DPadDown: value = InputState.padState[i].DPad.Down == Microsoft.Xna.Framework.Input.ButtonState.Pressed; break;
            }

            // The keyboard/mouse binding is checked after the pad switch and wins: a held key
            // returns true even when the pad button is up or unbound.
            if (keyMouse.TestDown()) return true;
            else return value;
        }

        /// <summary>
        /// Checks whether not the action key or button is held down.
        /// </summary>
        /// <param name="i">The player number (0 for one player).</param>
        /// <returns>True if the action is not held down, false otherwise. </returns>
        public bool TestUp(byte i)
        {
            bool value = true;

            // The D-pad directions have no case here, so an action bound to a D-pad direction
            // reports up only through its key, as an unbound pad does.
            switch (pad)
            {
                case PadButton.A: value = (InputState.padState[i].Buttons.A == Microsoft.Xna.Framework.Input.ButtonState.Released); break;
                case PadButton.B: value = (InputState.padState[i].Buttons.B == Microsoft.Xna.Framework.Input.ButtonState.Released); break;
                case PadButton.X: value = InputState.padState[i].Buttons.X == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                case PadButton.Y: value = InputState.padState[i].Buttons.Y == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                case PadButton.LeftBumper: value = InputState.padState[i].Buttons.LeftShoulder == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                case PadButton.RightBumper: value = InputState.padState[i].Buttons.RightShoulder == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                // A trigger counts as released only at exactly zero, so a slightly resting trigger
                // never reads as up.
                case PadButton.LeftTrigger: value = InputState.padState[i].Triggers.Left == 0; break;
                case PadButton.RightTrigger: value = InputState.padState[i].Triggers.Right == 0; break;
                case PadButton.LeftStickClick: value = InputState.padState[i].Buttons.LeftStick == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                case PadButton.RightStickClick: value = InputState.padState[i].Buttons.RightStick == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                case PadButton.Start: value = InputState.padState[i].Buttons.Start == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
                case PadButton.Back: value = InputState.padState[i].Buttons.Back == Microsoft.Xna.Framework.Input.ButtonState.Released; break;
            }

            // The action is up only when both its key and its pad button are up.
            if (keyMouse.TestUp()) return value;
            else return false;
        }

        /// <summary>
        /// Checks whether the action key or button is pressed ONCE on the current update.
        /// </summary>
        /// <param name="i">The player number (0 for one player).</param>
        /// <returns>True if the action was just pressed, false otherwise. </returns>
        public bool TestSinglePress(byte i)
        {
            bool value = false;

            // A press is the edge from released in oldPadState to pressed in padState, so both
            // snapshots must be refreshed once per update for this to fire on a single frame only.
            switch (pad)
            {
                case PadButton.A: value = InputState.padState[i].Buttons.A == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.A == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.B: value = InputState.padState[i].Buttons.B == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.B == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.X: value = InputState.padState[i].Buttons.X == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.X == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.Y: value = InputState.padState[i].Buttons.Y == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.Y == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.LeftBumper: value = InputState.padState[i].Buttons.LeftShoulder == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.LeftShoulder == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.RightBumper: value = InputState.padState[i].Buttons.RightShoulder == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.RightShoulder == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                // For triggers the edge is from exactly zero to any positive value, so a trigger
                // that never returns fully to zero will not fire again.
                case PadButton.LeftTrigger: value = InputState.padState[i].Triggers.Left > 0
                    && InputState.oldPadState[i].Triggers.Left == 0;
                    break;
                case PadButton.RightTrigger: value = InputState.padState[i].Triggers.Right > 0
                    && InputState.oldPadState[i].Triggers.Right == 0;
                    break;
                case PadButton.LeftStickClick: value = InputState.padState[i].Buttons.LeftStick == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.LeftStick == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.RightStickClick: value = InputState.padState[i].Buttons.RightStick == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.RightStick == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.Start: value = InputState.padState[i].Buttons.Start == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.Start == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.Back: value = InputState.padState[i].Buttons.Back == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].Buttons.Back == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.DPadUp: value = InputState.padState[i].DPad.Up == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].DPad.Up == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.DPadLeft: value = InputState.padState[i].DPad.Left == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].DPad.Left == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.DPadRight: value = InputState.padState[i].DPad.Right == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].DPad.Right == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
                case PadButton.DPadDown: value = InputState.padState[i].DPad.Down == Microsoft.Xna.Framework.Input.ButtonState.Pressed
                    && InputState.oldPadState[i].DPad.Down == Microsoft.Xna.Framework.Input.ButtonState.Released;
                    break;
            }

            // The key's own single-press check is OR-ed in, so either device can trigger the
            // action on this update.
            if (keyMouse.TestSinglePress()) return true;
            else return value;
        }
    }
}
