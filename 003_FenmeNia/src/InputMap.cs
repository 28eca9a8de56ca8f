using System;
using FenmeNia;
using FenmeNia.IO;

namespace FenmeNia
{
    /// <summary>
    /// Holds the action bindings and looks them up by name; when names repeat, only the first
    /// matching entry is used.
    /// </summary>
    public class InputMap
    {
        public InputElement[] inputs;

        public InputElement this[int index]
        {
            get
            {
                // The check lets index == inputs.Length through, and the array access then throws;
                // negative indexes also reach the array access.
                if (index > inputs.Length) throw new IndexOutOfRangeException();
                return inputs[index];
            }
        }

        public InputMap()
        {
        }
        public InputMap(InputElement[] inputs)
        {
            this.inputs = inputs;
        }

        /// <summary>
        /// Only the first range entries are searched and cleared, so a matching key outside that
        /// range stays bound to another action.
        /// </summary>
        public void Modify(string name, Input keyMouse, int range)
        {
            for (int i = 0; i < range; i++)
            {
                if (inputs[i].Name == name)
                {
                    for (int j = 0; j < range; j++)
                    {
                        // Any other action already bound to this key is left unbound, so a key is
                        // never bound to two actions within the range.
                        if (j != i && inputs[j].KeyMouse == keyMouse) inputs[j].KeyMouse = new Input();
                    }
                    inputs[i].KeyMouse = keyMouse;
                    
                    break;
                }
            }
        }

        /// <summary>
        /// Unlike the name overload, a clash swaps bindings: the other action takes over this
        /// action's previous key.
        /// </summary>
        public void Modify(int index, Input keyMouse, int range)
        {
            if (inputs.Length > index && inputs[index] != null)
            {
                for (int j = 0; j < range; j++)
                {
                    // inputs[index].KeyMouse is read before the new key is assigned, so the old
                    // key is what gets swapped out.
                    if (j != index && inputs[j].KeyMouse == keyMouse) inputs[j].KeyMouse = inputs[index].KeyMouse;
                }

                inputs[index].KeyMouse = keyMouse;
            }
        }

        public string GetInputName(string name)
        {
            string value = "";
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].Name == name)
                {
                    // Pad names are shown only when mouse controls are off and pad one is
                    // connected; otherwise the key name is shown. An unknown name returns "".
                    if (!Global.devData.mouseControls.active)
                    {
                        if (Microsoft.Xna.Framework.Input.GamePad.GetState(Microsoft.Xna.Framework.PlayerIndex.One).IsConnected)
                        {
                            value = inputs[i].Pad.ToString();
                            break;
                        }
                    }
                    value = inputs[i].KeyMouse.GetName();
                    break;
                }
            }


            return value;
        }

        public void Modify(string name, PadButton padButton)
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].Name == name)
                {
                    for (int j = 0; j < inputs.Length; j++)
                    {
                        // Every action is cleared here, including the target itself, before the
                        // button is assigned, so a pad button ends up on exactly one action.
                        if (inputs[j].Pad == padButton) inputs[j].Pad = PadButton.None;
                    }

                    inputs[i].Pad = padButton;
                    break;
                }
            }
        }

        /// <summary>
        /// Checks whether the action button or key is held down.
        /// </summary>
        /// <param name="name">The action name identifier.</param>
        /// <param name="padNumber">The player number (0 for one player).</param>
        /// <returns>True if the action is held down, false otherwise. </returns>
        public bool TestDown(string name, byte padNumber)
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].Name == name)
                {
                    return inputs[i].TestDown(padNumber);
                }
            }

            // An unknown name reads as not held rather than throwing.
            return false;
        }

        /// <summary>
        /// Checks whether not the action key or button is held down.
        /// </summary>
        /// <param name="name">The action name identifier.</param>
        /// <param name="padNumber">The player number (0 for one player).</param>
        /// <returns>True if the action is not held down, false otherwise. </returns>
        public bool TestUp(string name, byte padNumber)
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].Name == name)
                {
                    return inputs[i].TestUp(padNumber);
                }
            }

            // An unknown name returns false, so it also does not read as up.
            return false;
        }

        /// <summary>
        /// Checks whether the action key or button is pressed ONCE on the current update.
        /// </summary>
        /// <param name="name">The action name identifier.</param>
        /// <param name="padNumber">The player number (0 for one player).</param>
        /// <returns>True if the action was just pressed, false otherwise. </returns>
        public bool TestSinglePress(string name, byte padNumber)
        {
            for (int i = 0; i < inputs.Length; i++)
            {
                if (inputs[i].Name == name)
                {
                    return inputs[i].TestSinglePress(padNumber);
                }
            }

            return false;
        }
    }
}
