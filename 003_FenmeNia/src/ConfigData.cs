/*
 * Builds the default key, mouse and pad bindings and can switch to a jammed map that reverses the
 * movement directions. It saves and loads the normal map's bindings, matched by action name.
 * m_inputMap is what gameplay reads, so a switch takes effect on the next lookup.
 */
using System.IO;
using Microsoft.Xna.Framework.Input;
using FenmeNia.IO;

namespace FenmeNia
{
    /// <summary>
    /// The key and pad bindings. m_inputMap is the map in use: the normal one, or a jammed copy
    /// with the movement directions swapped.
    /// </summary>
    public class ConfigData
    {
        public InputMap m_normalInputMap;
        /// <summary>
        /// Either the same object as m_normalInputMap or a separately built jammed map.
        /// </summary>
        public InputMap m_inputMap;

        public ConfigData()
        {
            m_normalInputMap = new InputMap(new InputElement[]
            {
                // The first 13 are shown on the key mapping screen.
                new InputElement("MoveForward", new Input(Keys.W), PadButton.DPadUp),
                new InputElement("MoveBackward", new Input(Keys.S), PadButton.DPadDown),
                new InputElement("MoveLeft", new Input(Keys.A), PadButton.DPadLeft),
                new InputElement("MoveRight", new Input(Keys.D), PadButton.DPadRight),
                new InputElement("Jump", Input.Space, PadButton.A),
                new InputElement("Attack", Input.MouseLeft, PadButton.RightTrigger),
                new InputElement("Block", Input.MouseRight, PadButton.LeftTrigger),
                new InputElement("Detonate", new Input(Keys.E), PadButton.Y),
                new InputElement("Slam", new Input(Keys.LeftControl), PadButton.B),
                new InputElement("LockChange", new Input(Keys.Q), PadButton.RightBumper),
                new InputElement("CameraAlign", new Input(Keys.C), PadButton.RightStickClick),
                new InputElement("ToggleScores", new Input(Keys.Tab), PadButton.Back),
                new InputElement("Pause", new Input(Keys.P), PadButton.Start),
                new InputElement("ZoomIn", new Input(Keys.PageUp), PadButton.None),
                new InputElement("ZoomOut", new Input(Keys.PageDown), PadButton.None),
                new InputElement("MenuLeft", new Input(Keys.Left), PadButton.DPadLeft),
                new InputElement("MenuRight", new Input(Keys.Right), PadButton.DPadRight),
            });
            m_inputMap = m_normalInputMap;
        }

        /// <summary>
        /// Has the same effect as SetNormalInput; both point back at the normal map.
        /// </summary>
        public void ResetInput()
        {
            m_inputMap = m_normalInputMap;
        }

        public void SetNormalInput()
        {
            m_inputMap = m_normalInputMap;
        }

        /// <summary>
        /// Each element is copied first, because InputElement is a reference type that LoadFromFile
        /// edits in place, and swapping without copies would alter the normal map too.
        /// </summary>
        public void SetJammedInput()
        {
            InputElement[] jammed = new InputElement[m_normalInputMap.inputs.Length];
            for (int i = 0; i < jammed.Length; i++)
            {
                InputElement e = m_normalInputMap.inputs[i];
                jammed[i] = new InputElement(e.Name, e.KeyMouse, e.Pad);
            }
            // Forward/backward and left/right trade their bindings.
            for (int i = 0; i < 4; i += 2)
            {
                // Swaps the pairs (0,1) and (2,3), so the jammed MoveForward gets S and DPadDown.
                // This relies on the four movement actions being first, in that order.
                jammed[i].KeyMouse = m_normalInputMap.inputs[i + 1].KeyMouse;
                jammed[i].Pad = m_normalInputMap.inputs[i + 1].Pad;
                jammed[i + 1].KeyMouse = m_normalInputMap.inputs[i].KeyMouse;
                jammed[i + 1].Pad = m_normalInputMap.inputs[i].Pad;
            }
            m_inputMap = new InputMap(jammed);
        }

        /// <summary>
        /// Writes the count, then each action's name, key or mouse input and pad button as a byte,
        /// the layout LoadFromFile reads back.
        /// </summary>
        public void SaveToFile(BinaryWriter writer)
        {
            writer.Write(m_normalInputMap.inputs.Length);
            foreach (InputElement e in m_normalInputMap.inputs)
            {
                writer.Write(e.Name);
                e.KeyMouse.SaveToFile(writer);
                writer.Write((byte)e.Pad);
            }
        }

        /// <summary>
        /// Stored bindings replace the defaults of the actions they name.
        /// </summary>
        public static ConfigData LoadFromFile(BinaryReader reader)
        {
            // Starting from the defaults means actions the file omits keep their default bindings,
            // and names it has that are not in the defaults are ignored.
            ConfigData config = new ConfigData();
            int count = reader.ReadInt32();
            for (int i = 0; i < count; i++)
            {
                string name = reader.ReadString();
                Input key = Input.LoadFromFile(reader);
                PadButton pad = (PadButton)reader.ReadByte();
                foreach (InputElement e in config.m_normalInputMap.inputs)
                {
                    // If a name appears twice in the file, the later entry wins.
                    if (e.Name == name)
                    {
                        e.KeyMouse = key;
                        e.Pad = pad;
                    }
                }
            }
            return config;
        }
    }
}
